/*
 * Checks the project model through round trips: a project is saved and loaded back, saved with and
 * without its embedded log, loaded from a non-project file and from a missing path, and exported
 * to an Excel workbook that is reopened with ClosedXML. Two tests work on values alone,
 * recomputing velocity, error and ring angles from small numbers. TwoRingProject builds the shared
 * data that the save and export tests compare against.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using rootdetector2.Model;
using UnitsNet;
using Xunit;

namespace rootdetector2.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Two rings holding three measurements in all: the inner ring has steps 0 and 1, step 1
        /// with an angle override, and the outer ring has step 3, so flattening them keeps the
        /// steps in ring order 0, 1, 3.
        /// </summary>
        private static Project TwoRingProject()
        {
            var project = Project.CreateNew();
            project.RootCollarDiameter = Length.FromMeters(0.4);
            project.VMin = Speed.FromMetersPerSecond(900);
            project.VMax = Speed.FromMetersPerSecond(2100);
            var inner = new Ring(Length.FromMeters(1.2), Angle.FromDegrees(30), Length.FromCentimeters(10));
            inner.Measurements.Add(new Measurement(num: 0, rawTimesUs: new[] { 400, 410, 420 }));
            inner.Measurements.Add(new Measurement(num: 1, rawTimesUs: new[] { 600 }) { AngleOverride = Angle.FromDegrees(47.5) });
            var outer = new Ring(Length.FromMeters(2), Angle.Zero, Length.FromCentimeters(5));
            outer.Measurements.Add(new Measurement(num: 3, rawTimesUs: new[] { 1000, 1020 }));
            project.Rings.Add(inner);
            project.Rings.Add(outer);
            return project;
        }

        [Fact]
        public void A_saved_project_loads_back_with_the_same_rings_measurements_and_values()
        {
            string path = Path.Combine(TestDirs.NewTempDir(), "tree.rdm");
            var project = TwoRingProject();

            // The exception text is passed as the assertion message, so a failed save or load
            // shows its cause.
            Assert.True(project.TrySaveTo(path, out var saveException, out _), saveException?.ToString());
            Assert.True(Project.TryLoadFrom(path, out var loaded, out var loadException, out _), loadException?.ToString());

            Assert.Equal(0.4, loaded.RootCollarDiameter.Meters, 9);
            Assert.Equal(900, loaded.VMin.MetersPerSecond, 9);
            Assert.Equal(2100, loaded.VMax.MetersPerSecond, 9);
            Assert.Equal(2, loaded.Rings.Count);
            // Radii are rounded to 9 places first, since a sequence comparison takes no precision
            // argument.
            Assert.Equal(new[] { 1.2, 2.0 }, loaded.Rings.Select(r => Math.Round(r.Radius.Meters, 9)));
            Assert.Equal(30, loaded.Rings[0].BaseAngle.Degrees, 9);
            Assert.Equal(10, loaded.Rings[0].Step.Centimeters, 9);
            var measurements = loaded.Rings.SelectMany(r => r.Measurements).ToArray();
            Assert.Equal(new[] { 0, 1, 3 }, measurements.Select(m => m.NumSteps));
            Assert.Equal(new[] { 400, 410, 420 }, measurements[0].RawTimesUs);
            Assert.Null(measurements[0].AngleOverride);
            Assert.Equal(47.5, measurements[1].AngleOverride.Value.Degrees, 9);
        }

        [Fact]
        public void The_log_of_the_work_is_saved_in_the_project_file()
        {
            string path = Path.Combine(TestDirs.NewTempDir(), "tree.rdm");
            var project = Project.CreateNew();
            // Appends a Debug entry with the message "ring added"; the test finds that text by
            // reading the saved file as plain text.
            project.AppendToLatestEmbeddedLogFile(Zennorio.Log.RawLogEntry.From("Debug", "ring added", null, "MainForm.cs", "Add", 1));

            Assert.True(project.TrySaveTo(path, out _, out _));
            Assert.Contains("ring added", File.ReadAllText(path));

            // After clearing, the same path is overwritten and the entry must be gone, so a save
            // writes only the logs still held.
            project.ClearAndDisposeEmbeddedLogFiles();
            Assert.True(project.TrySaveTo(path, out _, out _));
            Assert.DoesNotContain("ring added", File.ReadAllText(path));
        }

        [Fact]
        public void Loading_tells_a_file_that_is_not_a_project_from_a_missing_file()
        {
            string dir = TestDirs.NewTempDir();
            string notAProject = Path.Combine(dir, "notes.rdm");
            File.WriteAllText(notAProject, "these are not the rings you are looking for");

            // Plain text is no project: loading fails with an exception, but the IO flag stays
            // false.
            Assert.False(Project.TryLoadFrom(notAProject, out _, out var parseException, out bool parseIsIo));
            Assert.NotNull(parseException);
            Assert.False(parseIsIo);

            // A missing file instead yields an IOException with the IO flag set, which lets
            // callers tell the two cases apart.
            Assert.False(Project.TryLoadFrom(Path.Combine(dir, "missing.rdm"), out _, out var missingException, out bool missingIsIo));
            Assert.IsAssignableFrom<IOException>(missingException);
            Assert.True(missingIsIo);
        }

        [Fact]
        public void Velocity_is_distance_over_the_mean_time_and_error_the_relative_spread()
        {
            var project = Project.CreateNew(); // root collar diameter 0.5 m
            var radius = Length.FromMeters(1.25);
            var times = new[] { 400, 500, 600 };

            // With the 0.5 m collar, a 1.25 m radius gives 1.0 m, which matches the radius less
            // half the collar diameter.
            Assert.Equal(1.0, project.GetDistance(radius).Meters, 9);
            Assert.Equal(500, project.GetTime(radius, times).Microseconds, 9);
            // 1.0 m over the 500 µs mean gives 2000 m/s.
            Assert.Equal(2000, project.GetVelocity(radius, times).MetersPerSecond, 6);
            // The deviations from 500 are -100, 0 and 100; their squares sum to 20000, and
            // dividing by the count 3 and taking the root gives about 81.65 µs, which over the
            // mean is about 0.163.
            Assert.Equal(Math.Sqrt(20000.0 / 3) / 500, project.GetError(radius, times), 9);
            // Identical times have no spread, so the error is zero.
            Assert.Equal(0, project.GetError(radius, new[] { 700, 700 }), 9);
        }

        [Fact]
        public void Angles_stop_one_full_turn_after_the_base_angle()
        {
            // 2π m around: a 10 cm step is 1/(20π) of a turn, so the turn ends after 62.8 steps.
            var ring = new Ring(Length.FromMeters(1), Angle.FromDegrees(350), Length.FromCentimeters(10));

            // 62 × 5.729578° ≈ 355.23°, so the raw angle is about 705.23°, still within one turn
            // of the 350° base.
            Assert.Equal(350 + 62 * 5.729578, ring.GetAngle(62, normalize: false).Degrees, 3);
            Assert.False(ring.IsRawAngleTooLarge(ring.GetAngle(62, normalize: false)));
            // 63 steps are about 360.96° past the base, beyond one full turn.
            Assert.True(ring.IsRawAngleTooLarge(ring.GetAngle(63, normalize: false)));
            // Normalizing brings the raw 705.23° into range, about 345.23°.
            Assert.Equal(Ring.NormalizeAngleDeg(350 + 62 * 5.729578), ring.GetAngle(62).Degrees, 3);
            Assert.True(ring.IsRawAngleTooLarge(ring.RawStopAngle));
            // Negative angles wrap upward: -4.8° + 360° = 355.2°.
            Assert.Equal(355.2, Ring.NormalizeAngleDeg(-4.8), 9);

            // With no measurements, the next step is 0.
            Assert.Equal(0, ring.NextNumSteps);
            ring.Measurements.Add(new Measurement(num: 61, rawTimesUs: new[] { 500 }));
            ring.Measurements.Add(new Measurement(num: 5, rawTimesUs: new[] { 500 }));
            // The next step follows the highest step number, 61, not the count of two measurements
            // nor the last one added, 5.
            Assert.Equal(62, ring.NextNumSteps);
        }

        [Fact]
        public void The_Excel_export_has_a_sheet_a_ring_with_the_table_rows()
        {
            string path = Path.Combine(TestDirs.NewTempDir(), "tree.xlsx");
            var project = TwoRingProject();

            Assert.True(project.TryExportExcelTo(path, out var exception, out _), exception?.ToString());

            using (var workbook = new XLWorkbook(path))
            {
                Assert.Equal(2, workbook.Worksheets.Count);
                var sheet = workbook.Worksheet(1);
                // Cell B1 holds the radius of the first, inner ring.
                Assert.Equal(1.2, sheet.Cell(1, 2).GetDouble(), 9);
                // Row 8 is the header row, and its first column carries the translated distance
                // label.
                Assert.Equal(Translations.Get("distanceColumn"), sheet.Cell(8, 1).GetString());
                // newest first, as in the table: steps 1 (angle override 47.5°) then 0
                Assert.Equal(new object[] { 1.0, 48.0, 600.0, 1667.0, 1.0, 0.0 }, Enumerable.Range(1, 6).Select(c => (object)sheet.Cell(9, c).GetDouble()));
                // Step 0 has no override, so it takes the 30° base angle.
                Assert.Equal(30.0, sheet.Cell(10, 2).GetDouble());
                // Step 0 has three readings.
                Assert.Equal(3.0, sheet.Cell(10, 5).GetDouble());
                // The inner ring has only two measurements, so row 11 is empty.
                Assert.True(sheet.Cell(11, 1).IsEmpty());
            }
        }
    }
}
