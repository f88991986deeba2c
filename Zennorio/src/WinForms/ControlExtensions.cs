using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on the control's UI thread: at once if already there, else posted.
        /// Does nothing if the control has no handle or is disposed.
        /// </summary>
        /// <param name="reportExceptions">True: exceptions of the action are raised as <see cref="WinFormsUtils.UnhandledException"/>.</param>
        /// <returns>False if the action could not be run or posted.</returns>
        public static bool TryBeginInvokeIfRequired(this Control control, Action action, bool reportExceptions = true,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // BeginInvoke and InvokeRequired need a created handle, so without one nothing is run
            // or posted.
            if (!CanInvoke(control))
                return false;

            if (!control.InvokeRequired)
            {
                // Runs inline, so the action has already finished when true is returned.
                Run(action, reportExceptions, file, member, line);
                return true;
            }

            // True here only means the action was queued. It runs later, or never if the handle is
            // destroyed first.
            return TryBeginInvoke(control, action, reportExceptions, file, member, line);
        }

        /// <summary>Posts <paramref name="action"/> to the control's UI thread, even from the UI thread itself.</summary>
        public static bool TryBeginInvoke(this Control control, Action action, bool reportExceptions = true,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (!CanInvoke(control))
                return false;

            try
            {
                // Even from the UI thread, the action runs only after the current message is
                // handled, never inline.
                control.BeginInvoke((Action)(() => Run(action, reportExceptions, file, member, line)));
                return true;
            }
            catch (Exception) when (!CanInvoke(control))
            {
                return false; // the handle went away meanwhile
            }
        }

        /// <summary>Runs <paramref name="action"/> on the control's UI thread and waits for it.</summary>
        public static bool TryInvoke(this Control control, Action action, bool reportExceptions = true,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (!CanInvoke(control))
                return false;

            // Only a lost handle turns an exception into false. Other exceptions reach the caller,
            // including those of the action when reportExceptions is false.
            try
            {
                // Invoke blocks until the UI thread has run the action. Calling it from a thread
                // the UI thread is waiting for deadlocks.
                if (control.InvokeRequired)
                    control.Invoke((Action)(() => Run(action, reportExceptions, file, member, line)));
                else
                    Run(action, reportExceptions, file, member, line);
                return true;
            }
            catch (Exception) when (!CanInvoke(control))
            {
                return false;
            }
        }

        private static bool CanInvoke(Control control) => control != null && control.IsHandleCreated && !control.IsDisposed;

        private static void Run(Action action, bool reportExceptions, string file, string member, int line)
        {
            // Without reporting, the action's exception escapes. When run inline or through Invoke
            // it reaches the caller. When posted it reaches the UI thread's message loop.
            if (!reportExceptions)
            {
                action();
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex, file, member, line);
            }
        }

        /// <summary>Runs <paramref name="action"/> on the control and all its descendants.</summary>
        public static void ForAllControls(this Control root, Action<Control> action)
        {
            // Visits each parent before its children, depth first. The action must not add or
            // remove controls of the collection being walked.
            action(root);
            foreach (Control child in root.Controls)
                child.ForAllControls(action);
        }

        /// <summary>Runs <paramref name="action"/> on every item of the strip, drop-down items included.</summary>
        public static void ForAllMenuItems(this ToolStrip strip, Action<ToolStripItem> action)
        {
            foreach (ToolStripItem item in strip.Items)
                ForItemAndDropDownItems(item, action);
        }

        private static void ForItemAndDropDownItems(ToolStripItem item, Action<ToolStripItem> action)
        {
            // Visits each item before its drop-down items, to any depth.
            action(item);
            if (item is ToolStripDropDownItem dropDownItem)
            {
                foreach (ToolStripItem child in dropDownItem.DropDownItems)
                    ForItemAndDropDownItems(child, action);
            }
        }
    }
}
