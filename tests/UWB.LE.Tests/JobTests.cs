/*
 * Drives the Droid app end to end through Phone, which runs it as a child process fed a script of
 * commands (tap, row, type, wait, shot, pick, switch, back, show, quit) and returns the printed
 * screens. Each test then reads views out of that transcript with Phone.View and Phone.Number, and
 * checks files under Phone.Storage. Storage is shared by all runs, so a test lists a folder before
 * running and takes the difference afterwards to find the files that run wrote. Home differs for
 * each Phone, so saved settings carry over only between Run calls on the same Phone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SkiaSharp;
using UWB.LE.Util;
using UWB.Util;
using Xamarin.Forms;
using Xunit;

namespace UWB.LE.Tests
{
    /// <summary>The jobs, driven through the phone as a person would; one phone at a time.</summary>
    public class JobTests
    {
        [Fact]
        public void StartOpensMainPageWithTheSavedPatientAndReconnectsTheLastSensor()
        {
            // After Forms.Init with the Droid activity, DependencyService must hand out the
            // Android IUtil.
            Forms.Init(new Droid.MainActivity(), null);
            Assert.IsType<Droid.Util.UtilAndroid>(DependencyService.Get<IUtil>());

            var phone = new Phone();
            // Row 0 is UWB-01 from Phone's default Devices; the run connects, sets a patient,
            // starts measuring and quits, leaving a settings file in this Phone's Home.
            var first = phone.Run("tap btnBluetooth", "row 0", "type entPatientID P-17", "tap btnMeasure", "quit");
            Assert.StartsWith("== MainPage", first);
            // Passing "tap btnBluetooth" reads the screen printed before the first tap, so all
            // these views exist as soon as the app starts.
            foreach (var view in new[] { "btnMeasure", "btnLoad", "btnSetting", "btnCloudStorage", "entPatientID", "lblHeartRate", "lblBreathRate", "lblSN", "skcvHeartBeatWave" })
                Assert.NotNull(Phone.View(first, view, "tap btnBluetooth"));
            // Before any sensor is chosen the Bluetooth button is red.
            Assert.Equal("button \"Bluetooth\", Red", Phone.View(first, "btnBluetooth", "tap btnBluetooth"));

            // Same Phone and so the same Home: the second start must show the saved patient and be
            // green with no tap, having reconnected to the last sensor.
            var again = phone.Run("show");
            Assert.Equal("entry \"P-17\"", Phone.View(again, "entPatientID"));
            Assert.Equal("button \"Bluetooth\", Green", Phone.View(again, "btnBluetooth"));
        }

        [Fact]
        public void FindListsTheDevicesAndConnectsTheChosenOne()
        {
            // Picks Band-02 first, which has no sensor file, then taps again and picks UWB-01.
            var output = new Phone().Run("tap btnBluetooth", "wait 15", "row 1", "tap btnBluetooth", "row 0", "quit");
            // The part before "> wait 15" is what was listed while the first scan ran.
            var scanning = output.Substring(0, output.IndexOf("> wait 15"));
            Assert.Contains("row 0: UWB-01 | ", scanning);
            Assert.Contains("row 1: Band-02 | ", scanning);
            // The screen before "wait 15" is the one right after the tap, while scanning: the scan
            // button is hidden then.
            Assert.Equal("hidden", Phone.View(output, "btnScan", "wait 15"));
            // After 15 seconds the scan has ended and the button offers another scan.
            Assert.Equal("button \"Scan Again\"", Phone.View(output, "btnScan", "row 1"));
            // Choosing Band-02 leaves the button red, checked on the screen before the second tap.
            Assert.Equal("button \"Bluetooth\", Red", Phone.View(output, "btnBluetooth", "tap btnBluetooth"));
            // Choosing UWB-01 turns it green.
            Assert.Equal("button \"Bluetooth\", Green", Phone.View(output, "btnBluetooth", "quit"));
        }

        [Fact]
        public void LiveMonitoringShowsTheRatesDrawsTheWaveAndWritesTheSamples()
        {
            // Taken before the run so that only this run's new files are counted.
            var before = Phone.Files("txt");
            var shot = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            // "shot" saves the wave canvas as a PNG at the given path.
            var output = new Phone().Run("tap btnBluetooth", "row 0", "wait 16", "shot " + shot, "quit");

            // The stub sensor recording is expected to give 69 to 75 beats and 13 to 17 breaths a
            // minute after 16 seconds.
            Assert.InRange(Phone.Number(output, "lblHeartRate"), 69, 75);
            Assert.InRange(Phone.Number(output, "lblBreathRate"), 13, 17);
            Assert.InRange(Phone.Number(output, "lblSN"), 0.75, 1.0);
            Assert.EndsWith("LimeGreen", Phone.View(output, "lblSN"));
            // The wave is drawn in red, so at least one pixel of the snapshot must be pure red.
            using (var wave = SKBitmap.Decode(shot))
                Assert.Contains(wave.Pixels, p => p == SKColors.Red);

            var written = Phone.Files("txt").Except(before).ToList();
            // Two new text files, each holding 15 to 20 seconds of 64 Hz samples: 960 to 1280
            // lines after a 16 second run.
            Assert.Equal(2, written.Count);
            Assert.All(written, f => Assert.InRange(File.ReadAllLines(f).Length, 15 * 64, 20 * 64));

            // Where the samples cannot be written they are lost, but the app goes on.
            var txt = Path.Combine(Phone.Storage, "txt");
            // A plain file put where the txt folder was stops the app creating files inside it;
            // the finally block restores the folder so later tests find their files.
            Directory.Move(txt, txt + ".kept");
            File.WriteAllText(txt, "");
            try
            {
                // Two seconds in, the heart rate shows 0 in IndianRed, and Run still asserts a
                // clean exit code of 0.
                Assert.Contains("lblHeartRate: label \"0\", IndianRed", new Phone().Run("tap btnBluetooth", "row 0", "wait 2", "quit"));
            }
            finally
            {
                File.Delete(txt);
                Directory.Move(txt + ".kept", txt);
            }
        }

        [Fact]
        public void LoadReplaysARecordedFileOfSignedAndUnsignedSamples()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // Each sample is shifted down by 2000 and negatives are written as unsigned 16-bit
            // numbers, e.g. -5 as 65531; the rates expected are the same as live, so Load has to
            // read both forms as the same wave.
            File.WriteAllLines(file, File.ReadAllLines(Phone.Sensor).Select(l => int.Parse(l) - 2000).Select(v => (v < 0 ? v + 65536 : v).ToString()));
            // The path after "tap btnLoad" is the line the file picker stub reads from standard
            // input.
            var output = new Phone().Run("tap btnBluetooth", "row 0", "tap btnLoad", file, "wait 16", "quit");

            Assert.DoesNotContain("alert:", output);
            Assert.InRange(Phone.Number(output, "lblHeartRate"), 69, 75);
            Assert.InRange(Phone.Number(output, "lblBreathRate"), 13, 17);
        }

        [Fact]
        public void LoadChangesNothingWhenCancelledAndRefusesALineThatIsNoNumber()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // 100 good lines, the line "12a", then 100 more good lines.
            File.WriteAllLines(file, File.ReadAllLines(Phone.Sensor).Take(100).Concat(new[] { "12a" }).Concat(File.ReadAllLines(Phone.Sensor).Take(100)));
            // The first Load gets an empty line, which the picker treats as a cancel.
            var output = new Phone().Run("tap btnLoad", "", "show", "tap btnLoad", file, "quit");

            // A cancelled Load raises no alert up to the "show" command.
            Assert.DoesNotContain("alert:", output.Substring(0, output.IndexOf("> show")));
            Assert.Contains("alert: UWB.LE: Load File Data Format Error. [Ok]", output);
        }

        [Fact]
        public void RecordWritesTheMeasurementAndClosesTheApp()
        {
            // A random patient ID lets Single find this run's file in the shared storage.
            var patient = "R" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Measure time is set to 21 seconds, and the waits after tapping measure add up to 30
            // seconds, past its end.
            var output = new Phone().Run("tap btnSetting", "type entMeasureTime 21", "back", "tap btnBluetooth", "row 0",
                "type entPatientID " + patient, "wait 3", "tap btnMeasure", "wait 5", "wait 25", "show");

            // Five seconds into recording, on the screen before "wait 25", the button shows it is
            // recording.
            Assert.StartsWith("button \"紀錄中 (", Phone.View(output, "btnMeasure", "wait 25"));
            Assert.Contains("alert: 紀錄結束: 紀錄已經順利完成。 [確定]", output);
            // The app closes itself after the end alert, so the "show" command is never echoed.
            Assert.DoesNotContain("> show", output);
            var input = Directory.GetFiles(Path.Combine(Phone.Storage, "input"), "ID-" + patient + "-*.txt").Single();
            // 21 seconds at 64 samples a second: 1344 lines.
            Assert.Equal(21 * 64, File.ReadAllLines(input).Length);
            Assert.Contains("media scanner: " + input, output);
            var corrs = Directory.GetFiles(Path.Combine(Phone.Storage, "auto-correlation"), "ID-" + patient + "-*.txt").Single();
            // One auto-correlation line for each second measured.
            Assert.Equal(21, File.ReadAllLines(corrs).Length);
        }

        [Fact]
        public void RecordNeedsASensorAndAPatientAndStopsOnASecondTap()
        {
            // The first tap comes with no sensor; "type entPatientID" with no text leaves the ID
            // empty; the second tap of the P-2 recording stops it.
            var output = new Phone().Run("tap btnMeasure", "tap btnBluetooth", "row 0", "type entPatientID", "tap btnMeasure",
                "type entPatientID P-2", "tap btnMeasure", "wait 1", "tap btnMeasure", "quit");

            var alerts = output.Split('\n').Where(l => l.StartsWith("alert:")).ToList();
            // Exactly these three alerts, in this order.
            Assert.Equal(new[] { "alert: 藍芽連線: 請連線藍芽至 UWB 裝置 [確定]", "alert: 病例編號: 請輸入病例編號，再重新記錄 [確定]", "alert: UWB.LE: 終止紀錄 [確定]" }, alerts);
            // Before the last tap the recording was running.
            Assert.StartsWith("button \"紀錄中 (", Phone.View(output, "btnMeasure", "tap btnMeasure"));
            // After the stopping tap the button reads start recording again.
            Assert.Equal("button \"開始記錄\"", Phone.View(output, "btnMeasure", "quit"));
        }

        [Fact]
        public void RecordStopsAfterTwentySecondsOfAWeakSignal()
        {
            var flat = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // 640 samples of a constant 1500: a flat 10 seconds at 64 Hz.
            File.WriteAllLines(flat, Enumerable.Repeat("1500", 640));
            // Devices is replaced, so row 0 is Flat-03 fed from the flat file.
            var phone = new Phone { Devices = "Flat-03=" + flat };
            var output = phone.Run("tap btnBluetooth", "row 0", "type entPatientID P-3", "wait 6", "tap btnMeasure", "wait 18", "wait 4", "quit");

            // No alert during the first 18 seconds after the recording starts; the low-signal
            // alert comes only during the last wait.
            Assert.DoesNotContain("alert:", output.Substring(0, output.IndexOf("> wait 4")));
            Assert.Contains("alert: 低訊號品質: 紀錄已經終止：", output);
            Assert.Equal("button \"開始記錄\"", Phone.View(output, "btnMeasure"));
            // The heart rate shows "----" in IndianRed after the stop.
            Assert.Equal("label \"----\", IndianRed", Phone.View(output, "lblHeartRate"));
        }

        [Fact]
        public void SettingsAreSavedAndMainPageUsesThem()
        {
            var flat = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(flat, Enumerable.Repeat("1500", 640));
            var phone = new Phone { Devices = "Flat-03=" + flat };
            var before = Phone.Files("txt");
            // Measure time 30, FIR choice 1, auto-correlation off, then a second trip to settings
            // while connected.
            var output = phone.Run("tap btnSetting", "type entMeasureTime 30", "pick pickerFIR 1", "switch swEnableAutoCorrelation off", "back",
                "tap btnBluetooth", "row 0", "wait 2", "tap btnSetting", "back", "wait 1", "quit");

            // With auto-correlation off, stackSN is already hidden on MainPage before connecting.
            Assert.Equal("hidden", Phone.View(output, "stackSN", "tap btnBluetooth"));
            // Settings are saved as JSON under this Phone's Home.
            var saved = File.ReadAllText(Path.Combine(phone.Home, "Documents", "UWBSetting.data"));
            Assert.Contains("\"MeasureTime\":30,\"FIRIndex\":1,\"EnableAutoCorrelation\":false", saved);

            // Settings opened while connected leave the connection and its files as they are.
            // A constant 1500 through the chosen 0.8-3.5 Hz filter: the first packet is 1500 times its running sum.
            var coeffs = JsonConvert.DeserializeObject<List<double>>(new StreamReader(typeof(App).Assembly.GetManifestResourceStream("UWB.LE.Resource.FIR_0.8_3.5_coeff.json")).ReadToEnd());
            // The one new file ending in -fir.txt, its first 64 lines.
            var fir = File.ReadAllLines(Phone.Files("txt").Except(before).Single(f => f.EndsWith("-fir.txt"))).Take(64).Select(double.Parse).ToList();
            // For n = 0 the expected value is 1500 times the first coefficient, compared to 6
            // decimal places.
            for (int n = 0; n < 64; n++)
                Assert.Equal(1500 * coeffs.Take(n + 1).Sum(), fir[n], 6);
        }

        [Fact]
        public void SettingsStayOpenOnEachBadValue()
        {
            // Three bad values in turn ("2x", "abc" and an empty beep level), each followed by
            // "back"; each bad value is corrected before the next field is made bad.
            var output = new Phone().Run("tap btnSetting", "type entMeasureTime 2x", "back", "type entMeasureTime 21", "type entAutoCorrelationTime abc", "back",
                "type entAutoCorrelationTime 3", "type entBeepSN", "back", "quit");

            var alerts = output.Split('\n').Where(l => l.StartsWith("alert:")).ToList();
            Assert.Equal(new[] { "alert: UWB.LE: Measure Time error. [OK]", "alert: UWB.LE: Auto-Correlation Time error. [OK]", "alert: UWB.LE: Beep Auto-Correlation error. [OK]" }, alerts);
            // Each "back" must be followed directly by one alert line and the settings screen
            // again, three times.
            Assert.Equal(3, Regex.Matches(output, "> back\nalert: [^\n]*\n== SettingPage").Count);
        }

        [Fact]
        public void CloudStorageOpensTheStorageAddress()
        {
            var output = new Phone().Run("tap btnCloudStorage", "quit");
            // The cloud storage button opens this storage browser address.
            Assert.Contains("open: https://console.cloud.google.com/storage/browser/sample-bucket", output);
        }

        [Fact]
        public void BackOnMainPageSavesThePatientScansTheFilesAndCloses()
        {
            var before = Phone.Files("txt");
            var phone = new Phone();
            // Back on MainPage should close the app, so "show" must never be echoed.
            var output = phone.Run("tap btnBluetooth", "row 0", "type entPatientID P-8", "wait 2", "back", "show");

            Assert.DoesNotContain("> show", output);
            Assert.EndsWith("The app is closed.\n", output);
            // Each text file this run wrote is passed to the media scanner.
            foreach (var file in Phone.Files("txt").Except(before))
                Assert.Contains("media scanner: " + file, output);
            // The patient ID typed before "back" is in this Phone's settings file.
            Assert.Equal("P-8", AppSetting.Load(Path.Combine(phone.Home, "Documents", "UWBSetting.data")).PatientID);
        }
    }
}
