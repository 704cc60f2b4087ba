using System;

namespace CamoSupport
{
    /// <summary>
    /// The video exception.
    /// </summary>
    public class VideoException
        : Exception
    {
        /// Initializes a new instance of the <see cref="VideoException" /> class.
        public VideoException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// Initializes a new instance of the <see cref="VideoException" /> class.
        public VideoException(string message)
            : base(message)
        { }
    }

    /// <summary>
    /// The hardware not supported exception.
    /// </summary>
    public class HardwareNotSupportedException : VideoException
    {
        /// Initializes a new instance of the <see cref="VideoException" /> class.
        public HardwareNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// Initializes a new instance of the <see cref="VideoException" /> class.
        public HardwareNotSupportedException(string message)
            : base(message)
        { }
    }
}
