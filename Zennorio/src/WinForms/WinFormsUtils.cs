using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace Zennorio.WinForms.Utils
{
    public static class WinFormsUtils
    {
        private static AutoScaleMode defaultAutoScaleMode = AutoScaleMode.Font;
        private static SizeF defaultAutoScaleDimensions = new SizeF(6F, 13F);

        /// <summary>
        /// Raised for exceptions thrown by actions that the extension methods (e.g. TryBeginInvokeIfRequired) run.
        /// </summary>
        public static event Action<(Exception exception, string file, string member, int line)> UnhandledException;

        internal static void RaiseUnhandledException(Exception exception, string file, string member, int line)
        {
            try
            {
                // A throwing handler is swallowed here, so an error report cannot itself break the
                // UI thread.
                UnhandledException?.Invoke((exception, file, member, line));
            }
            catch
            {
                // do not throw from here
            }
        }

        /// <summary>The auto scaling of the forms the Zennorio libraries create.</summary>
        public static void SetDefaultAutoScale(AutoScaleMode mode, SizeF dimensions)
        {
            // Affects only forms passed to ApplyDefaultAutoScale afterwards. Nothing is locked, so
            // set this before such forms are built.
            defaultAutoScaleMode = mode;
            defaultAutoScaleDimensions = dimensions;
        }

        public static void ApplyDefaultAutoScale(ContainerControl control)
        {
            control.AutoScaleDimensions = defaultAutoScaleDimensions;
            control.AutoScaleMode = defaultAutoScaleMode;
        }

        /// <summary>
        /// The texts of the windows the Zennorio libraries show, in the application's language.
        /// </summary>
        public static class Translations
        {
            private static IReadOnlyDictionary<string, string> appTranslations = new Dictionary<string, string>();

            public static void SetAppTranslations(IReadOnlyDictionary<string, string> translations)
            {
                // Null becomes an empty dictionary, so Get needs no null check. The dictionary is
                // read without locks from any thread, so it should not be changed after being set.
                Volatile.Write(ref appTranslations, translations ?? new Dictionary<string, string>());
            }

            /// <returns>The translation of <paramref name="key"/>, else <paramref name="fallback"/>.</returns>
            public static string Get(string key, string fallback)
            {
                // A missing key, or a null or empty text, gives the fallback.
                return Volatile.Read(ref appTranslations).TryGetValue(key, out string text) && !string.IsNullOrEmpty(text)
                    ? text
                    : fallback;
            }
        }
    }
}
