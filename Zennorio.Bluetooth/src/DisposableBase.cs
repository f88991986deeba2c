using System;
using System.Threading;

namespace Zennorio.Bluetooth
{
    public abstract class DisposableBase : IDisposable
    {
        private int _isDisposed;

        /// <summary>
        /// True from the start of <see cref="Dispose"/>, so it is already true while <see cref="OnDispose"/> runs.
        /// </summary>
        public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().Name);
        }

        public void Dispose()
        {
            // Only the first caller runs OnDispose. Later or concurrent callers return at once
            // without waiting for it to finish.
            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
                return;

            OnDispose();
        }

        protected abstract void OnDispose();
    }
}
