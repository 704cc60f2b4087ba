// Stand-in for the NVIDIA video effects and AR SDKs: images live in CPU memory, a CUDA stream is a
// token, and effects infer nothing. An effect keeps its parameters and loaded state and passes
// pixels on (the green screen mask is all foreground); face detection reports the box of the
// pixels that differ from the frame's corner pixel.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Imitates the status codes, image descriptors and entry points that the wrapping code calls, and
/// keeps each effect's or feature's settings in a StubFeature behind a ComObject so a later run can
/// read back what was set.
/// </summary>
public enum NvCV_Status
{
    NVCV_SUCCESS = 0,
    NVCV_ERR_EFFECT = -4,
    NVCV_ERR_SELECTOR = -5,
    NVCV_ERR_PARAMETER = -7,
    NVCV_ERR_MISMATCH = -8,
}

public unsafe struct NvCVImage
{
    public uint Width, Height;
    public int Pitch, PixelFormat, ComponentType;
    public byte PixelBytes, ComponentBytes, NumComponents, Planar, GpuMem, Colorspace, Reserved0, Reserved1;
    public void* Pixels, DeletePtr, DeleteProc;
    public ulong BufferBytes;
}

public struct CUstream_st { public long Id; }
public unsafe struct NvVFX_Object { public ComObject Com; }
public unsafe struct NvAR_Feature { public ComObject Com; }
public struct NvAR_Rect { public float x, y, width, height; }
public unsafe struct NvAR_BBoxes { public NvAR_Rect* boxes; public byte num_boxes, max_boxes; }

internal class StubFeature
{
    public string Selector;
    public bool Loaded;
    public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();
    public uint U32(string name) => Parameters.TryGetValue(name, out object v) ? (uint)v : 0u;
    public unsafe T* Ptr<T>(string name) where T : unmanaged => Parameters.TryGetValue(name, out object v) ? (T*)(IntPtr)v : null;
}

internal static unsafe partial class Module1
{
    private static readonly Dictionary<NvCV_Status, IntPtr> ErrorStrings = new Dictionary<NvCV_Status, IntPtr>();

    public static sbyte* NvCV_GetErrorStringFromCode(NvCV_Status code)
    {
        lock (ErrorStrings)
        {
            if (!ErrorStrings.TryGetValue(code, out IntPtr text))
                ErrorStrings[code] = text = Marshal.StringToHGlobalAnsi(Enum.IsDefined(code) ? code.ToString() : "NVCV_ERR_UNKNOWN");
            return (sbyte*)text;
        }
    }

    public static void NvCVImage_Dealloc(NvCVImage* image)
    {
        NativeMemory.Free(image->DeletePtr);
        *image = default;
    }

    /// <summary>Wraps a texture's memory without owning it.</summary>
    public static NvCV_Status NvCVImage_MapResource(NvCVImage* image, CUstream_st* stream) => image == null || image->Pixels == null ? NvCV_Status.NVCV_ERR_PARAMETER : NvCV_Status.NVCV_SUCCESS;

    /// <summary>
    /// Does nothing here, whereas the real SDK releases the CUDA mapping of the graphics resource.
    /// </summary>
    public static NvCV_Status NvCVImage_UnmapResource(NvCVImage* image, CUstream_st* stream) => NvCV_Status.NVCV_SUCCESS;

    /// <summary>Copies pixels; a one-channel source fills each colour channel of a BGRA destination.</summary>
    public static NvCV_Status NvCVImage_Transfer(NvCVImage* src, NvCVImage* dst, float scale, CUstream_st* stream, NvCVImage* tmp)
    {
        if (src == null || dst == null || src->Pixels == null || dst->Pixels == null) return NvCV_Status.NVCV_ERR_PARAMETER;
        if (src->Width != dst->Width || src->Height != dst->Height) return NvCV_Status.NVCV_ERR_MISMATCH;
        if (src == dst) return NvCV_Status.NVCV_SUCCESS;
        for (int y = 0; y < src->Height; y++)
        {
            byte* s = (byte*)src->Pixels + y * src->Pitch, d = (byte*)dst->Pixels + y * dst->Pitch;
            // Unlike the SDK's transfer, which converts between formats and between CPU and GPU
            // memory, this copies rows only when the pixel sizes match or when one channel widens
            // to BGRA, and it ignores scale and tmp.
            if (src->PixelBytes == dst->PixelBytes) Buffer.MemoryCopy(s, d, dst->Pitch, src->Width * src->PixelBytes);
            else if (src->PixelBytes == 1 && dst->PixelBytes == 4)
                for (int x = 0; x < src->Width; x++) { d[4 * x] = d[4 * x + 1] = d[4 * x + 2] = s[x]; d[4 * x + 3] = 255; }
            else return NvCV_Status.NVCV_ERR_MISMATCH;
        }
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvVFX_CudaStreamDestroy(CUstream_st* stream)
    {
        NativeMemory.Free(stream);
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvAR_CudaStreamDestroy(CUstream_st* stream) => NvVFX_CudaStreamDestroy(stream);
}

/// <summary>The SDK calls and names that the library's own code adds.</summary>
internal static unsafe partial class NativeMethods
{
    public const int NVCV_A = 2, NVCV_BGRA = 7, NVCV_U8 = 1, NVCV_CHUNKY = 0, NVCV_GPU = 1;
    public const string NVVFX_FX_GREEN_SCREEN = "GreenScreen", NVVFX_FX_ARTIFACT_REDUCTION = "ArtifactReduction";
    public const string NVVFX_INPUT_IMAGE = "SrcImage0", NVVFX_OUTPUT_IMAGE = "DstImage0", NVVFX_MODE = "Mode", NVVFX_STRENGTH = "Strength",
        NVVFX_CUDA_STREAM = "CudaStream", NVVFX_MAX_INPUT_WIDTH = "MaxInputWidth", NVVFX_MAX_INPUT_HEIGHT = "MaxInputHeight";
    public const string NvAR_Feature_FaceDetection = "FaceDetection", NvAR_Parameter_Input_Image = "NvAR_Parameter_Input_Image",
        NvAR_Parameter_Output_BoundingBoxes = "NvAR_Parameter_Output_BoundingBoxes";
    public static NvCV_Status NvCVImage_Realloc(NvCVImage* image, uint width, uint height, int format, int componentType, int layout, int memSpace, int alignment)
    {
        if (width == 0 || height == 0) return NvCV_Status.NVCV_ERR_PARAMETER;
        Module1.NvCVImage_Dealloc(image);
        byte pixelBytes = (byte)(format == NVCV_A ? 1 : 4);
        // This is always CPU memory, whatever memSpace says, and layout and alignment are ignored,
        // whereas the real call allocates on the GPU when asked to.
        void* pixels = NativeMemory.AllocZeroed(width * height * pixelBytes);
        *image = new NvCVImage { Width = width, Height = height, Pitch = (int)width * pixelBytes, PixelFormat = format, ComponentType = componentType,
            PixelBytes = pixelBytes, ComponentBytes = 1, NumComponents = pixelBytes, GpuMem = (byte)memSpace, Pixels = pixels, DeletePtr = pixels, BufferBytes = width * height * pixelBytes };
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvCVImage_InitFromD3D11Texture(NvCVImage* image, ID3D11Texture2D* texture)
    {
        StubTexture t = texture->Com.Get<StubTexture>();
        *image = new NvCVImage { Width = t.Width, Height = t.Height, Pitch = (int)t.Pitch, PixelFormat = NVCV_BGRA, ComponentType = NVCV_U8,
            PixelBytes = 4, ComponentBytes = 1, NumComponents = 4, GpuMem = NVCV_GPU, Pixels = t.Data };
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvVFX_CudaStreamCreate(CUstream_st** stream)
    {
        *stream = (CUstream_st*)NativeMemory.AllocZeroed((nuint)sizeof(CUstream_st));
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvAR_CudaStreamCreate(CUstream_st** stream) => NvVFX_CudaStreamCreate(stream);

    public static NvCV_Status NvVFX_CreateEffect(string selector, NvVFX_Object** effect)
    {
        if (selector != NVVFX_FX_GREEN_SCREEN && selector != NVVFX_FX_ARTIFACT_REDUCTION) return NvCV_Status.NVCV_ERR_SELECTOR;
        *effect = ComObject.New<NvVFX_Object>(new StubFeature { Selector = selector });
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static void NvVFX_DestroyEffect(NvVFX_Object* effect) => effect->Com.Release();

    public static NvCV_Status NvVFX_SetU32(NvVFX_Object* effect, string name, uint value) => Set(&effect->Com, name, value);

    public static NvCV_Status NvVFX_SetF32(NvVFX_Object* effect, string name, float value) => Set(&effect->Com, name, value);

    public static NvCV_Status NvVFX_SetImage(NvVFX_Object* effect, string name, NvCVImage* image) => Set(&effect->Com, name, (IntPtr)image);

    public static NvCV_Status NvVFX_SetCudaStream(NvVFX_Object* effect, string name, CUstream_st* stream) => Set(&effect->Com, name, (IntPtr)stream);

    private static NvCV_Status Set(ComObject* feature, string name, object value)
    {
        if (feature == null) return NvCV_Status.NVCV_ERR_EFFECT;
        feature->Get<StubFeature>().Parameters[name] = value;
        return NvCV_Status.NVCV_SUCCESS;
    }

    /// <summary>Loading needs a size to load at.</summary>
    public static NvCV_Status NvVFX_Load(NvVFX_Object* effect)
    {
        StubFeature f = effect->Com.Get<StubFeature>();
        if (f.U32(NVVFX_MAX_INPUT_WIDTH) == 0 || f.U32(NVVFX_MAX_INPUT_HEIGHT) == 0) return NvCV_Status.NVCV_ERR_PARAMETER;
        f.Loaded = true;
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvVFX_Run(NvVFX_Object* effect, int async)
    {
        StubFeature f = effect->Com.Get<StubFeature>();
        NvCVImage* src = f.Ptr<NvCVImage>(NVVFX_INPUT_IMAGE), dst = f.Ptr<NvCVImage>(NVVFX_OUTPUT_IMAGE);
        if (!f.Loaded || src == null || dst == null || dst->Pixels == null) return NvCV_Status.NVCV_ERR_EFFECT;
        if (f.Selector == NVVFX_FX_ARTIFACT_REDUCTION) return Module1.NvCVImage_Transfer(src, dst, 1f, null, null);
        new Span<byte>(dst->Pixels, dst->Pitch * (int)dst->Height).Fill(255);
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvAR_Create(string featureId, NvAR_Feature** feature)
    {
        if (featureId != NvAR_Feature_FaceDetection) return NvCV_Status.NVCV_ERR_SELECTOR;
        *feature = ComObject.New<NvAR_Feature>(new StubFeature { Selector = featureId });
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvAR_Destroy(NvAR_Feature* feature)
    {
        feature->Com.Release();
        return NvCV_Status.NVCV_SUCCESS;
    }

    public static NvCV_Status NvAR_SetCudaStream(NvAR_Feature* feature, string name, CUstream_st* stream) => Set(&feature->Com, name, (IntPtr)stream);

    public static NvCV_Status NvAR_SetObject(NvAR_Feature* feature, string name, void* value, ulong size) => Set(&feature->Com, name, (IntPtr)value);

    public static NvCV_Status NvAR_Load(NvAR_Feature* feature)
    {
        feature->Com.Get<StubFeature>().Loaded = true;
        return NvCV_Status.NVCV_SUCCESS;
    }

    /// <summary>Face detection: the box of the pixels that differ from the corner pixel, if any.</summary>
    public static NvCV_Status NvAR_Run(NvAR_Feature* feature)
    {
        StubFeature f = feature->Com.Get<StubFeature>();
        NvCVImage* image = f.Ptr<NvCVImage>(NvAR_Parameter_Input_Image);
        NvAR_BBoxes* boxes = f.Ptr<NvAR_BBoxes>(NvAR_Parameter_Output_BoundingBoxes);
        if (!f.Loaded || image == null || image->Pixels == null || boxes == null) return NvCV_Status.NVCV_ERR_EFFECT;
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1, bytes = image->PixelBytes;
        byte* corner = (byte*)image->Pixels;
        for (int y = 0; y < image->Height; y++)
            for (int x = 0; x < image->Width; x++)
                if (!new Span<byte>((byte*)image->Pixels + y * image->Pitch + x * bytes, bytes).SequenceEqual(new Span<byte>(corner, bytes)))
                {
                    left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        boxes->num_boxes = (byte)(right >= 0 && boxes->max_boxes > 0 ? 1 : 0);
        if (boxes->num_boxes == 1) boxes->boxes[0] = new NvAR_Rect { x = left, y = top, width = right - left + 1, height = bottom - top + 1 };
        return NvCV_Status.NVCV_SUCCESS;
    }
}
