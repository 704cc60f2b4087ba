namespace CamoSupport
{
    /// <summary>The locally unique identifier of a graphics adapter.</summary>
    public struct AdapterLuid
    {
        public uint LowPart;
        public int HighPart;

        public AdapterLuid(uint lowPart, int highPart)
        {
            LowPart = lowPart;
            HighPart = highPart;
        }
    }

    /// <summary>Which OpenVINO devices can run on the adapter's memory.</summary>
    public struct AdapterOpenvinoCompatibility
    {
        public bool CpuSupported;
        public bool GpuSupported;
        public bool NpuSupported;
    }

    public class OpenvinoDevice
    {
        public OpenvinoDevice(string name, bool integrated)
        {
            Name = name;
            Integrated = integrated;
        }

        public string Name;
        public bool Integrated;
    }

    public enum VideoTextureType
    {
        /// <summary>A texture on the device only.</summary>
        Default,
        /// <summary>A texture with a staging copy that Download reads back.</summary>
        Readback
    }

    public delegate void AudioRepeaterErrorHandler(AudioException exception);

    public delegate void AudioRepeaterDynamicDelayChangeHandler(int delayMs);
}
