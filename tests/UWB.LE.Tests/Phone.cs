/*
 * Starts the built UWB.LE.Droid.dll under dotnet as a child process, with HOME pointed at a fresh
 * temporary folder and BLE_DEVICES naming the sensors it can find, writes the whole command script
 * to its standard input at once and returns everything it printed. The static helpers read that
 * transcript: View finds the last screen, a block starting with "== ", before a given command and
 * returns one view's line from it, and Number takes the quoted text of that line as a number.
 * Storage is one fixed folder shared by every run and every Phone, unlike Home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace UWB.LE.Tests
{
    /// <summary>Runs the phone as the README's start command does, with a fresh app folder.</summary>
    class Phone
    {
        /// <summary>
        /// The first ancestor of the test binaries' folder that holds a stubs folder; runs start
        /// there, and Sensor is found under it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Sensor = Path.Combine(Root, "stubs", "Plugin.BLE", "uwb-sensor.txt");
        public const string Storage = "/mnt/sdcard/Download/UWB.LE";

        public readonly string Home = Path.Combine(Path.GetTempPath(), "uwb-phone-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Name=path pairs separated by ';'; Band-02 has an empty path.
        /// </summary>
        public string Devices = "UWB-01=" + Sensor + ";Band-02=";

        public Phone()
        {
            Directory.CreateDirectory(Home);
        }

        public string Run(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "UWB.LE.Droid.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            start.Environment["HOME"] = Home;
            start.Environment["BLE_DEVICES"] = Devices;
            using (var process = Process.Start(start))
            {
                // Output is read asynchronously before any input is written, so the child cannot
                // stall on a full output pipe while the commands are still going in.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                // Closing standard input marks the end of the script for the app.
                process.StandardInput.Close();
                // A run that has not exited within 180 seconds fails the test.
                Assert.True(process.WaitForExit(180000), "the phone did not close");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        /// <summary>What the screen shows for the view at the end, or before the last time the command was typed.</summary>
        public static string View(string output, string name, string command = null)
        {
            // LastIndexOf means that for a command typed more than once, the screen taken is the
            // one before its last use.
            if (command != null)
                output = output.Substring(0, output.LastIndexOf("> " + command + "\n", StringComparison.Ordinal));
            // A screen runs from its "== " header line to the end of the text kept.
            var screen = output.Substring(output.LastIndexOf("== ", StringComparison.Ordinal));
            // The name goes into the pattern unescaped and must start a line, after any spaces.
            var match = Regex.Match(screen, "^ *" + name + ": (.*)$", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : null;
        }

        public static double Number(string output, string name)
        {
            // The quoted part of the view's line, e.g. label "72" gives 72; a view missing from
            // the screen makes View return null and Regex.Match throw.
            return double.Parse(Regex.Match(View(output, name), "\"(.*)\"").Groups[1].Value);
        }

        public static string[] Files(string folder)
        {
            var path = Path.Combine(Storage, folder);
            // A folder that does not exist yet gives an empty list, so the before-lists in
            // JobTests work on a fresh machine.
            return Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // If no ancestor has a stubs folder, GetDirectoryName reaches null and Path.Combine
            // throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
