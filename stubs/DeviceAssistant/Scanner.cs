// Replacement for the outside DeviceAssistant SDK's scanner (stub): it asks the devices on this
// machine (stubs/DeviceSim) over UDP and hands each reply to the scan action.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceAssistant.Discovery
{
    public class Scanner
    {
        const int Port = 50500;
        const int ScanMs = 1000;

        Action<string, string, string, string, string> scanAction;

        // The action gets (ip, gateway, mask, mac, info) for each device that answers.
        public void SetScanAction(Action<string, string, string, string, string> action)
        {
            scanAction = action;
        }

        // Sends one request, then hands on replies until one second after sending.
        public async Task Scan()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var cts = new CancellationTokenSource(ScanMs);
            await udp.SendAsync(Encoding.ASCII.GetBytes("SCAN"), new IPEndPoint(IPAddress.Loopback, Port));
            try
            {
                while (true)
                {
                    var reply = await udp.ReceiveAsync(cts.Token);
                    var f = Encoding.ASCII.GetString(reply.Buffer).Split('|');
                    scanAction?.Invoke(f[0], f[1], f[2], f[3], f[4]);
                }
            }
            catch (OperationCanceledException)
            {
                // The scan time is over.
            }
        }
    }
}
