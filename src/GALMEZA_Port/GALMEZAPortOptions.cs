/*
 * Holds settings for a GALMEZA port as plain mutable properties. The parameterless constructor
 * gives each of the eight properties a default value, and callers can overwrite any of them before
 * the options are used.
 */
namespace GALMEZA.Comm.GALMEZA_Port
{
    public class GALMEZAPortOptions
    {
        public int Timeout { get; set; }
        public int ACKTimeout { get; set; }
        public int MaxRetries { get; set; }
        public bool WaitAnswer { get; set; }
        public bool UseAddress { get; set; }
        public int Address { get; set; }
        public bool RetransmitBoardMssg { get; set; }
        public bool UseStatusByte { get; set; }

        public GALMEZAPortOptions()
        {
            Timeout = 1000;
            ACKTimeout = 1000;
            MaxRetries = 4;
            WaitAnswer = true;
            UseAddress = true;
            Address = 224;
            RetransmitBoardMssg = false;
            UseStatusByte = true;
        }
    }
}
