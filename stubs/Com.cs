// Stand-in for COM: the header every Windows interface stand-in starts with. An object lives in
// native memory with a reference count; its plain CPU state is a managed object reached through a
// GCHandle and disposed when the count reaches zero.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

public unsafe struct ComObject
{
    public int Refs;
    public IntPtr State;

    public static T* New<T>(object state) where T : unmanaged
    {
        ComObject* p = (ComObject*)NativeMemory.AllocZeroed((nuint)Math.Max(sizeof(T), sizeof(ComObject)));
        p->Refs = 1;
        p->State = GCHandle.ToIntPtr(GCHandle.Alloc(state));
        return (T*)p;
    }

    public TState Get<TState>() => (TState)GCHandle.FromIntPtr(State).Target;

    public uint AddRef() => (uint)Interlocked.Increment(ref Refs);

    public uint Release()
    {
        int left = Interlocked.Decrement(ref Refs);
        if (left == 0)
        {
            GCHandle handle = GCHandle.FromIntPtr(State);
            (handle.Target as IDisposable)?.Dispose();
            handle.Free();
            NativeMemory.Free(Unsafe.AsPointer(ref this));
        }
        return (uint)left;
    }

    /// <summary>Every interface of a stand-in object shares its layout, so any IID gives it back.</summary>
    public int QueryInterface(in Guid riid, void** ppv)
    {
        AddRef();
        *ppv = Unsafe.AsPointer(ref this);
        return 0;
    }
}
