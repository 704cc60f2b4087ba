/*
 * Defines the exception types for video driver sink failures and the disposable sink itself. The
 * sink passes raw frame memory to PushFrame and releases itself through Close. The GC.KeepAlive
 * calls keep the instance reachable until each native call has returned.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CamoSupport
{
	public class VideoDriverSinkException : Exception
	{
		public VideoDriverSinkException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public VideoDriverSinkException(string message) : base(message)
		{
		}
	}

	public class VideoDriverNotFoundException : Exception
	{
		public VideoDriverNotFoundException()
		{
		}
	}

	public class VideoDriverPermissionException : Exception
	{
		public VideoDriverPermissionException()
		{
		}
	}

	public class VideoDriverVersionMismatchException : Exception
	{
		public VideoDriverVersionMismatchException()
		{
		}
	}

	public partial class VideoDriverSink : IDisposable
	{
		private unsafe IKsControl *FilterControl;

		public readonly EventWaitHandle ConnectionEvent;

		/// <summary>
		/// The pointer is used as given, with no pinning or copying, so the caller must keep
		/// dataLength bytes at data valid for the whole call.
		/// </summary>
		public unsafe void PushFrameBytes(IntPtr data, int dataLength)
		{
			void* pinndata = data.ToPointer();
			PushFrame(pinndata, dataLength);
			GC.KeepAlive(this);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// Close runs whether or not disposing is true, because the flag is never checked.
			Close();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			// Finalization is suppressed only after Close has returned.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
