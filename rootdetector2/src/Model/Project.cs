/*
 * Holds one tree's rings, root collar diameter and speed bounds, and derives distance, mean time,
 * velocity and error from a ring radius and raw microsecond times. Instances come only from
 * CreateNew, with defaults, or from TryLoadFrom through Parse. File operations run through Try,
 * which turns an exception into a false result and an I/O flag. The session logs live in a list
 * guarded by logLock: AppendToLatestEmbeddedLogFile adds entries, ToJSON takes a snapshot for
 * saving, and ClearAndDisposeEmbeddedLogFiles ends them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using UnitsNet;
using Zennorio.Log;

namespace rootdetector2.Model
{
    /// <summary>
    /// The measurements around one tree, saved as a .rdm file (JSON), together with the log of the work done on it.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Every access to embeddedLogFiles takes this lock, since entries are appended while saves
        /// copy the list.
        /// </summary>
        private readonly object logLock = new object();
        private readonly List<EmbeddedLogFile> embeddedLogFiles = new List<EmbeddedLogFile>();

        /// <summary>
        /// Private, so only CreateNew and Parse create projects.
        /// </summary>
        private Project()
        {
        }

        public static Length DefaultRootCollarDiameter => Length.FromMeters(0.5);

        /// <summary>
        /// The defaults are 1000 and 2000 m/s. They are stored and exported, but none of the
        /// calculations here read them.
        /// </summary>
        public static Speed DefaultVMin => Speed.FromMetersPerSecond(1000);

        public static Speed DefaultVMax => Speed.FromMetersPerSecond(2000);

        public IList<Ring> Rings { get; } = new List<Ring>();

        public Length RootCollarDiameter { get; set; }

        public Speed VMin { get; set; }

        public Speed VMax { get; set; }

        public static Project CreateNew()
        {
            return new Project { RootCollarDiameter = DefaultRootCollarDiameter, VMin = DefaultVMin, VMax = DefaultVMax };
        }

        /// <summary>From the surface of the root collar to the ring.</summary>
        public Length GetDistance(Length radius) => radius - RootCollarDiameter / 2;

        /// <summary>The mean of the times.</summary>
        public Duration GetTime(Length radius, IReadOnlyList<int> rawTimesUs) => Duration.FromMicroseconds(rawTimesUs.Average());

        /// <summary>
        /// Distance over mean time. Example: radius 0.75 m with a 0.5 m collar gives 0.5 m; a mean
        /// of 400 µs gives 1250 m/s. An empty list makes Average throw.
        /// </summary>
        public Speed GetVelocity(Length radius, IReadOnlyList<int> rawTimesUs) =>
            Speed.FromMetersPerSecond(GetDistance(radius).Meters / GetTime(radius, rawTimesUs).Seconds);

        /// <summary>The coefficient of variation of the times (standard deviation / mean).</summary>
        public double GetError(Length radius, IReadOnlyList<int> rawTimesUs)
        {
            // Population standard deviation from E[t²] − mean². Example: times 90 and 110 give a
            // mean of 100 and a mean of squares of 10100, so the variance is 100, the deviation 10
            // and the error 0.1.
            double mean = rawTimesUs.Average();
            // The cast to double comes before the multiplication: in int, 50000² would overflow.
            double meanOfSquares = rawTimesUs.Average(t => (double)t * t);
            // Max(0, …) keeps a tiny negative caused by rounding out of Sqrt.
            return Math.Sqrt(Math.Max(0, meanOfSquares - mean * mean)) / mean;
        }

        #region Files

        public bool TrySaveTo(string filePath, out Exception exception, out bool isIoRelatedError)
        {
            return Try(() => JsonHelper.WriteJsonFile(ToJSON(), true, filePath), out exception, out isIoRelatedError);
        }

        public static bool TryLoadFrom(string filePath, out Project project, out Exception exception, out bool isIoRelatedError)
        {
            // A lambda cannot assign an out parameter, so the result goes through this local; on
            // failure project is null.
            Project loaded = null;
            bool ok = Try(() => loaded = Parse(JsonHelper.ParseJsonObjectFile(filePath)), out exception, out isIoRelatedError);
            project = loaded;
            return ok;
        }

        /// <summary>One sheet a ring: the ring's and the project's values, then the measurement table.</summary>
        public bool TryExportExcelTo(string filePath, out Exception exception, out bool isIoRelatedError)
        {
            return Try(() =>
            {
                using (var workbook = new XLWorkbook())
                {
                    int ringNumber = 0;
                    // Sheets follow ascending radius and are numbered from 1.
                    foreach (var ring in Rings.OrderBy(r => r.Radius.Meters))
                        AddExcelSheet(workbook, ring, ++ringNumber);
                    // A project without rings still saves one sheet, named "-".
                    if (ringNumber == 0)
                        workbook.Worksheets.Add("-");
                    workbook.SaveAs(filePath);
                }
            }, out exception, out isIoRelatedError);
        }

        private void AddExcelSheet(XLWorkbook workbook, Ring ring, int ringNumber)
        {
            // Example name: "2 (r=1.25 m)"; invariant formatting always uses a decimal point.
            var sheet = workbook.Worksheets.Add(FormattableString.Invariant($"{ringNumber} (r={ring.Radius.Meters:0.00} m)"));
            var values = new (string key, double value)[]
            {
                ("labelRadius", ring.Radius.Meters),
                ("labelBaseAngle", ring.BaseAngle.Degrees),
                ("labelStep", ring.Step.Centimeters),
                ("labelRootCollarDiameter", RootCollarDiameter.Meters),
                ("labelVmin", VMin.MetersPerSecond),
                ("labelVmax", VMax.MetersPerSecond),
            };
            // Rows 1 to 6 hold the translated label in column A and the value in column B.
            for (int i = 0; i < values.Length; i++)
            {
                sheet.Cell(i + 1, 1).Value = Translations.Get(values[i].key)?.Replace("\r\n", " ");
                sheet.Cell(i + 1, 2).Value = values[i].value;
            }

            // The header goes in row 8, after one empty row; measurements start in row 9.
            int headerRow = values.Length + 2;
            string[] columns = { "distanceColumn", "angleColumn", "timeColumn", "velocityColumn", "numColumn", "errorColumn" };
            for (int column = 0; column < columns.Length; column++)
                sheet.Cell(headerRow, column + 1).Value = Translations.Get(columns[column]);

            int row = headerRow;
            foreach (var measurement in ring.Measurements.Reverse()) // as the table shows them: newest first
            {
                MainForm.GetMeasurementStrings(this, ring, measurement,
                    out string distance, out string angle, out string time, out string velocity, out string count, out string error);
                // The percent sign is stripped so "4.2%" is stored as the number 4.2.
                var texts = new[] { distance, angle, time, velocity, count, error.TrimEnd('%') };
                row++;
                for (int column = 0; column < texts.Length; column++)
                {
                    // Parses with the culture MainForm formats in, falling back to the current
                    // culture; text that fails to parse is written as text.
                    if (double.TryParse(texts[column], NumberStyles.Float, MainForm.CurrentLanguage ?? CultureInfo.CurrentCulture, out double number))
                        sheet.Cell(row, column + 1).Value = number;
                    else
                        sheet.Cell(row, column + 1).Value = texts[column];
                }
            }

            sheet.Columns().AdjustToContents();
        }

        /// <summary>Runs <paramref name="action"/>; file-system errors are marked as I/O related.</summary>
        private static bool Try(Action action, out Exception exception, out bool isIoRelatedError)
        {
            // On success the exception is null and the flag false.
            try
            {
                action();
                exception = null;
                isIoRelatedError = false;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                // Only these three types count as I/O related; InvalidDataException from Parse
                // does not.
                isIoRelatedError = ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException;
                return false;
            }
        }

        private JObject ToJSON()
        {
            EmbeddedLogFile[] logFiles;
            // The list is copied under the lock so serialising does not hold it.
            lock (logLock)
                logFiles = embeddedLogFiles.ToArray();

            return new JObject(
                JsonHelper.JProperty("format_version", MainForm.ProjectFormatVersion),
                JsonHelper.JProperty("root_collar_diameter_m", RootCollarDiameter.Meters),
                JsonHelper.JProperty("v_min_mps", VMin.MetersPerSecond),
                JsonHelper.JProperty("v_max_mps", VMax.MetersPerSecond),
                new JProperty("rings", new JArray(Rings.Select(ring => ring.ToJSON()))),
                new JProperty("log_files", new JArray(logFiles.Select(log => new JObject(
                    JsonHelper.JProperty("name", log.Name),
                    JsonHelper.JProperty("csv", log.Text))))));
        }

        private static Project Parse(JObject obj)
        {
            int formatVersion = obj.ToInt32("format_version");
            // Only the exact current version loads; older and newer files throw.
            if (formatVersion != MainForm.ProjectFormatVersion)
                throw new InvalidDataException($"Unsupported project format version: {formatVersion}!");

            var project = new Project
            {
                RootCollarDiameter = Length.FromMeters(obj.ToDouble("root_collar_diameter_m")),
                VMin = Speed.FromMetersPerSecond(obj.ToDouble("v_min_mps")),
                VMax = Speed.FromMetersPerSecond(obj.ToDouble("v_max_mps")),
            };
            // A missing "rings" or "log_files" key reads as an empty array.
            foreach (var ring in (JArray)obj["rings"] ?? new JArray())
                project.Rings.Add(Ring.Parse((JObject)ring));
            // Loaded logs are closed, so the next appended entry starts a new session file.
            foreach (JObject log in (JArray)obj["log_files"] ?? new JArray())
                project.embeddedLogFiles.Add(new EmbeddedLogFile(log.ToString("name"), log.ToString("csv")));
            return project;
        }

        #endregion

        #region Embedded logs

        /// <summary>
        /// Appends a log entry to the log of the current session (started at its first entry).
        /// Called by FLog for every entry, inside its lock: it must not log.
        /// </summary>
        public void AppendToLatestEmbeddedLogFile(RawLogEntry logEntry)
        {
            lock (logLock)
            {
                var latest = embeddedLogFiles.LastOrDefault();
                // Appends go to the last file only while it is open; otherwise a new file named
                // from the entry's timestamp is started.
                if (latest == null || !latest.IsOpen)
                {
                    latest = EmbeddedLogFile.StartNew(logEntry.RawTimestamp);
                    embeddedLogFiles.Add(latest);
                }

                latest.Append(logEntry);
            }
        }

        public void ClearAndDisposeEmbeddedLogFiles()
        {
            lock (logLock)
            {
                foreach (var log in embeddedLogFiles)
                    log.Dispose();
                // After clearing, the next entry starts a fresh session.
                embeddedLogFiles.Clear();
            }
        }

        /// <summary>The log of one session: loaded with the project, or being written now.</summary>
        private sealed class EmbeddedLogFile : IDisposable
        {
            /// <summary>
            /// Loaded files have only loadedText; files started here have only writer and csv.
            /// </summary>
            private readonly string loadedText;
            private readonly RfcCsvStringWriter writer;
            private readonly CsvLogFile csv;

            internal EmbeddedLogFile(string name, string loadedText)
            {
                Name = name;
                this.loadedText = loadedText;
            }

            private EmbeddedLogFile(string name)
            {
                Name = name;
                writer = new RfcCsvStringWriter();
                csv = new CsvLogFile(writer, writeHeaders: true);
            }

            /// <summary>
            /// The name is the start time in UTC, with hyphens in place of colons in the time.
            /// </summary>
            internal static EmbeddedLogFile StartNew(DateTime start) =>
                new EmbeddedLogFile(start.ToUniversalTime().ToString("yyyy-MM-ddTHH-mm-ssZ", CultureInfo.InvariantCulture));

            internal string Name { get; }

            /// <summary>
            /// True only for files started in this session.
            /// </summary>
            internal bool IsOpen => csv != null;

            internal string Text => writer?.ToString() ?? loadedText;

            /// <summary>
            /// AppendToLatestEmbeddedLogFile checks IsOpen first, so csv is set here.
            /// </summary>
            internal void Append(RawLogEntry logEntry) => csv.WriteRecord(logEntry);

            /// <summary>
            /// Loaded files have no csv, so disposing them does nothing.
            /// </summary>
            public void Dispose() => csv?.Dispose();
        }

        #endregion
    }
}
