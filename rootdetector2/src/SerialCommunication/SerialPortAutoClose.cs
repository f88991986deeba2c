using System;
using System.Threading;
using System.Threading.Tasks;
using rootdetector2;
using Zennorio.Log;
using Zennorio.WinForms.Utils;

namespace SerialCommunication
{
    /// <summary>
    /// Closes a serial port that sends nothing valid (no time and no metadata line) within the timeout after opening.
    /// </summary>
    public static class SerialPortAutoClose
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static CancellationTokenSource current;

        internal static void StartTimeout()
        {
            var timeout = new CancellationTokenSource();
            // A new start cancels the timeout before it, so only the latest one can close the
            // port.
            Interlocked.Exchange(ref current, timeout)?.Cancel();
            Task.Delay(Timeout, timeout.Token).ContinueWith(task =>
            {
                // Setting current back to null lets only one of expiry and CancelTimeout win. A
                // timeout that was cancelled or replaced leaves the port open.
                if (task.IsCanceled || Interlocked.CompareExchange(ref current, null, timeout) != timeout)
                    return;

                FLog.Warn($"No valid data received within {Timeout.TotalSeconds} s: closing the serial port.");
                var connectionControl = MainForm.Instance?.connectionControl;
                // Closes on the UI thread. Nothing happens while there is no main form.
                connectionControl?.TryBeginInvokeIfRequired(() => connectionControl.PerformCloseButtonClick_CallFromUI());
            }, TaskScheduler.Default);
        }

        /// <summary>Valid data arrived (or the port closed): the port stays open.</summary>
        public static void CancelTimeout()
        {
            Interlocked.Exchange(ref current, null)?.Cancel();
        }
    }
}
