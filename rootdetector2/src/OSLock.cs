using System;
using System.Threading;


namespace rootdetector2
{
/// <summary>
/// http://stackoverflow.com/a/229567 (with modifications)
/// </summary>
public class OSLock : IDisposable
{
    #region Fields

    private readonly string name;
    private readonly Mutex mutex;

    private bool _isMutexAcquired;
    private bool _isDisposed;
    private readonly object processLock = new object();

    #endregion


    #region Constructors

    public OSLock(string uniqueId)
    {
        if (string.IsNullOrEmpty(uniqueId) && uniqueId.IndexOf('\\') != -1)
            throw new ArgumentException("Invalid parameter: \"uniqueId\"!");

        name = uniqueId;

        // https://docs.microsoft.com/en-us/dotnet/api/system.threading.mutex.-ctor?view=netframework-4.6 :
        // Creates a new mutex with an optional initial ownership request, specifies the systems scope and specifies 
        // whether this constructor grants the calling thread initial ownership of the mutex.
        // Parameters:
        // - initiallyOwned: true to give the calling thread initial ownership of the named system mutex if the
        //                   named system mutex is created as a result of this call; otherwise, false.
        // - name: A string that contains the name of the system mutex. If the value is null, the Mutex object is
        //         unnamed.
        // https://stackoverflow.com/a/40132899 (with modifications):
        // Local\ means that the name is only visible in a single user's session.
        // Global\ makes it visible to all sessions.
        mutex = new Mutex(false, @"Global\" + uniqueId);
    }

    #endregion


    #region Methods

    #region Acquire

    public bool IsMutexAcquired
    {
        get
        {
            lock (processLock)
                return _isMutexAcquired;
        }
    }

    public bool AcquireWithoutWait()
    {
        // A zero timeout tests the mutex once and returns without blocking.
        return Acquire(TimeSpan.Zero);
    }

    public bool Acquire(TimeSpan timeout)
    {
        ThrowIfDisposed();

        //see https://github.com/dotnet/corefx/issues/12437
        //see https://stackoverflow.com/a/14495256/8937642

        lock (processLock)
        {
            // A second Acquire throws instead of nesting the OS mutex, so one Release always
            // balances one Acquire. Monitor is reentrant, so reading the property under the same
            // lock is fine.
            if (IsMutexAcquired)
                throw new InvalidOperationException("The lock is already acquired!");

            bool result;

            try
            {
                result = mutex.WaitOne(timeout, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still transfers ownership to this thread, so it counts as
                // acquired and must be released like a normal acquisition.
                result = true;

                //https://docs.microsoft.com/en-us/dotnet/api/system.threading.abandonedmutexexception.mutex:
                //If the exception is thrown when a thread acquires ownership of a mutex, it indicates that ownership has
                //been obtained, but that the mutex might be in an inconsistent state. There are no other consequences to
                //abandoning a mutex, and the next waiter will acquire ownership.
            }

            if (result)
                _isMutexAcquired = true;

            return result;
        }
    }

    public void Release()
    {
        ThrowIfDisposed();

        Release_WithoutDisposeCheck();
    }

    private void Release_WithoutDisposeCheck()
    {
        lock (processLock)
        {
            // Releasing when not held does nothing.
            if (!IsMutexAcquired)
                return;

            // The flag is cleared before ReleaseMutex, so if that call throws, the instance still
            // reports not acquired. ReleaseMutex must run on the thread that acquired the mutex.
            _isMutexAcquired = false;
            mutex.ReleaseMutex();
        }
    }

    #endregion

    #region IDisposable Members

    public bool IsDisposed
    {
        get
        {
            lock (processLock)
                return _isDisposed;
        }
    }

    private void ThrowIfDisposed()
    {
        if (IsDisposed)
            throw new ObjectDisposedException(null);
    }

    public void Dispose()
    {
        lock (processLock)
        {
            if (IsDisposed)
                return;

            // Set before releasing, so a Dispose that throws is not retried by later calls.
            _isDisposed = true;

            try
            {
                Release_WithoutDisposeCheck();
            }
            catch
            {
                // The handle is closed even when the release fails, and then the original
                // exception is rethrown.
                try { mutex.Dispose(); } catch { }
                throw;
            }

            mutex.Dispose();
        }
    }

    #endregion

    #endregion
}
}
