using System.Runtime.InteropServices;

/// <summary>
/// The library's own native helpers: the C++ heap that native objects are placed in, and the Win32
/// calls that the library makes itself.
/// </summary>
internal static unsafe partial class NativeMethods
{
    /// <summary>Operator new: zeroed memory of that size.</summary>
    public static void* New(ulong size)
    {
        return NativeMemory.AllocZeroed((nuint)size);
    }

    /// <summary>Sized operator delete: frees what New allocated; null is ignored.</summary>
    public static void Delete(void* p, ulong size)
    {
        NativeMemory.Free(p);
    }

    [DllImport("kernel32.dll")]
    public static extern void* GlobalFree(void* memory);

    [DllImport("kernel32.dll")]
    public static extern void* CreateEventW(void* attributes, int manualReset, int initialState, char* name);

    [DllImport("kernel32.dll")]
    public static extern int SetEvent(void* handle);

    [DllImport("kernel32.dll")]
    public static extern int CloseHandle(void* handle);

    [DllImport("user32.dll")]
    public static extern HWND__* CreateWindowExW(uint exStyle, char* className, char* windowName, uint style, int x, int y, int width, int height, HWND__* parent, void* menu, void* instance, void* param);
}
