/*
 * Downloads a CSV changelog through UpdaterIntegration and turns it into version entries sorted
 * newest first. TryDownloadFrom puts the blocking download and the parse in one try, so any
 * failure, from the network or the format, is logged and reported as false with a null changelog
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The changes of each version, read from a CSV file with the columns version, date (yyyy-MM-dd) and text.
    /// </summary>
    public class Changelog
    {
        public class Entry
        {
            internal Entry(Version version, DateTime date, string text)
            {
                Version = version;
                Date = date;
                Text = text;
            }

            public Version Version { get; }

            public DateTime Date { get; }

            public string Text { get; }
        }

        private Changelog(IReadOnlyList<Entry> entries)
        {
            Entries = entries;
        }

        /// <summary>Newest first.</summary>
        public IReadOnlyList<Entry> Entries { get; }

        public static bool TryDownloadFrom(string url, UpdaterIntegration integration, out Changelog changelog)
        {
            try
            {
                changelog = Parse(integration.DownloadString(url));
                return true;
            }
            catch (Exception ex)
            {
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to download the changelog!", ex);
                changelog = null;
                return false;
            }
        }

        private static Changelog Parse(string csvText)
        {
            var entries = new List<Entry>();
            using (var csv = new CsvReader(new StringReader(csvText), CultureInfo.InvariantCulture))
            {
                // The first Read loads the header row and ReadHeader records it, so GetField can
                // find columns by name; the file must therefore start with a header row.
                csv.Read();
                csv.ReadHeader();
                while (csv.Read())
                {
                    // One bad version or date throws out of Parse, so a single broken row makes
                    // the whole changelog fail instead of being skipped.
                    entries.Add(new Entry(
                        Version.Parse(csv.GetField("version")),
                        DateTime.ParseExact(csv.GetField("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        csv.GetField("text")));
                }
            }

            // The newest-first order comes from the version, not the date or the file order;
            // OrderByDescending is stable, so equal versions keep their file order.
            return new Changelog(entries.OrderByDescending(e => e.Version).ToList());
        }
    }
}
