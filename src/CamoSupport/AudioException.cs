using System;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// Thrown by the audio repeater if the driver is unable to fulfil a request because it doesn't support a specific configuration.
    /// </summary>
    public class AudioException : Exception
    {
        /// <summary>
        /// Stays -1 when no specific value was rejected. Only the three-argument constructor sets
        /// it, to the value the driver refused.
        /// </summary>
        public int UnsupportedValue = -1;

        public AudioException(string message, Exception innerException, int value) : base(message, innerException)
        {
            UnsupportedValue = value;
        }

        public AudioException(string message) : base(message)
        {
        }
    }
}
#pragma warning restore 1591
