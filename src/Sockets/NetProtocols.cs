namespace GALMEZA.Comm.Sockets
{
    // Transport used by ClientConnectionHandler; NotDefined is the default-constructed state.
    public enum NetProtocols
    {
        NotDefined,
        TCP,
        UDP
    }
}
