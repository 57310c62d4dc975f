// Stand-in for the RJCP.SerialPortStream package, which the package registry does not serve:
// only the members SendUSB calls, handing the work to System.IO.Ports.
using System;

namespace RJCP.IO.Ports
{
    // In the order of System.IO.Ports.Parity, which the constructor casts to.
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { One, One5, Two }

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream : IDisposable
    {
        private readonly System.IO.Ports.SerialPort port;

        /// <summary>
        /// Raised with this SerialPortStream as sender when bytes arrive.
        /// </summary>
        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public SerialPortStream(string port, int baud, int dataBits, Parity parity, StopBits stopBits)
        {
            this.port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, dataBits,
                stopBits == StopBits.One5 ? System.IO.Ports.StopBits.OnePointFive : stopBits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One);
            this.port.DataReceived += (s, e) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        public int BytesToRead => port.BytesToRead;

        public void Open() => port.Open();

        public void DiscardInBuffer() => port.DiscardInBuffer();

        public void DiscardOutBuffer() => port.DiscardOutBuffer();

        public void Write(byte[] buffer, int offset, int count) => port.Write(buffer, offset, count);

        public int ReadByte() => port.ReadByte();

        public void Close() => port.Close();

        public void Dispose() => port.Dispose();
    }
}
