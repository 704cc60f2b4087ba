using CamoSupport.UVC;

/// <summary>The library's own native helper functions.</summary>
internal static unsafe partial class Module1
{
    /// <summary>Throws MediaFoundationException with the message and the HRESULT when hr is a failure.</summary>
    public static void check_mf_result(int hr, string message)
    {
        if (hr < 0)
        {
            throw new MediaFoundationException(message + " (HRESULT 0x" + hr.ToString("X8") + ")");
        }
    }

    /// <summary>The effect is enabled.</summary>
    public static bool IsEnabled(VideoEffectSettings* effect) => effect != null && effect->Enabled;

    /// <summary>The effect is enabled but not loaded at the current size.</summary>
    public static bool IsEnabledButNotReady(VideoEffectSettings* effect) => effect != null && effect->Enabled && !effect->Ready;

    /// <summary>The effect is no longer ready, so the next initialisation loads it again.</summary>
    public static void MarkNotReady(VideoEffectSettings* effect)
    {
        if (effect != null)
        {
            effect->Ready = false;
        }
    }

    public static bool IsEnabled(AREffectSettings* effect) => effect != null && effect->Enabled;

    public static bool IsEnabledButNotReady(AREffectSettings* effect) => effect != null && effect->Enabled && !effect->Ready;

    /// <summary>Destroys the SDK feature that the record holds.</summary>
    public static void NvAR_Destroy(AREffectSettings* effect)
    {
        if (effect->Handle != null)
        {
            NativeMethods.NvAR_Destroy(effect->Handle);
            effect->Handle = null;
        }
        effect->Ready = false;
    }

    /// <summary>Frees the record itself.</summary>
    public static void NvAR_Release(AREffectSettings* effect)
    {
        NativeMethods.Delete(effect, (ulong)sizeof(AREffectSettings));
    }
}

/// <summary>A video effect of the NVIDIA SDK and its state: enabled, and loaded at the current size.</summary>
public unsafe struct VideoEffectSettings
{
    public NvVFX_Object* Handle;
    public bool Enabled;
    public bool Ready;
}

/// <summary>An AR feature of the NVIDIA SDK and its state: enabled, and loaded at the current size.</summary>
public unsafe struct AREffectSettings
{
    public NvAR_Feature* Handle;
    public bool Enabled;
    public bool Ready;
}
