using System.Net.Sockets;
using System.Text;

namespace GALMEZA.Comm.Sockets
{
    // Warning: omitted field docs (CS1591).
#pragma warning disable 1591


    // State object for reading client port.
    public class StateObject
    {
        // Client socket.
        public Socket workSocket = null;

        // Size of receive buffer.
        public const int BufferSize = 1024;

        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];

        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
