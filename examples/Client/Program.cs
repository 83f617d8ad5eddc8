/*
 * Connects to the host and port named on the command line, prints everything the device sends, and
 * sends each line typed on standard input with a trailing newline. DeviceClient starts a receive
 * on the connected socket each time the base class raises OnSocketConnect, and each completed
 * receive prints its bytes and starts the next one. The closing flag is set before Disconnect, so
 * a receive ended by our own shutdown stops quietly instead of being reported as the device
 * hanging up. Main connects in blocking mode, then reads standard input until end of stream and
 * closes.
 */
using System;
using System.Net.Sockets;
using System.Text;
using GALMEZA.Comm.Sockets;
using Serilog;

namespace GALMEZA.Comm.Examples
{
    // A caller's handler for a TCP device: receives on each connect and prints what arrives.
    public class DeviceClient : ClientConnectionHandler
    {
        // Set before our own Disconnect, whose socket shutdown can end a receive with 0 bytes.
        private volatile bool closing;

        public DeviceClient(string target, int targetPort) : base(target, targetPort, NetProtocols.TCP)
        {
            // Subscribed in the constructor, so this runs ahead of any handler the caller adds
            // later, and it runs again on every reconnect.
            OnSocketConnect += (ip, port) => BeginReceive(new StateObject { workSocket = TCPclient.Client });
        }

        public int Close()
        {
            closing = true;
            return Disconnect();
        }

        public bool Send(string line)
        {
            try
            {
                // Failure returns false instead of throwing, and Main turns that into its "Not
                // connected" message.
                TCPclient.Client.Send(Encoding.UTF8.GetBytes(line + "\n"));
                return true;
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return false;
            }
        }

        private void BeginReceive(StateObject state)
        {
            // The same StateObject and buffer are reused for every receive, which works because
            // the next receive starts only after the previous chunk has been printed.
            state.workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, ReceiveCallback, state);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            var state = (StateObject)ar.AsyncState;
            try
            {
                var read = state.workSocket.EndReceive(ar, out SocketError error);
                if (closing) return;
                // The base class sees the error code first; any non-success code then ends the
                // loop here without starting another receive.
                CheckSocketDisconnection(error);
                if (error != SocketError.Success) return;
                // Zero bytes: the device closed the link.
                if (read == 0)
                {
                    SocketDisconnected(Target, TargetPort, true);
                    return;
                }
                Console.Write(Encoding.UTF8.GetString(state.buffer, 0, read));
                BeginReceive(state);
            }
            catch (ObjectDisposedException)
            {
                // Closed by Disconnect between two receives.
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var connectTimeout = -1;
            // Because && binds tighter than ||, the timeout is parsed only when a third argument
            // exists, so "Client host 80 x" exits with 2 while "Client host 80" keeps -1.
            if (args.Length < 2 || args.Length > 3 || !int.TryParse(args[1], out var port)
                || args.Length == 3 && !int.TryParse(args[2], out connectTimeout))
            {
                Console.Error.WriteLine("Usage: Client <host> <port> [connectTimeoutMs]");
                return 2;
            }

            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var client = new DeviceClient(args[0], port);
            client.OnSocketConnect += (ip, p) => Console.WriteLine($"Connected to {ip}:{p}");
            client.OnSocketDisconnect += (ip, p) => Console.WriteLine($"Disconnected from {ip}:{p}");
            try
            {
                // The protocol here is always TCP, so a failure here comes from the target, such
                // as port 0.
                client.Connect(true, connectTimeout);
            }
            catch (Exception e) when (e is InvalidOperationException or NotImplementedException)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }

            string line;
            // A line is sent only while connected, and a null from ReadLine (end of input) ends
            // the loop.
            while ((line = Console.ReadLine()) != null)
                if (!client.IsConnected || !client.Send(line)) Console.WriteLine("Not connected: line not sent.");

            client.Close();
            // Closing the client first lets any log events from the disconnect reach the console
            // before the logger is flushed.
            Log.CloseAndFlush();
            return 0;
        }
    }
}
