/*
 * Abstract base that opens and tracks a single TCP client connection for derived classes. Connect
 * either makes one synchronous attempt or starts a background thread that keeps trying. The retry
 * loop uses BeginConnect with a ManualResetEvent and a capped attempt count when no timeout is
 * set, or ConnectAsync waited per attempt when a timeout is set. SocketConnected and
 * SocketDisconnected are the only places that flip IsConnected and DisconnectInvoked and raise the
 * events. The volatile isTerminated flag, cleared by Connect and set by AbortPendingOperations or
 * Disconnect, is what stops a running retry loop. Target, port and protocol must be set while
 * disconnected and before Connect.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Serilog;

namespace GALMEZA.Comm.Sockets
{
    public abstract class ClientConnectionHandler
    {
        /// <summary>
        /// Replaced with a new instance on every connection attempt; derived classes do their I/O
        /// through whichever instance is current.
        /// </summary>
        protected TcpClient TCPclient;
        protected UdpClient UDPclient;

        /// <summary>
        /// Hands control from the BeginConnect callback back to the retry loop: it is reset before
        /// each attempt and set when that attempt's callback finishes.
        /// </summary>
        private readonly ManualResetEvent ConnectionHandleEvent = new(false);
        /// <summary>
        /// Holds only the most recently started connect thread; each BeginWaitForConnection call
        /// overwrites the reference.
        /// </summary>
        private Thread? ReconnectionThread;

        // Updated on socket close/open to indicate if the socket had disconnected
        protected bool DisconnectInvoked;
        /// <summary>
        /// Set by Connect and reused by every later reconnect; a value of zero or less selects the
        /// retry-capped loop, and a positive value selects the per-attempt timeout loop.
        /// </summary>
        private int ConnectionTimeout;

        /// <summary>
        /// Volatile because background connect threads read it while other threads write it.
        /// </summary>
        private volatile bool isTerminated;

        public delegate void ClientConnected(string ip, int port);

        public delegate void ClientDisconnected(string ip, int port);

        public event ClientDisconnected OnSocketDisconnect;
        public event ClientConnected OnSocketConnect;

        public string Target { get; protected set; }

        public int TargetPort { get; protected set; }

        private int LocalPort { get; set; }

        public NetProtocols Protocol { get; protected set; }

        public bool IsConnected { get; protected set; }

        public int ReadTimeout { get; set; }

        /// <summary>
        /// No target or protocol is set here, so Connect throws until SetClientProperties supplies
        /// a protocol, host and port.
        /// </summary>
        public ClientConnectionHandler()
        {
            // Empty constructor for pseudo-connection for serial ports.
            Protocol = NetProtocols.NotDefined;
            IsConnected = false;
            ReadTimeout = 1500;
            ConnectionTimeout = -1;
        }

        public ClientConnectionHandler(string target, int targetPort, NetProtocols protocol)
        {
            // Constructor for Ethernet connection.
            SetClientProperties(target, targetPort, protocol);
            IsConnected = false;
            ReadTimeout = 1500;
            ConnectionTimeout = -1;
        }

        public void SetClientProperties(string target, int targetPort, NetProtocols protocol)
        {
            // IsConnected only returns to false through SocketDisconnected, so properties can
            // change only after a disconnect.
            if (IsConnected) throw new InvalidOperationException("Cannot update client properties while client is still connected.");

            Target = target;
            TargetPort = targetPort;
            Protocol = protocol;
        }
        /// <summary>
        /// OnSocketConnect raises an event to notify a client when the socket is connected. It is called every time
        /// https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/events/#subscribe-to-and-unsubscribe-from-events
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        protected void SocketConnected(string ip, int port)
        {
            // State is updated before the event fires, so subscribers already see IsConnected
            // true.
            IsConnected = true;
            DisconnectInvoked = false;
            Log.Information("TCP connection established with host: {Ip}:{Port}", ip, port);
            OnSocketConnect?.Invoke(ip, port);
        }

        /// <summary>
        /// OnSocketDisconnect is the event called when the socket is closed
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        protected void SocketDisconnected(string ip, int port, bool reconnect)
        {
            // Subscribers are notified before any reconnect starts; the reconnect then runs on a
            // new background thread, so this call returns without waiting for it.
            IsConnected = false;
            DisconnectInvoked = true;
            Log.Warning("Client Disconnected at {Ip}:{Port}", ip, port);
            OnSocketDisconnect?.Invoke(ip, port);
            // Attempt to reconnect if configured.
            if (!reconnect) return;
            Log.Warning("Attempting socket reconnection @ {Ip}:{Port}", ip, port);
            BeginWaitForConnection();
        }

        /// <summary>
        /// Any result outside these four codes counts as a lost connection. For example,
        /// SocketError.ConnectionReset leads to SocketDisconnected with reconnect enabled, while
        /// Success or InProgress does nothing.
        /// </summary>
        protected void CheckSocketDisconnection(SocketError socketError)
        {
            // The connection has been terminated, probably by the server. Close the socket.
            if (socketError != SocketError.Success 
                && socketError != SocketError.InProgress 
                && socketError != SocketError.AlreadyInProgress
                && socketError != SocketError.IsConnected)
                SocketDisconnected(Target, TargetPort, true);
        }

        /// <summary>
        /// bool blocking a call to this method is blocking if this is set. Default is not blocking
        /// int connectionTimeout specifies the CONNECT timeout for Synchronous calls in milliseconds. If out of time the call times out. Default is -1, timeout never expires
        /// </summary>
        /// <param name="blocking"></param>
        /// <param name="connectionTimeout"></param>
        public void Connect(bool blocking = false, int connectionTimeout = -1)
        {
            // Clearing the flag keeps an earlier AbortPendingOperations or Disconnect from
            // stopping the attempts started here.
            ConnectionTimeout = connectionTimeout;
            isTerminated = false;

            switch (Protocol)
            {
                case NetProtocols.TCP:
                    // A port of 0 is treated as unset.
                    if (string.IsNullOrEmpty(Target) || TargetPort == 0) throw new InvalidOperationException("Hostname/Port not initialized.");
                    // Blocking makes one synchronous attempt on the caller's thread; non-blocking
                    // returns at once and leaves the connect loop running on a background thread.
                    if (blocking)
                        TcpConnect();
                    else BeginWaitForConnection();

                    break;
                case NetProtocols.UDP:
                    throw new NotImplementedException("UDP not implemented. Contact galmeZa Software Team for support.");
                case NetProtocols.NotDefined:
                    throw new InvalidOperationException("Protocol not defined. Select a protocol before connecting.");
                default:
                    throw new InvalidOperationException("Eth Protocol not defined.");
            }
        }

        private void BeginWaitForConnection()
        {
            // A background thread does not keep the process alive at shutdown.
            ReconnectionThread = new Thread(() => WaitForConnection()) { IsBackground = true };
            ReconnectionThread.Start();
        }

        private void WaitForConnection()
        {
            // Exceptions from the loop, including the wrapped one from BeginTcpConnect, end here
            // and are logged, because an unhandled exception on this thread would terminate the
            // process.
            try
            {
                switch (Protocol)
                {
                    case NetProtocols.TCP:
                        WaitForTcpConnection(ConnectionTimeout);
                        break;
                    case NetProtocols.UDP:
                        throw new NotImplementedException("UDP not implemented. Contact galmeZa Software Team for support.");
                    case NetProtocols.NotDefined:
                        throw new InvalidOperationException("Protocol not defined. Select a protocol before connecting.");
                    default:
                        throw new InvalidOperationException("Eth Protocol not defined");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not reconnect socket: {Target}:{TargetPort}", Target, TargetPort);
            }
        }

        /// <summary>
        /// Stops connection opening when called.
        /// </summary>
        public void AbortPendingOperations()
        {
            // The loops check the flag only at the top of each pass, so an attempt already in
            // progress still completes.
            isTerminated = true;
        }

        /// https://en.wikipedia.org/wiki/Transmission_Control_Protocol#Connection_establishment
        private void WaitForTcpConnection()
        {
            // Worked trace: passes run with i at 5, 4, 3, 2, 1 and 0. On the sixth failed pass,
            // i-- sees 0 and breaks, leaving i at -1, so the log below reports expired retries. A
            // loop ended by connection or termination skips the break instead.
            var i = 5; // arbitrary number for reconnect tries, this is a try to keep trying per thread basis
            while (!IsConnected && !isTerminated)
            {
                // Resetting before the attempt makes WaitOne block until this attempt's own
                // callback runs.
                ConnectionHandleEvent.Reset();
                BeginTcpConnect();
                ConnectionHandleEvent.WaitOne();
                // A failed client is closed before the next pass replaces it.
                if (!TCPclient.Connected) TCPclient.Close();
                if (i-- <= 0) break;
            }

            if (i <= 0 && !IsConnected)
                Log.Error("TCP Client @ {Target}:{TargetPort} open retries expired.", Target, TargetPort);
        }
        private void TcpConnect()
        {
            //Connect to host
            try
            {
                // This constructor connects synchronously and throws on failure, so a failed
                // blocking connect falls into the catch and switches to the background retry loop.
                TCPclient = new TcpClient(Target, TargetPort);
                if (TCPclient.Connected == false)
                {
                    Log.Error("Tcp Client @ {Target}:{TargetPort} could not connect.", Target, TargetPort);
                    return;
                }

                TCPclient.ReceiveTimeout = ReadTimeout;
                SocketConnected(Target, TargetPort);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Tcp connect error.");
                BeginWaitForConnection();
            }
        }

        private void BeginTcpConnect()
        {
            try
            {
                TCPclient = new TcpClient();
                Log.Information("Opening connection with host @ {Target}:{TargetPort}", Target, TargetPort);
                // The client is passed as the async state, so the callback completes the attempt
                // on this exact instance even if the field is replaced later.
                TCPclient.BeginConnect(Target, TargetPort, TcpConnectCallback, TCPclient);
                TCPclient.ReceiveTimeout = ReadTimeout;
            }
            catch (Exception e)
            {
                // Inside the retry loop this exception leaves WaitForTcpConnection and ends the
                // loop in WaitForConnection's catch.
                throw new Exception("BeginConnection SocketException: " + e.Message, e);
            }
        }

        private void TcpConnectCallback(IAsyncResult ar)
        {
            // Retrieve the client connection handle from the async state object
            var clientHandle = (TcpClient)ar.AsyncState;

            // Finish the async. operation
            try
            {
                // EndConnect rethrows any error from the attempt; catching it here ensures the
                // event below is still set.
                clientHandle.EndConnect(ar);
            }
            catch (SocketException e)
            {
                // A socket error prevented the connection from completing. Please see the error code for more details.
                Log.Error(e, "A socket error occurred during connection @ {Target}:{TargetPort}", Target, TargetPort);
            }
            catch (Exception e)
            {
                Log.Error(e, "Client could not connect @ {Target}:{TargetPort}", Target, TargetPort);
            }

            // Success is decided by Connected rather than by whether an exception occurred.
            if (clientHandle != null && clientHandle.Client != null)
            {
                if (clientHandle.Connected)
                {
                    TCPclient.ReceiveTimeout = ReadTimeout;
                    SocketConnected(Target, TargetPort);
                }
            }
            else Log.Error("Client handler is null @ {Target}:{TargetPort}, socket closed?", Target, TargetPort);

            // Always set, whatever the outcome; otherwise WaitOne in the retry loop would block
            // forever.
            ConnectionHandleEvent.Set();
        }

        /// <summary>
        /// Activates a thread-blocking attempt to open target for a fixed timeout.
        /// If timeout is achieved, abort attempt.
        /// Alt: https://stackoverflow.com/a/18613811
        /// </summary>
        private void WaitForTcpConnection(int timeoutMs)
        {
            // The default of -1 takes this branch.
            if (timeoutMs <= 0)
            {
                WaitForTcpConnection();
                return;
            }

            var completed = false;

            // Unlike the retry-capped loop, this one has no attempt limit and runs until it
            // connects or isTerminated is set.
            while (!IsConnected && !isTerminated)
            {
                TCPclient = new TcpClient();
                Log.Information("Opening connection with host @ {Target}:{TargetPort}", Target, TargetPort);
                try
                {
                    // Wait returns false when the attempt has not finished within timeoutMs; a
                    // faulted task throws from Wait instead.
                    completed = TCPclient.ConnectAsync(Target, TargetPort).Wait(timeoutMs);
                    Log.Debug("Connection task success: {Flag}", completed);
                }
                catch (SocketException e)
                {
                    Log.Error(e, "A socket error occurred during connection @ {Target}:{TargetPort}", Target, TargetPort);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Client could not connect @ {Target}:{TargetPort}", Target, TargetPort);
                }

                // Both checks are needed, because a timed-out wait leaves completed false even if
                // the socket connects later.
                if (completed && TCPclient.Connected)
                {
                    TCPclient.ReceiveTimeout = ReadTimeout;
                    SocketConnected(Target, TargetPort);
                }
                // A client left over from a timed-out or failed pass is closed before the next
                // pass replaces it.
                if (!TCPclient.Connected) TCPclient.Close();
            }
        }

        /// <summary>
        /// Closes whichever clients exist and raises the disconnect event without reconnecting. It
        /// then sets isTerminated to stop any running connect loop, and always returns 1.
        /// </summary>
        public int Disconnect()
        {
            if (TCPclient != null)
            {
                TCPclient.Close();
                Log.Information("TCP connection closed @ {Target}:{TargetPort}.", Target, TargetPort);
            }

            if (UDPclient != null)
            {
                UDPclient.Close();
                Log.Information("UDP connection closed @ port {LocalPort}.", LocalPort);
            }
            SocketDisconnected(Target, TargetPort, false);
            isTerminated = true;

            return 1;
        }
    }
}
