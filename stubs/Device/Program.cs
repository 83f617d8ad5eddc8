// A stand-in for the device at the other end of the library's TCP link, not the device itself:
// it listens on 127.0.0.1 at the port given, takes any number of clients, one after another or at
// once, and echoes back every byte each one sends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GALMEZA.Comm.Stubs
{
    public static class Device
    {
        public static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Device stand-in listening on {listener.LocalEndpoint}");
            while (true)
                _ = Echo(await listener.AcceptTcpClientAsync());
        }

        private static async Task Echo(TcpClient client)
        {
            var peer = client.Client.RemoteEndPoint;
            Console.WriteLine($"Client {peer} connected");
            try
            {
                using (client) await client.GetStream().CopyToAsync(client.GetStream());
            }
            catch (IOException) { }
            Console.WriteLine($"Client {peer} disconnected");
        }
    }
}
