/*
 * Runs xUnit tests of ClientConnectionHandler through a small subclass against a loopback
 * listener. Each test gets a new listener on a port the system picks, and Dispose disconnects the
 * handler before stopping that listener. A static Serilog sink keeps every log event from every
 * test, so helpers count messages by template text and by the ":port" in the rendered text. Tests
 * that need a refused connection stop the listener and reuse its port. Waits poll for up to five
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GALMEZA.Comm.Sockets;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace GALMEZA.Comm.Tests
{
    public class ClientConnectionHandlerTests : IDisposable
    {
        // A caller's subclass, exposing what a caller's own code reaches.
        private class Handler : ClientConnectionHandler
        {
            /// <summary>
            /// Leaves the target unset, for the tests of SetClientProperties and of Connect
            /// refusing a missing host or port.
            /// </summary>
            public Handler() { }
            public Handler(string target, int port) : base(target, port, NetProtocols.TCP) { }
            public TcpClient Client => TCPclient;
            public void Check(SocketError error) => CheckSocketDisconnection(error);
        }

        private class Sink : ILogEventSink
        {
            /// <summary>
            /// A concurrent queue, because the handler can log from background connect work while a
            /// test thread counts.
            /// </summary>
            public readonly ConcurrentQueue<LogEvent> Events = new();
            public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
        }

        private static readonly Sink Logs = new();
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private Handler handler;

        static ClientConnectionHandlerTests()
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(Logs).CreateLogger();
        }

        public ClientConnectionHandlerTests() => listener.Start();

        public void Dispose()
        {
            // handler stays null in tests that build their handlers locally.
            handler?.Disconnect();
            listener.Stop();
        }

        private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        // A port with nothing listening on it.
        private int StopListening()
        {
            var port = Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// SpinUntil returns false once 5000 ms pass, which fails the assertion.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

        // Connected, with ReceiveTimeout set to ReadTimeout.
        private void WaitConnected() => WaitFor(() => handler.IsConnected && handler.Client.ReceiveTimeout == handler.ReadTimeout);

        /// <summary>
        /// For port 50123, only events whose text contains ":50123" count, which keeps events left
        /// by other tests out.
        /// </summary>
        private static int Logged(string text, int port) =>
            Logs.Events.Count(e => e.MessageTemplate.Text.Contains(text) && e.RenderMessage().Contains(":" + port));

        [Fact]
        public void SetClientPropertiesSetsTargetAndIsRefusedWhileConnected()
        {
            handler = new Handler();
            handler.SetClientProperties("127.0.0.1", Port, NetProtocols.TCP);
            handler.Connect(true);
            Assert.True(handler.IsConnected);
            Assert.Throws<InvalidOperationException>(() => handler.SetClientProperties("127.0.0.1", 1, NetProtocols.TCP));
            // An unchanged port shows the refused call altered nothing.
            Assert.Equal(Port, handler.TargetPort);
        }

        [Fact]
        public void BlockingConnectReturnsConnected()
        {
            handler = new Handler("127.0.0.1", Port) { ReadTimeout = 1234 };
            string ip = null;
            int port = 0, timeout = 0;
            // ReceiveTimeout is read inside the event, so the assertion shows ReadTimeout is
            // already applied when OnSocketConnect is raised.
            handler.OnSocketConnect += (i, p) => (ip, port, timeout) = (i, p, handler.Client.ReceiveTimeout);
            handler.Connect(true);
            Assert.True(handler.IsConnected);
            Assert.Equal(("127.0.0.1", Port, 1234), (ip, port, timeout));
            Assert.Equal(1234, handler.Client.ReceiveTimeout);
        }

        [Fact]
        public void RefusedTimedBlockingConnectReturnsAndConnectsOnceListening()
        {
            var port = StopListening();
            handler = new Handler("127.0.0.1", port);
            // A 200 ms timed blocking connect to a refused port returns without throwing, and the
            // handler keeps trying, reaching the second listener within the wait.
            handler.Connect(true, 200);
            Assert.False(handler.IsConnected);
            var second = new TcpListener(IPAddress.Loopback, port);
            second.Start();
            try
            {
                WaitConnected();
            }
            finally { second.Stop(); }
        }

        [Fact]
        public void BackgroundConnectRaisesOnSocketConnect()
        {
            handler = new Handler("127.0.0.1", Port);
            var connected = new ManualResetEventSlim();
            handler.OnSocketConnect += (_, _) => connected.Set();
            handler.Connect();
            Assert.True(connected.Wait(5000));
            WaitConnected();
            // A caller may disconnect as soon as it is told of the connect.
            handler.Disconnect();
            connected.Reset();
            // The first handler still sets connected; the added one disconnects from inside the
            // event.
            handler.OnSocketConnect += (_, _) => handler.Disconnect();
            handler.Connect();
            Assert.True(connected.Wait(5000));
            Thread.Sleep(200);
            // After 200 ms the handler is still disconnected, so a Disconnect from inside the
            // event is not undone by a reconnect.
            Assert.False(handler.IsConnected);
        }

        [Fact]
        public void BackgroundConnectLogsErrorAfterSixTries()
        {
            var port = StopListening();
            handler = new Handler("127.0.0.1", port);
            handler.Connect();
            WaitFor(() => Logged("open retries expired", port) == 1);
            // One expiry message after exactly six attempts.
            Assert.Equal(6, Logged("Opening connection", port));
            Assert.False(handler.IsConnected);
            // The failed client is closed, not left open for the next try to replace.
            Assert.Null(handler.Client.Client);
        }

        [Fact]
        public void AbortStopsTimedConnectLoop()
        {
            var port = StopListening();
            handler = new Handler("127.0.0.1", port);
            // A non-blocking connect with a 100 ms timeout keeps retrying past six attempts, which
            // the wait below relies on.
            handler.Connect(false, 100);
            WaitFor(() => Logged("Opening connection", port) > 6);
            handler.AbortPendingOperations();
            // The first 100 ms lets an attempt already under way finish, and the count must then
            // hold steady for another 200 ms.
            Thread.Sleep(100);
            var tries = Logged("Opening connection", port);
            Thread.Sleep(200);
            Assert.Equal(tries, Logged("Opening connection", port));
        }

        [Fact]
        public void DisconnectClosesAndDoesNotReconnect()
        {
            handler = new Handler("127.0.0.1", Port);
            var disconnects = 0;
            handler.OnSocketDisconnect += (_, _) => disconnects++;
            handler.Connect(true);
            using var server = listener.AcceptTcpClient();
            // Disconnect returns 1 here and raises OnSocketDisconnect once.
            Assert.Equal(1, handler.Disconnect());
            Assert.False(handler.IsConnected);
            Assert.Equal(1, disconnects);
            // A zero-byte read on the server side means the handler closed its end.
            Assert.Equal(0, server.GetStream().Read(new byte[1], 0, 1));
            Thread.Sleep(200);
            // No pending connection after 200 ms shows no reconnect attempt.
            Assert.False(listener.Pending());
        }

        [Fact]
        public void SocketErrorRaisesDisconnectAndReconnects()
        {
            handler = new Handler("127.0.0.1", Port);
            handler.Connect(true);
            // The first server-side connection is accepted and discarded, and the handler is then
            // given a reset code as if a receive had failed.
            listener.AcceptTcpClient().Dispose();
            var disconnected = false;
            handler.OnSocketDisconnect += (_, _) => disconnected = true;
            handler.Check(SocketError.ConnectionReset);
            // The event is raised before Check returns.
            Assert.True(disconnected);
            // Blocks until the handler's reconnect arrives.
            using var again = listener.AcceptTcpClient();
            WaitConnected();
        }

        [Fact]
        public void NonErrorSocketCodesChangeNothing()
        {
            handler = new Handler("127.0.0.1", Port);
            handler.Connect(true);
            var disconnected = false;
            handler.OnSocketDisconnect += (_, _) => disconnected = true;
            // None of these four codes may raise a disconnect or drop the connection.
            foreach (var code in new[] { SocketError.Success, SocketError.InProgress, SocketError.AlreadyInProgress, SocketError.IsConnected })
                handler.Check(code);
            Assert.False(disconnected);
            Assert.True(handler.IsConnected);
        }

        [Fact]
        public void ConnectRefusesMissingTargetAndUnsupportedProtocols()
        {
            var noHost = Assert.Throws<InvalidOperationException>(() => new Handler(null, Port).Connect(true));
            Assert.Equal("Hostname/Port not initialized.", noHost.Message);
            var noPort = Assert.Throws<InvalidOperationException>(() => new Handler("127.0.0.1", 0).Connect(true));
            Assert.Equal("Hostname/Port not initialized.", noPort.Message);
            // A handler built without a target is refused the same way.
            Assert.Throws<InvalidOperationException>(() => new Handler().Connect(true));
            var udp = new Handler();
            udp.SetClientProperties("127.0.0.1", Port, NetProtocols.UDP);
            // UDP passes the target check but Connect throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => udp.Connect(true));
        }
    }
}
