/*
 * Disposes the audio monitor by calling Destroy, whether Dispose is called explicitly or runs from
 * the finalizer. The public Dispose suppresses finalization afterwards, so Destroy is not reached
 * a second time through the finalizer.
 */
using System;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// Driver level audio monitoring.
    /// </summary>
    public partial class AudioDriverMonitor : IDisposable
    {
        private object lockObject;
        private unsafe IAudioSessionManager2* AudioSessionManager;

        private void DisposeImpl()
        {
            Destroy();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both branches do the same work, so Destroy also runs on the finalizer thread when
            // the object is never disposed.
            if (disposing)
            {
                DisposeImpl();
            }
            else
            {
                DisposeImpl();
            }
        }

        ~AudioDriverMonitor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer would only call Destroy again, so it is
            // cancelled here.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
