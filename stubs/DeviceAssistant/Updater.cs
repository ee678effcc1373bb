// Replacement for the outside DeviceAssistant SDK's firmware updater (stub): it sends a firmware
// image over TCP to a device (stubs/DeviceSim) and reads the device's answer.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeviceAssistant.Handle.Firmware
{
    public class Updater
    {
        public enum UpdateResult { None, Success, Rejected }

        const int Port = 50500;
        const int ChunkSize = 1024;

        Action<double> progressAction;
        Action<string> messageAction;

        public UpdateResult Result { get; private set; } = UpdateResult.None;

        public void SetProgressAction(Action<double> action)
        {
            progressAction = action;
        }

        public void SetMessageAction(Action<string> action)
        {
            messageAction = action;
        }

        // Sends the image's length (4 bytes, big-endian), then the image in chunks; the device
        // answers one line, "OK ..." when it takes the image.
        public async Task Update(string ip, string file)
        {
            var image = await File.ReadAllBytesAsync(file);
            messageAction?.Invoke($"connecting to {ip}:{Port}");
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Parse(ip), Port);
            var stream = client.GetStream();

            messageAction?.Invoke($"sending {image.Length} bytes");
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, image.Length);
            await stream.WriteAsync(length);
            for (int sent = 0; sent < image.Length;)
            {
                int n = Math.Min(ChunkSize, image.Length - sent);
                await stream.WriteAsync(image.AsMemory(sent, n));
                sent += n;
                progressAction?.Invoke((double)sent / image.Length);
            }

            var answer = await new StreamReader(stream).ReadLineAsync();
            messageAction?.Invoke(answer);
            Result = answer != null && answer.StartsWith("OK ") ? UpdateResult.Success : UpdateResult.Rejected;
        }
    }
}
