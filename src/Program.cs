/*
 * Runs a command-line tool that either scans for devices or sends a file to one device through an
 * Updater, printing results to stdout and returning an exit code. Main lowercases the command in
 * args[0], parses its options, then blocks on RunScanFirst, RunScanAll or RunUpdate. Each scan
 * mode registers a callback on a Scanner and races its Scan task against a timeout. The update
 * mode registers progress and message callbacks before awaiting Update. Exit codes are 0 for
 * success, 1 for a scan timeout or no device, 2 for a usage error, 3 for an unsuccessful update,
 * and -1 for any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DeviceAssistant.Discovery;
using DeviceAssistant.Handle.Firmware;

namespace DABridge
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                PrintUsage();
                return 2;
            }

            // Only the command name is case-insensitive; option flags such as --all and --ip must
            // match exactly.
            var cmd = args[0].ToLowerInvariant();

            try
            {
                switch (cmd)
                {
                    case "scan":
                        {
                            bool scanAll = false;
                            int timeoutMs = 6000;

                            // 参数解析：--all / --timeout N
                            for (int i = 1; i < args.Length; i++)
                            {
                                if (args[i] == "--all") scanAll = true;
                                else if (args[i] == "--timeout" && i + 1 < args.Length)
                                {
                                    // If the value does not parse, TryParse sets timeoutMs to 0
                                    // rather than keeping 6000. A value of -1 makes Task.Delay
                                    // wait without limit, and other negative values throw, which
                                    // ends in the catch with -1.
                                    int.TryParse(args[i + 1], out timeoutMs);
                                    i++;
                                }
                            }

                            if (scanAll)
                                return RunScanAll(timeoutMs).GetAwaiter().GetResult();
                            else
                                return RunScanFirst(timeoutMs).GetAwaiter().GetResult();
                        }

                    case "update":
                        {
                            string ip = null, filePath = null;

                            for (int i = 1; i + 1 < args.Length; i += 2)
                            {
                                if (args[i] == "--ip") ip = args[i + 1];
                                else if (args[i] == "--file") filePath = args[i + 1];
                            }

                            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(filePath))
                            {
                                Console.Error.WriteLine("update requires --ip and --file");
                                return 2;
                            }

                            return RunUpdate(ip, filePath).GetAwaiter().GetResult();
                        }

                    default:
                        PrintUsage();
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // GetResult rethrows task exceptions unwrapped, so failures inside the Run methods
                // also land here and are reported as JSON with exit code -1.
                Console.WriteLine(JsonConvert.SerializeObject(new { ok = false, error = ex.Message }));
                return -1;
            }
        }

        static void PrintUsage()
        {
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  da_bridge scan [--all] [--timeout <ms>]");
            Console.Error.WriteLine("  da_bridge update --ip <ip> --file <path>");
        }

        /// <summary>
        /// The lowercase property names become the JSON keys, and the properties mirror the five
        /// scan callback arguments.
        /// </summary>
        public class DeviceDto
        {
            public string ip { get; set; }
            public string gateway { get; set; }
            public string mask { get; set; }
            public string mac { get; set; }
            public string info { get; set; }
        }

        // 仅首个扫描结果
        static async Task<int> RunScanFirst(int timeoutMs)
        {
            string foundIp = null;

            var scanner = new Scanner();
            scanner.SetScanAction((ip, gw, mask, mac, info) =>
            {
                // Keeps the first IP reported and ignores every later callback.
                foundIp ??= ip;
            });

            var scanTask = scanner.Scan();
            // On timeout the Scan task is left running, not cancelled, and the method returns
            // straight away.
            var done = await Task.WhenAny(scanTask, Task.Delay(timeoutMs));
            if (done != scanTask)
            {
                Console.WriteLine(JsonConvert.SerializeObject(new { ok = false, error = "timeout" }));
                return 1;
            }

            // The task has already finished, so this await only rethrows any exception it ended
            // with.
            await scanTask;

            if (foundIp == null)
            {
                Console.WriteLine(JsonConvert.SerializeObject(new { ok = false, error = "no_device" }));
                return 1;
            }

            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                ok = true,
                ip = foundIp
            }));
            return 0;
        }

        // 枚举所有设备
        static async Task<int> RunScanAll(int timeoutMs)
        {
            var list = new List<DeviceDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var scanner = new Scanner();
            scanner.SetScanAction((ip, gw, mask, mac, info) =>
            {
                // 以 ip|mac 去重
                string key = ip + "|" + mac;
                // Duplicate detection ignores case, so the same IP with MAC "AA" and "aa" is
                // listed only once.
                if (seen.Add(key))
                {
                    list.Add(new DeviceDto
                    {
                        ip = ip,
                        gateway = gw,
                        mask = mask,
                        mac = mac,
                        info = info
                    });
                }
            });

            var scanTask = scanner.Scan();
            var done = await Task.WhenAny(scanTask, Task.Delay(timeoutMs));
            if (done != scanTask)
            {
                Console.WriteLine(JsonConvert.SerializeObject(new { ok = false, error = "timeout" }));
                return 1;
            }

            await scanTask;

            // The info field is left out of the output, and the result has no ok field, unlike the
            // other outputs.
            var devicesArr = list.Select(d => new {
                ip = d.ip,
                mask = d.mask,
                gateway = d.gateway,
                mac = d.mac
            });

            // The JSON is indented across several lines. An empty scan still prints count 0 and
            // exits with 0, not no_device.
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                count = list.Count,
                devices = devicesArr
            }, Formatting.Indented));

            return 0;
        }


        static async Task<int> RunUpdate(string ip, string file)
        {
            var updater = new Updater();

            // 设置进度回调
            updater.SetProgressAction((p) =>
            {
                // Four decimals with a point in any locale, for example 0.5 prints as "PROGRESS 0.5000".
                Console.WriteLine(FormattableString.Invariant($"PROGRESS {p:0.0000}"));
            });

            // 设置消息回调
            updater.SetMessageAction((msg) =>
            {
                // A null message becomes empty so that Replace does not throw. Escaping CR and LF
                // keeps each message on a single MSG line.
                msg ??= "";
                msg = msg.Replace("\r", "\\r").Replace("\n", "\\n");
                Console.WriteLine("MSG " + msg);
            });

            await updater.Update(ip, file);

            // Only Success counts as ok; any other result exits with code 3.
            var ok = updater.Result == Updater.UpdateResult.Success;
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                ok = ok,
                result = updater.Result.ToString()
            }));
            return ok ? 0 : 3;
        }
    }
}
