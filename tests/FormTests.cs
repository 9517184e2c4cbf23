/*
 * xUnit tests that drive TrackLogExampleForm through its buttons and check the status label,
 * control visibility, the exported CSV and the device file contents. Each test gets a new form and
 * its own copy of sample-device.txt, whose path reaches the form through the TRACKLOG_DEVICE
 * environment variable. Reads that run in the background are awaited by pumping the message loop
 * with PumpUntil, so the form's UI-thread updates can still run. Sample lines count as settings
 * when they contain '=' and as track points otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TrackLogExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackLogExample.Tests
{
    // Drives the real form against the stand-in library (stubs/), with a copy of the sample device.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// One fixed path used by every test, like the process-wide environment variable, which is
        /// why parallel test runs are disabled.
        /// </summary>
        const string CsvPath = "/tmp/TrackLog.csv";
        /// <summary>
        /// The GUID gives each test its own copy, so edits made by ClearLog or SetDeviceStatus
        /// never reach another test; Dispose deletes it.
        /// </summary>
        readonly string device = Path.Combine(Path.GetTempPath(), "tracklog-test-" + Guid.NewGuid() + ".txt");
        /// <summary>
        /// The unmodified lines serve as the expected baseline, because tests change the device
        /// copy.
        /// </summary>
        readonly string[] sample;
        readonly TrackLogExampleForm form = new TrackLogExampleForm();

        public FormTests()
        {
            string samplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-device.txt");
            sample = File.ReadAllLines(samplePath);
            File.Copy(samplePath, device);
            // The copy must exist before its path is published to the form.
            Environment.SetEnvironmentVariable("TRACKLOG_DEVICE", device);
            File.Delete(CsvPath);
            // Showing the form and pumping once lets its Load handling run before any test
            // inspects controls.
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            File.Delete(device);
        }

        /// <summary>
        /// Looks up only direct child controls by Name.
        /// </summary>
        Control Find(string name) => form.Controls[name];
        string Status => Find("labelStatus").Text;
        void Click(string button) => ((Button)Find(button)).PerformClick();

        /// <summary>
        /// Returns quietly on timeout, so the caller's next assertions report the failure; by
        /// default that is about 15000 / 20 = 750 checks at most.
        /// </summary>
        static void PumpUntil(Func<bool> done, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static string[] Settings(string[] lines) => lines.Where(line => line.Contains("=")).ToArray();
        static string[] Points(string[] lines) => lines.Where(line => !line.Contains("=")).ToArray();

        [Fact]
        public void LoadHidesProgressAndCancelAndLeavesTheButtonsUsable()
        {
            Assert.Equal("TrackLog Example", form.Text);
            Assert.False(Find("readProgress").Visible);
            Assert.False(Find("btnCancel").Visible);
            foreach (var name in new[] { "btnReadLog", "btnClearLog", "btnSetDeviceStatus", "btnReadDeviceStatus" })
                Assert.True(Find(name).Visible && Find(name).Enabled, name);
        }

        [Fact]
        public void ReadLogShowsProgressThenExportsShiftedPoints()
        {
            var seen = new System.Collections.Generic.List<string>();
            Click("btnReadLog");
            PumpUntil(() =>
            {
                // Records each distinct status as it appears, so a brief progress value is kept
                // even after later updates overwrite it.
                if (seen.LastOrDefault() != Status)
                    seen.Add(Status);
                return Status == "ReadLog Finished.";
            });

            Assert.Equal("ReadLog Finished.", Status);
            // At least one value strictly between 0% and 100% proves progress was reported during
            // the read.
            Assert.Contains(seen, s => s.StartsWith("ReadLog Progress: ") && s != "ReadLog Progress: 100%" && s != "ReadLog Progress: 0%");
            Assert.False(Find("readProgress").Visible);
            Assert.True(Find("btnReadLog").Enabled);

            string[] csv = File.ReadAllLines(CsvPath);
            // One extra line for the CSV header.
            Assert.Equal(Points(sample).Length + 1, csv.Length);
            // The sample's first point is 06:00:00 UTC and its last 16:00:35 UTC; the form shifts by 480 minutes.
            Assert.Equal("2026-12-01 14:00:00,31.230416,121.473701,12.5,0.0", csv[1]);
            Assert.Equal("2026-12-02 00:00:35,31.231455,121.475097,13.4,14.6", csv.Last());

            // A CSV that cannot be written is reported, not shown as finished.
            File.Delete(CsvPath);
            // A directory at the CSV path makes writing the file fail.
            Directory.CreateDirectory(CsvPath);
            try
            {
                Click("btnReadLog");
                // Waits on the button rather than the status text, because the failure text holds
                // an unknown error number.
                PumpUntil(() => Find("btnReadLog").Enabled);
                Assert.Matches(@"^ExportCSV Failed! Error No: [1-9]\d*$", Status);
            }
            finally
            {
                Directory.Delete(CsvPath);
            }
        }

        [Fact]
        public void CancelStopsARunningReadWithoutExport()
        {
            Click("btnReadLog");
            PumpUntil(() => Status.StartsWith("ReadLog Progress: "));
            Assert.True(Find("btnCancel").Visible);

            Click("btnCancel");
            // Checked with no pumping, so cancelling must update the form at once.
            Assert.Equal("ReadLog Stopped!", Status);
            Assert.False(Find("btnCancel").Visible);
            Assert.False(Find("readProgress").Visible);
            Assert.True(Find("btnReadLog").Enabled);

            // Pumps for six seconds so leftover background work would show up as a changed status
            // or a CSV file.
            PumpUntil(() => false, 6000);
            Assert.Equal("ReadLog Stopped!", Status);
            Assert.False(File.Exists(CsvPath));
        }

        [Fact]
        public void ClearLogErasesThePointsAndKeepsTheSettings()
        {
            Click("btnClearLog");

            Assert.Equal("ClearLog Finished.", Status);
            // Only the '=' lines remain, in their original order.
            Assert.Equal(Settings(sample), File.ReadAllLines(device));
        }

        [Fact]
        public void SetDeviceStatusWritesTheFormsSettingsAndKeepsTheRest()
        {
            Click("btnSetDeviceStatus");

            Assert.Equal("SetDeviceStatus Finished.", Status);
            string[] settings = Settings(File.ReadAllLines(device));
            foreach (var expected in new[] { "log_min_time=0", "log_min_distance=0", "log_min_speed=3", "full_mode=1",
                                             "name=test", "hdop=1", "nsat=1", "buzzer=0", "utc=1", "vibration=1", "capacity=200" })
                Assert.Contains(expected, settings);
            // An equal count shows settings were replaced in place, not appended.
            Assert.Equal(Settings(sample).Length, settings.Length);
            Assert.Equal(Points(sample), Points(File.ReadAllLines(device)));
        }

        [Fact]
        public void ReadDeviceStatusShowsTheDevicesValues()
        {
            // Switching full_mode to 1 is what makes the expected message read "Full Mode:
            // Overwrite".
            File.WriteAllLines(device, sample.Select(line => line == "full_mode=0" ? "full_mode=1" : line));
            string message = null;
            // The message box is modal and blocks Click; this timer ticks inside that modal loop,
            // reads the box's private text by reflection and closes it so Click can return.
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return;
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                closer.Stop();
                box.Close();
            };
            closer.Start();

            Click("btnReadDeviceStatus");

            Assert.Equal("Device Name: Logger-01\nMemory Usage: 4%\nFull Mode: Overwrite\nLog Min Time: 5 sec"
                + "\nLog Min Distance: 10 meter\nLog Min Speed: 0 km/h\nBuzzer: True\nUTC: True", message);
            Assert.Equal("ReadDeviceStatus Finished.", Status);
        }

        [Fact]
        public void WithoutADeviceEveryButtonReportsTheFailure()
        {
            // A null value removes the variable for this process.
            Environment.SetEnvironmentVariable("TRACKLOG_DEVICE", null);
            Click("btnReadLog");
            PumpUntil(() => Find("btnReadLog").Enabled);
            Assert.Contains("TRACKLOG_DEVICE", Status);
            Assert.False(Find("readProgress").Visible);

            Click("btnClearLog");
            Assert.Matches(@"^ClearLog Failed! Error No: [1-9]\d*$", Status);

            Environment.SetEnvironmentVariable("TRACKLOG_DEVICE", device + ".missing");
            Click("btnSetDeviceStatus");
            Assert.Matches(@"^Connect To Device Failed! Error No: [1-9]\d*$", Status);
            Click("btnReadDeviceStatus");
            Assert.Matches(@"^ReadDeviceStatus Failed! Error No: [1-9]\d*$", Status);
            // The form must not create the device file it failed to open.
            Assert.False(File.Exists(device + ".missing"));
        }
    }
}
