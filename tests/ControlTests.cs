/*
 * These facts drive the program's input controls and dialogs through their public members. They
 * cover a ZennorioNumericUpDown fed by typing into its inner TextBox, the ring dialog's radius
 * check, creating rings and updating them in place, and the root map's image export. Each fact
 * builds its controls inside a using block, so window handles are released before the next fact,
 * and reads results back through the properties the program itself uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using rootdetector2.Model;
using UnitsNet;
using Xunit;

namespace rootdetector2.Tests
{
    public class ControlTests
    {
        [Fact]
        public void A_number_input_has_a_value_only_while_its_text_is_valid()
        {
            using (var input = new ZennorioNumericUpDown { Minimum = 1, Maximum = 10000, MaxDecimalPlaces = 1 })
            {
                // The control wraps exactly one TextBox, and setting its Text runs the same parse
                // and validation path as typing.
                var textBox = input.Controls.OfType<TextBox>().Single();
                input.ValueValidator = value => value != 666;
                var changes = new List<(decimal? oldValue, decimal? newValue)>();
                // The handler is subscribed before any text is set, so the first recorded change
                // is the one into 1500.5.
                input.ValueChanged += (sender, oldValue, newValue) => changes.Add((oldValue.Value, newValue.Value));

                textBox.Text = "1500.5";
                Assert.Equal(1500.5m, input.Value);
                Assert.True(input.GetSnapshot(shouldValidateCurrTextIfFailing: false).ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.Ok));

                // Each text fails a different rule: empty, not a number, above Maximum 10000,
                // below Minimum 1, two decimals where MaxDecimalPlaces is 1, and the value the
                // ValueValidator refuses.
                foreach (var invalid in new[] { "", "abc", "20000", "0", "1500.55", "666" })
                {
                    textBox.Text = invalid;
                    Assert.Null(input.Value);
                }

                // The text is still "666" from the end of the loop. Parsing, range and decimal
                // places pass, so the Ok flag is set and ParsedNumber holds 666, while Value stays
                // null because the validator refused it.
                var rejected = input.GetSnapshot(shouldValidateCurrTextIfFailing: false);
                Assert.True(rejected.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.Ok)); // only the validator failed
                Assert.Equal(666, rejected.ParsedNumber);
                // 20000 parses but breaks Maximum, so ParseOk is set and Ok is not.
                textBox.Text = "20000";
                var outOfRange = input.GetSnapshot(shouldValidateCurrTextIfFailing: false);
                Assert.True(outOfRange.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.ParseOk));
                Assert.False(outOfRange.ValidationSuccess.HasFlag(ZennorioNumericUpDown.ValidationSuccess.Ok));

                // A comma is accepted as the decimal separator, giving 2000.5.
                textBox.Text = "2000,5";
                Assert.Equal(2000.5m, input.Value);
                // ValueChanged fires only when the value changes. It fires for 1500.5 to null on
                // the empty text, then not at all while the next five texts keep it null, then for
                // null to 2000.5.
                Assert.Equal((1500.5m, (decimal?)null), changes.Skip(1).First());
                Assert.Equal(((decimal?)null, 2000.5m), changes.Last());
            }
        }

        [Fact]
        public void Revalidating_follows_what_the_validator_depends_on()
        {
            // The lambda captures this local, so changing limit later changes what the validator
            // accepts without the control noticing.
            decimal limit = 100;
            using (var input = new ZennorioNumericUpDown { Maximum = 1000, ValueValidator = value => value < limit })
            {
                input.Value = 50;
                var changes = new List<decimal?>();
                // The handler is attached after Value is set to 50, so only the two revalidations
                // are recorded.
                input.ValueChanged += (sender, oldValue, newValue) => changes.Add(newValue.Value);

                limit = 10;
                // With limit 10 the unchanged value 50 no longer passes; ValidateCurrentText
                // reruns the validator on the current text and clears Value.
                input.ValidateCurrentText();
                Assert.Null(input.Value);
                limit = 100;
                input.ValidateCurrentText();
                Assert.Equal(50, input.Value);
                Assert.Equal(new decimal?[] { null, 50 }, changes);
            }
        }

        [Fact]
        public void A_ring_must_lie_outside_the_root_collar()
        {
            // For a 0.5 m collar diameter the radius must be strictly greater than half of it: 0.3
            // passes, 0.25 (exactly half) fails, and 0.2 fails.
            Assert.True(AddOrModifyRingForm.IsValidRadiusForRootCollarDiameter(0.3, 0.5));
            Assert.False(AddOrModifyRingForm.IsValidRadiusForRootCollarDiameter(0.25, 0.5));
            Assert.False(AddOrModifyRingForm.IsValidRadiusForRootCollarDiameter(0.2, 0.5));
        }

        [Fact]
        public void The_ring_dialog_creates_and_updates_rings_with_the_typed_values()
        {
            using (var form = new AddOrModifyRingForm { RootCollarDiameterM = 0.5m })
            {
                var inputs = form.Controls.OfType<ZennorioNumericUpDown>().ToArray(); // radius, base angle, step
                var ok = form.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK);
                // The OK button's Enabled state follows the validity of the inputs, including the
                // radius check against RootCollarDiameterM.
                inputs[0].Value = 0.2m; // inside the root collar
                Assert.False(ok.Enabled);
                inputs[0].Value = 1.5m;
                inputs[1].Value = 45;
                inputs[2].Value = 12.5m;
                Assert.True(ok.Enabled);

                // The radius input is in meters, the base angle in degrees and the step in
                // centimeters, as the asserts below show.
                var ring = form.CreateRing();
                Assert.Equal(1.5, ring.Radius.Meters, 9);
                Assert.Equal(45, ring.BaseAngle.Degrees, 9);
                Assert.Equal(12.5, ring.Step.Centimeters, 9);
            }

            var existing = new Ring(Length.FromMeters(1), Angle.FromDegrees(10), Length.FromCentimeters(5));
            // With RingToModify set, the dialog starts with that ring's values, so the radius
            // input shows 1 meter.
            using (var form = new AddOrModifyRingForm { RootCollarDiameterM = 0.5m, RingToModify = existing })
            {
                var inputs = form.Controls.OfType<ZennorioNumericUpDown>().ToArray();
                Assert.Equal(1, inputs[0].Value);
                inputs[2].Value = 7;
                // UpdateRing writes into the given Ring object itself; the base angle, left
                // untouched, keeps its 10 degrees.
                form.UpdateRing();
            }

            Assert.Equal(7, existing.Step.Centimeters, 9);
            Assert.Equal(10, existing.BaseAngle.Degrees, 9);
        }

        [Fact]
        public void The_root_map_exports_a_PNG_of_the_asked_size()
        {
            var project = Project.CreateNew();
            var ring = new Ring(Length.FromMeters(1), Angle.Zero, Length.FromCentimeters(10));
            ring.Measurements.Add(new Measurement(num: 0, rawTimesUs: new[] { 500 }));
            project.Rings.Add(ring);
            string path = Path.Combine(TestDirs.NewTempDir(), "map.png");
            // The control is 100x100, but the export is asked for at 320x240; the image takes the
            // asked size, not the control's.
            using (var map = new RenderControl { CurrentProject = project, RootCollarDiameterM = 0.5, VMin = 1000, VMax = 2000, Size = new Size(100, 100) })
                map.ExportImage(path, new Size(320, 240), 150);

            using (var image = Image.FromFile(path))
            {
                Assert.Equal(new Size(320, 240), image.Size);
                var bitmap = (Bitmap)image;
                // A corner pixel and the center pixel must differ, so the export cannot be a
                // single flat fill.
                Assert.NotEqual(bitmap.GetPixel(1, 1), bitmap.GetPixel(160, 120)); // the root collar is drawn in the middle
            }
        }
    }
}
