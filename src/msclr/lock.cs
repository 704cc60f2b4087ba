using System;
using System.Threading;

namespace msclr
{
    /// <summary>Holds the object's monitor from construction until Dispose.</summary>
    internal sealed class @lock : IDisposable
    {
        private readonly object _object;

        public @lock(object obj)
        {
            _object = obj;
            Monitor.Enter(obj);
        }

        public void Dispose()
        {
            Monitor.Exit(_object);
        }
    }
}
