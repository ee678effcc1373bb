// Stand-in for the devices on the network (stub): plays one device per loopback address given
// (none given: 127.0.0.1). It answers scan requests on UDP 127.0.0.1:50500 with one datagram per
// device, ip|gateway|mask|mac|info, and takes firmware over TCP at each device's own address,
// port 50500. It runs until stopped.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DeviceSim
{
    class Program
    {
        const int Port = 50500;

        static void Main(string[] args)
        {
            var ips = args.Length > 0 ? args : new[] { "127.0.0.1" };
            foreach (var ip in ips)
            {
                var listener = new TcpListener(IPAddress.Parse(ip), Port);
                listener.Start();
                _ = ServeFirmware(listener, ip);
            }

            // The mac is made from the device's address, so each device has its own.
            var replies = ips.Select(ip =>
            {
                var mac = "02:00:" + string.Join(":", IPAddress.Parse(ip).GetAddressBytes().Select(b => b.ToString("X2")));
                return Encoding.ASCII.GetBytes($"{ip}|127.0.0.1|255.0.0.0|{mac}|DeviceSim");
            }).ToArray();

            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            Console.WriteLine($"DeviceSim listening on port {Port}: {string.Join(" ", ips)}");
            while (true)
            {
                IPEndPoint from = null;
                udp.Receive(ref from);
                foreach (var reply in replies)
                    udp.Send(reply, reply.Length, from);
            }
        }

        // Reads the image's length (4 bytes, big-endian) and the image, and answers one line.
        static async Task ServeFirmware(TcpListener listener, string ip)
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var length = new byte[4];
                await stream.ReadExactlyAsync(length);
                var image = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                await stream.ReadExactlyAsync(image);
                var answer = image.Length == 0 ? "ERR empty image" : $"OK {image.Length} bytes";
                Console.WriteLine($"{ip}: took {image.Length} bytes, answered {answer}");
                await stream.WriteAsync(Encoding.ASCII.GetBytes(answer + "\n"));
            }
        }
    }
}
