using System;

namespace CardTerm
{
    /// <summary>
    /// A transport to the terminal (SendTCP, SendUSB).
    /// </summary>
    public interface IComm
    {
        event Action<Odgovor> OnMessageCallback;
        void Send2Pos(byte[] request, string ipadress, int port, int speed, string Options, string LogFile);
        void CancelTransaction(byte[] request);
        void Disconnect();
    }
}
