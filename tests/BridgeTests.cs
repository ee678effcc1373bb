using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DABridge.Tests
{
    // One class, so the tests run one at a time: DeviceSim's port is fixed.
    public class BridgeTests
    {
        static Process Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // A locale with a decimal comma, so output that follows the host's locale shows.
            info.Environment["LC_ALL"] = "de_DE.UTF-8";
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var a in args) info.ArgumentList.Add(a);
            return Process.Start(info);
        }

        // Runs da_bridge the way its host does: arguments in, stdout lines and exit code out.
        static (int exit, string[] lines) Bridge(params string[] args)
        {
            using var p = Start("da_bridge.dll", args);
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // TrimEntries also strips a trailing carriage return, so the exact line comparisons
            // below hold for either line ending.
            return (p.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        sealed class Devices : IDisposable
        {
            readonly Process sim = Start("DeviceSim.dll", "127.0.0.1", "127.0.0.2");
            /// <summary>
            /// Waits for the simulator's first line, which it prints only after its TCP listeners
            /// and UDP socket are bound, so a test never scans or updates before the devices can
            /// answer.
            /// </summary>
            public Devices() => sim.StandardOutput.ReadLine();
            public void Dispose()
            {
                sim.Kill();
                sim.WaitForExit();
                sim.Dispose();
            }
        }

        [Fact]
        public void ScanGivesTheFirstDevice()
        {
            using var devices = new Devices();
            var (exit, lines) = Bridge("scan");
            Assert.Equal(0, exit);
            // Either device may answer the scan first, so both lines are accepted.
            Assert.Contains(lines.Single(), new[] { "{\"ok\":true,\"ip\":\"127.0.0.1\"}", "{\"ok\":true,\"ip\":\"127.0.0.2\"}" });
        }

        [Fact]
        public void ScanAllListsEveryDevice()
        {
            using var devices = new Devices();
            // The upper-case command is expected to work the same as "scan".
            var (exit, lines) = Bridge("SCAN", "--all");
            Assert.Equal(0, exit);
            Assert.Contains("\"count\": 2,", lines);
            Assert.Contains("\"mac\": \"02:00:7F:00:00:01\"", lines);
            Assert.Contains("\"mac\": \"02:00:7F:00:00:02\"", lines);
        }

        [Fact]
        public void ScanWithNoDevice()
        {
            var (exit, lines) = Bridge("scan");
            Assert.Equal(1, exit);
            Assert.Equal("{\"ok\":false,\"error\":\"no_device\"}", lines.Single());
            (exit, lines) = Bridge("scan", "--all");
            Assert.Equal(0, exit);
            Assert.Contains("\"count\": 0,", lines);
        }

        [Fact]
        public void ScanSlowerThanTheTimeout()
        {
            // No simulator runs in this test; with a timeout of 1 the bridge is expected to report
            // timeout rather than no_device.
            var (exit, lines) = Bridge("scan", "--timeout", "1");
            Assert.Equal(1, exit);
            Assert.Equal("{\"ok\":false,\"error\":\"timeout\"}", lines.Single());
            // A value that does not parse gives 0.
            Assert.Equal("{\"ok\":false,\"error\":\"timeout\"}", Bridge("scan", "--all", "--timeout", "soon").lines.Single());
        }

        [Fact]
        public void WrongArgumentsExitWithUsage()
        {
            // Exit code 2 is expected for no command, for an unknown command, and for update
            // without --file.
            Assert.Equal(2, Bridge().exit);
            Assert.Equal(2, Bridge("flash").exit);
            Assert.Equal(2, Bridge("update", "--ip", "127.0.0.2").exit);
        }

        [Fact]
        public void UpdateSendsTheFirmware()
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[3000]);
            using var devices = new Devices();
            var (exit, lines) = Bridge("update", "--ip", "127.0.0.2", "--file", file);
            Assert.Equal(0, exit);
            // The updater sends 1024-byte chunks: 1024/3000 = 0.34133 gives 0.3413, 2048/3000 =
            // 0.68267 gives 0.6827, then 1.0000; a dot is expected even under the de_DE locale set
            // in Start.
            Assert.Equal(new[] { "PROGRESS 0.3413", "PROGRESS 0.6827", "PROGRESS 1.0000" }, lines.Where(l => l.StartsWith("PROGRESS ")));
            Assert.Contains("MSG OK 3000 bytes", lines);
            Assert.Equal("{\"ok\":true,\"result\":\"Success\"}", lines.Last());
        }

        [Fact]
        public void UpdateFailures()
        {
            // GetTempFileName leaves an empty file, which DeviceSim answers with "ERR empty
            // image", so the updater's result is Rejected.
            var empty = Path.GetTempFileName();
            using var devices = new Devices();
            var (exit, lines) = Bridge("update", "--ip", "127.0.0.2", "--file", empty);
            Assert.Equal(3, exit);
            Assert.Equal("{\"ok\":false,\"result\":\"Rejected\"}", lines.Last());

            (exit, lines) = Bridge("update", "--ip", "127.0.0.3", "--file", empty);
            Assert.Equal(255, exit);
            Assert.StartsWith("{\"ok\":false,\"error\":", lines.Last());
        }
    }
}
