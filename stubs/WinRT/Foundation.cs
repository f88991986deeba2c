// Stand-in for the WinRT projection (Windows.winmd + System.Runtime.WindowsRuntime), which exists only
// on Windows: Windows.Foundation's async types and AsTask, and the IBuffer of Windows.Storage.Streams.
// Only the members Zennorio.Bluetooth calls.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// This AsTask accepts only the stub's AsyncOperation and throws InvalidCastException for
        /// any other IAsyncOperation, unlike the Windows extension.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
        {
            return ((global::Windows.Foundation.AsyncOperation<TResult>)source).Task;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this global::Windows.Storage.Streams.IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
        }
    }
}
