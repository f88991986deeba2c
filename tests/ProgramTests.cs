/*
 * These facts start the main window as a new program start would and drive it through its
 * controls, menus and modal windows. They check language switching, saved settings, the recent
 * project list, the unsaved-changes prompt and the channel between program instances. Each
 * instance gets a fresh app directory for the ini file and the recent list. Dispose clears the
 * static state MainForm leaves behind: the searches, the FLog handlers and the cached language.
 * Modal windows are answered by a WinForms timer, whose ticks still run inside a modal loop.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Config.Net;
using Xunit;
using Zennorio.Log;
using Zennorio.Utils;

namespace rootdetector2.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string appDir = TestDirs.NewAppDirectory();

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable(ZennorioUtils.ServerUrlVariable, "http://127.0.0.1:1"); // no update server
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ZennorioUtils.ServerUrlVariable, null);
            SerialCommunication.BleDeviceSearch.Stop(); // started by MainForm
            SerialCommunication.BluetoothRadioCheck.Stop();
            // The MainForm's handlers stay on the static FLog events after the window is gone: they would log into the next test's files.
            typeof(FLog).GetField(nameof(FLog.LogFileOpened), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            FLog.Logging = null;
            // The cached language is static, and clearing it makes the next MainForm read the
            // language again.
            typeof(MainForm).GetField("_currentLanguage", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>A new MainForm as a new start of the program makes it (the language is not known yet).</summary>
        private static MainForm StartMainForm()
        {
            // This is the same reset as in Dispose, so a second start within one fact reads the
            // saved language from the ini file.
            typeof(MainForm).GetField("_currentLanguage", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var form = new MainForm();
            form.Show();
            // DoEvents lets pending window messages run before the caller inspects the form.
            Application.DoEvents();
            return form;
        }

        private static string ColumnHeader(Form form, string column) =>
            ((DataGridView)form.Controls.Find("dataGridViewMeasurements", true).Single()).Columns[column].HeaderText;

        [Fact]
        public void The_main_window_switches_language_and_starts_again_in_it_at_the_same_place()
        {
            using (var form = StartMainForm())
            {
                Assert.Equal("File", form.MainMenuStrip.Items["fileToolStripMenuItem"].Text);
                Assert.Equal("dist [m]", ColumnHeader(form, "distanceColumn"));
                Assert.StartsWith("Contoso Root Detector v2.0.0", form.Text);

                var languages = (ComboBox)form.Controls.Find("languagesComboBox", true).Single();
                Assert.Equal(new[] { "English", "Magyar" }, languages.Items.Cast<string>());
                // Changing the selection switches the menu texts and grid headers at once, without
                // a restart.
                languages.SelectedIndex = 1;

                Assert.Equal("Fájl", form.MainMenuStrip.Items["fileToolStripMenuItem"].Text);
                Assert.Equal("táv [m]", ColumnHeader(form, "distanceColumn"));
                // The bounds are set before Close, and closing saves them to rootdetector2.ini
                // along with the language.
                form.Bounds = new Rectangle(40, 30, 1000, 700);
                form.Close();
            }

            Assert.Contains("Language=hu-HU", File.ReadAllLines(Path.Combine(appDir, "rootdetector2.ini")));

            using (var form = StartMainForm())
            {
                Assert.Equal("Fájl", form.MainMenuStrip.Items["fileToolStripMenuItem"].Text);
                Assert.Equal("Magyar", ((ComboBox)form.Controls.Find("languagesComboBox", true).Single()).SelectedItem);
                // The second start uses the saved language and window position.
                Assert.Equal(new Rectangle(40, 30, 1000, 700), form.Bounds);
                form.Close();
            }
        }

        [Fact]
        public void Settings_and_recent_projects_are_kept_across_starts()
        {
            string iniPath = Path.Combine(appDir, "rootdetector2.ini");
            // Each property set on the Config.Net object is stored in the ini file, so a second
            // object built on the same file reads it back; Language was never set and reads as
            // null.
            var first = new ConfigurationBuilder<IRootDetectorSettings>().UseIniFile(iniPath).Build();
            first.LastSerialPortName = "/dev/ttyUSB3";
            first.IsLastDeviceBle = true;
            var second = new ConfigurationBuilder<IRootDetectorSettings>().UseIniFile(iniPath).Build();
            Assert.Equal("/dev/ttyUSB3", second.LastSerialPortName);
            Assert.True(second.IsLastDeviceBle);
            Assert.Null(second.Language);

            string dir = TestDirs.NewTempDir();
            string a = Path.Combine(dir, "a.rdm"), b = Path.Combine(dir, "b.rdm"), gone = Path.Combine(dir, "gone.rdm");
            foreach (var path in new[] { a, b, gone })
                File.WriteAllText(path, "{}");
            var recent = new string[0];
            RecentProjects.Update(ref recent, a);
            RecentProjects.Update(ref recent, gone);
            RecentProjects.Update(ref recent, b);
            // a is added twice but the loaded list holds it once. gone is deleted after saving, so
            // TryLoad leaves it out, and a and b remain in that order.
            RecentProjects.Update(ref recent, a);
            RecentProjects.Save(recent);
            File.Delete(gone);

            Assert.Equal(new[] { a, b }, RecentProjects.TryLoad());
        }

        /// <summary>A saved project, listed as the recent project 1 of the File menu.</summary>
        private static void SaveRecentProject(Model.Project project)
        {
            string path = Path.Combine(TestDirs.NewTempDir(), "tree.rdm");
            // The project is saved into its own temp directory as tree.rdm, the name the title
            // checks look for.
            Assert.True(project.TrySaveTo(path, out _, out _));
            var recent = new string[0];
            // The recent list is replaced with this one path, so it becomes item 1 of the File
            // menu.
            RecentProjects.Update(ref recent, path);
            RecentProjects.Save(recent);
        }

        private static ToolStripItem RecentProjectMenuItem(Form form)
        {
            var file = (ToolStripMenuItem)form.MainMenuStrip.Items["fileToolStripMenuItem"];
            // Showing and hiding the drop-down raises its opening, so items built at that moment
            // exist before the lookup.
            file.ShowDropDown();
            file.HideDropDown();
            return file.DropDownItems["recentProjectMenuItem1"];
        }

        /// <summary>Answers each modal window of the given type that opens.</summary>
        private static Timer Answer(string windowType, Func<DialogResult> answer, Action onAnswered)
        {
            // Ticks run on the UI thread even while a modal window's own loop runs, so the window
            // can be found and closed from here.
            var answerer = new Timer { Interval = 100 };
            answerer.Tick += (sender, e) =>
            {
                // ToList takes a copy because setting DialogResult closes the window and changes
                // OpenForms. onAnswered runs before the result is set, so a counter already shows
                // the answer when the modal call returns.
                foreach (var window in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == windowType).ToList())
                {
                    onAnswered();
                    window.DialogResult = answer();
                }
            };
            answerer.Start();
            // The caller disposes the timer, which stops it.
            return answerer;
        }

        [Fact]
        public void A_recent_project_opens_from_the_File_menu_after_the_offer_to_save_the_changes()
        {
            SaveRecentProject(Model.Project.CreateNew());
            using (var form = StartMainForm())
            {
                ((ZennorioNumericUpDown)form.Controls.Find("numericUpDownVmax", true).Single()).Value = 2100;
                // Any edit marks the project as changed, shown by the * after the file name.
                Assert.EndsWith("unnamed.rdm*", form.Text);
                var recentItem = RecentProjectMenuItem(form);
                var answer = DialogResult.Cancel;
                int questions = 0;
                using (Answer("MessageBoxForm", () => answer, () => questions++))
                {
                    // The project has changes, so the click first asks whether to save them, and
                    // Cancel stops the opening.
                    recentItem.PerformClick();
                    Assert.Equal(1, questions);
                    Assert.EndsWith("unnamed.rdm*", form.Text); // cancelled: the changes stay

                    // No discards the changes and opens the recent project, so the title loses its
                    // *.
                    answer = DialogResult.No;
                    recentItem.PerformClick();
                }
                Assert.Equal(2, questions);
                Assert.EndsWith("tree.rdm", form.Text);
                form.Close();
            }
        }

        [Fact]
        public void An_edited_measurement_marks_the_project_as_modified()
        {
            var project = Model.Project.CreateNew();
            var ring = new Model.Ring(UnitsNet.Length.FromMeters(1), UnitsNet.Angle.Zero, UnitsNet.Length.FromCentimeters(10));
            ring.Measurements.Add(new Model.Measurement(num: 0, rawTimesUs: new[] { 500 }));
            project.Rings.Add(ring);
            SaveRecentProject(project);
            // The message box answerer replies No to any save prompt, and the edit dialog is
            // confirmed with OK.
            using (var form = StartMainForm())
            using (Answer("MessageBoxForm", () => DialogResult.No, () => { }))
            using (Answer("EditMeasurementForm", () => DialogResult.OK, () => { }))
            {
                RecentProjectMenuItem(form).PerformClick();
                Assert.EndsWith("tree.rdm", form.Text);
                var grid = (DataGridView)form.Controls.Find("dataGridViewMeasurements", true).Single();
                grid.Rows[0].Selected = true;
                // OnDoubleClick is protected, so reflection raises the grid's double click, which
                // opens the edit dialog for the selected row.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { EventArgs.Empty });
                // The title is read before the new project replaces it.
                string titleAfterEdit = form.Text;
                ((ToolStripMenuItem)form.MainMenuStrip.Items["fileToolStripMenuItem"]).DropDownItems["newProjectToolStripMenuItem"].PerformClick();
                form.Close(); // (without rings: mono's closing grids change the ring selection)
                Assert.EndsWith("tree.rdm*", titleAfterEdit);
            }
        }

        [Fact]
        public void A_message_sent_to_the_channel_reaches_its_receiver()
        {
            // A unique channel name keeps other runs from delivering into this receiver.
            string channel = "rd2test_" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<string>();
            var receiver = new InterProcessComm.Receiver(channel);
            receiver.MessageReceived += received.Add;
            new InterProcessComm.Sender(channel).Send("/tmp/tree.rdm");
            // A message sent on another channel name must not arrive here.
            new InterProcessComm.Sender("other_" + channel).Send("/tmp/other.rdm");

            Assert.True(received.TryTake(out string message, 5000));
            Assert.Equal("/tmp/tree.rdm", message);
            // Half a second without a second message shows that the other sender did not reach
            // this receiver.
            Assert.False(received.TryTake(out _, 500));
        }
    }
}
