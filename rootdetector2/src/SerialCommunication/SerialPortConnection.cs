/*
 * Opens a serial port at 115200 baud, 8N1 and ASCII, and reads it on a dedicated background thread
 * that passes each chunk of text to DataReceived. The port field under the lock decides
 * everything: Open sets it, Close swaps it to null, and the reader thread keeps going only while
 * the port it was started with is still current. Opening starts the auto-close timeout and closing
 * cancels it; StatusChanged reports Opened, then Closing and Closed.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using rootdetector2;
using Zennorio.Log;

namespace SerialCommunication
{
    /// <summary>
    /// A serial port read on its own thread (mono never raises SerialPort.DataReceived).
    /// </summary>
    public class SerialPortConnection : ISerialConnection, IDisposable
    {
        private const int BaudRate = 115200;

        private readonly object sync = new object();
        private System.IO.Ports.SerialPort port;
        /// <summary>
        /// An int so Interlocked can set it exactly once; nonzero means disposed.
        /// </summary>
        private int _isDisposed;

        public string PortName { get; set; }

        public bool IsOpen
        {
            get
            {
                lock (sync)
                    return port != null;
            }
        }

        /// <summary>
        /// CompareExchange with equal values is an atomic read that never changes the field.
        /// </summary>
        public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        public event DataReceiveCallback DataReceived;

        public event EventHandler<SerialDeviceStatus> StatusChanged;

        public void Open()
        {
            lock (sync)
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(nameof(SerialPortConnection));
                // Already open: nothing happens and no status is raised again.
                if (port != null)
                    return;

                var newPort = new System.IO.Ports.SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
                {
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 200,
                };
                // If opening throws, port stays null and no thread starts, so the connection
                // remains closed.
                newPort.Open();
                port = newPort;
                // The thread gets this port object rather than the field, so it can tell when a
                // later Close or reopen replaced it.
                new Thread(() => ReadUntilClosed(newPort)) { IsBackground = true, Name = "Serial port " + PortName }.Start();
            }

            // Raised after the lock is released, so handlers never run while sync is held.
            StatusChanged?.Invoke(this, SerialDeviceStatus.Opened);
            SerialPortAutoClose.StartTimeout();
        }

        public void Close()
        {
            System.IO.Ports.SerialPort closing;
            lock (sync)
            {
                closing = port;
                // Taking and clearing the port in one locked step lets only one caller close it;
                // the reader thread then finds its port no longer current and ends.
                port = null;
            }

            if (closing == null)
                return;

            SerialPortAutoClose.CancelTimeout();
            StatusChanged?.Invoke(this, SerialDeviceStatus.Closing);
            try
            {
                closing.Close();
            }
            finally
            {
                // Closed is raised even when closing throws, though the exception still
                // propagates.
                StatusChanged?.Invoke(this, SerialDeviceStatus.Closed);
            }
        }

        private void ReadUntilClosed(System.IO.Ports.SerialPort readPort)
        {
            var buffer = new byte[256];
            // Read waits at most ReadTimeout, 200 ms, so the loop rechecks within that time
            // whether the port was closed.
            while (IsCurrent(readPort))
            {
                try
                {
                    int count = readPort.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                        DataReceived?.Invoke(Encoding.ASCII.GetString(buffer, 0, count));
                }
                catch (TimeoutException)
                {
                    // nothing arrived: read again
                }
                catch (Exception ex)
                {
                    // An error caused by a Close on another thread is expected and ends the thread
                    // quietly.
                    if (!IsCurrent(readPort))
                        return; // closed meanwhile

                    FLog.Error($"Failed to read serial port {readPort.PortName}: closing it.", ex);
                    // Close runs on the reader thread here, so Closing and Closed are raised from
                    // this thread.
                    Close();
                    return;
                }
            }
        }

        private bool IsCurrent(System.IO.Ports.SerialPort readPort)
        {
            lock (sync)
                return ReferenceEquals(port, readPort);
        }

        public void Dispose()
        {
            // Only the first Dispose closes; any later Open throws ObjectDisposedException.
            if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
                Close();
        }
    }
}
