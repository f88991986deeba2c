/*
 * Keeps only one instance running by taking a machine-wide named mutex. A later launch sends the
 * full paths of its existing file arguments to the running instance, brings that instance to the
 * front and exits. The first launch sets visual styles and system DPI awareness, then runs the
 * main form while holding the lock.
 */
using static rootdetector2.InterProcessComm;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Zennorio.Log;


namespace rootdetector2
{
internal static class Program
{
    #region Fields

    private const string SingleInstanceLockID = "zennorio_pullingview_b653f96b4ca344699b757490ed88c0ce";
    internal const string SingleInstanceMessageID = "zennorio_pullingview_2199355a6cfe49c88d727a9b73188fe3";

    #endregion

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The lock stays held until Application.Run returns, so later launches find it taken for
        // the whole life of the main window.
        using (var lck = new OSLock(SingleInstanceLockID))
        {
            if (!lck.AcquireWithoutWait())
            {
                var filenames = args.Where(a => File.Exists(a)).Select(f => Path.GetFullPath(f)).ToList();
                var sender = new Sender(SingleInstanceMessageID);
                filenames.ForEach(fp => sender.Send(fp));
                var proc = InterProcessComm.GetOtherProcessInstances().FirstOrDefault();
                InterProcessComm.BringToFront(proc);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Resolving the import first makes a missing DLL or entry point fail inside this
                // try, where it is only logged.
                Marshal.PrelinkAll(typeof(ShCore));
                ShCore.SetProcessDpiAwareness(ShCore.PROCESS_SYSTEM_DPI_AWARE);
            }
            catch (Exception e)
            {
                FLog.Error("Failed to set DPI awareness", e);
            }
            Application.Run(new MainForm());
        }
    }

    internal class ShCore
    {
        public const Int32 PROCESS_SYSTEM_DPI_AWARE = 1;

        [DllImport("shcore.dll")]
        internal static extern Int32 SetProcessDpiAwareness(Int32 PROCESS_DPI_AWARENESS);
    }
}
}
