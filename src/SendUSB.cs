/*
 * Carries framed messages to a terminal over a serial port and reports results through
 * OnMessageCallback. Send2Pos builds port settings from Options, replaces any earlier port, clears
 * stale input and writes the request. SerialPort_DataReceived drains the port into _rxBuffer under
 * _rxLock and calls ProcessReceiveBuffer. That method turns lone ACK and NAK bytes into status
 * events and cuts STX…ETX+LRC frames for HandleFrame, which checks the LRC, writes ACK or NAK on
 * the same port and passes the payload on. Callbacks for received data run inside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RJCP.IO.Ports;
using System.Linq;

namespace CardTerm
{
    public class SendUSB : IDisposable, IComm
    {

        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte FS = 0x1C;

        /// <summary>
        /// Replaced on every Send2Pos; CancelTransaction and Disconnect act on whichever port is
        /// current.
        /// </summary>
        public SerialPortStream serialPort;
        /// <summary>
        /// Keeps the port's event thread and the Clear in Send2Pos from touching _rxBuffer at the
        /// same time.
        /// </summary>
        private readonly object _rxLock = new();
        private readonly List<byte> _rxBuffer = new();
        public bool Log = false;
        public string LogFile = "";
        /// <summary>
        /// Counts NAKs and bad LRCs in a row; a good frame and each Send2Pos reset it.
        /// </summary>
        private int acktry = 0;

        public event Action<Odgovor> OnMessageCallback;

        public void Send2Pos(byte[] request, string ipadress, int port, int speed, string Options, string LogFile)
        {
            try
            {
                if (!string.IsNullOrEmpty(LogFile))
                {
                    this.LogFile = LogFile;
                    Log = true;
                }
                // Each request counts its NAKs and bad LRCs anew.
                acktry = 0;
                Parity pr = Parity.None;
                StopBits sp = StopBits.One;
                int dataBits = 8;
                // Options reads as "dataBits,parity,stopBits", so "8,e,1" gives 8 data bits, even
                // parity and one stop bit, and "5" as the third part means one and a half. Unknown
                // letters keep None and One. Fewer than three parts, or a non-numeric first part,
                // throws and is reported as "99".
                if (!string.IsNullOrEmpty(Options))
                {

                    string[] opcije = Options.ToLower().Split(',');
                    dataBits = int.Parse(opcije[0]);
                    switch (opcije[1])
                    {
                        case "n":
                            pr = Parity.None; break;
                        case "e":
                            pr = Parity.Even; break;
                        case "o":
                            pr = Parity.Odd; break;
                        case "m":
                            pr = Parity.Mark; break;
                        case "s":
                            pr = Parity.Space; break;
                    }
                    switch (opcije[2])
                    {
                        case "1":
                            sp = StopBits.One; break;
                        case "2":
                            sp = StopBits.Two; break;
                        case "5":
                            sp = StopBits.One5; break;
                    }
                }
                // port is the COM number, so 3 opens "COM3"; ipadress is not used. A port left
                // open by an earlier request is released first.
                serialPort?.Dispose();
                serialPort = new SerialPortStream("COM" + port.ToString().Trim(), speed, dataBits, pr, sp);

                // The handler is attached only to the new port; the previous one was disposed
                // above.
                serialPort.DataReceived += SerialPort_DataReceived;
                serialPort.Open();
                // Stale bytes, in the port and in the receive buffer, are cleared before the request
                // goes out, so old data does not mix with the new reply.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                lock (_rxLock) _rxBuffer.Clear();
                if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: {System.Text.Encoding.ASCII.GetString(request, 0, request.Length)}\n");
                serialPort.Write(request, 0, request.Length);
            }
            catch (Exception ex)
            {
                OnMessageCallback?.Invoke(new Odgovor { Message = ex.Message, ErrNumber = "99" });
            }


        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Events from any sender that is not a SerialPortStream are ignored.
            if (sender is not SerialPortStream port) return;

            try
            {
                lock (_rxLock)
                {
                    // Everything available is read byte by byte; ReadByte returns -1 at the end of
                    // the stream, which stops the loop.
                    while (port.BytesToRead > 0)
                    {
                        int b = port.ReadByte();
                        if (b < 0) break;
                        _rxBuffer.Add((byte)b);
                    }

                    ProcessReceiveBuffer(port);
                }
            }
            catch (Exception ex)
            {
                OnMessageCallback?.Invoke(new Odgovor { Message = ex.Message, ErrNumber = "99" });
            }
        }

        private void ProcessReceiveBuffer(SerialPortStream port)
        {
            while (_rxBuffer.Count > 0)
            {
                // Bytes ahead of an STX are removed one by one: ACK raises "01", NAK counts toward
                // the limit, and other bytes are only logged.
                if (_rxBuffer[0] != STX)
                {
                    var ack = _rxBuffer[0];
                    _rxBuffer.RemoveAt(0);
                    switch (ack)
                    {
                        case ACK:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: ACK\n");
                            OnMessageCallback?.Invoke(new Odgovor { Message = "Potvrđen prijem", ErrNumber = "01" });
                            break;
                        case NAK:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: NAK\n");
                            acktry++;
                            // From the third NAK in a row, each further one raises "99".
                            if (acktry > 2)
                            {
                                OnMessageCallback?.Invoke(new Odgovor { Message = "Odbijen zahtev", ErrNumber = "99" });
                            }
                            break;
                        default:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: Ignored byte: {ack:X2}\n");
                            break;
                    }
                    continue; // čekaj STX
                }
                // STX
                int etx = _rxBuffer.IndexOf(ETX, 1);
                if (etx < 0) { break; }
                if (_rxBuffer.Count <= etx + 1) break; // čekaj LRC

                // len spans STX through LRC: for 02 41 42 03 00, etx is 3 and len is 5.
                int len = etx + 2;
                var frame = _rxBuffer.Take(len).ToArray();
                _rxBuffer.RemoveRange(0, len);

                HandleFrame(port, frame);
            }
        }

        private void HandleFrame(SerialPortStream port, byte[] frame)
        {

            byte receivedLRC = frame[frame.Length - 1];
            byte calcLRC = 0;
            // XOR runs over every byte after STX through ETX, so 41^42^03 gives 00 for the
            // example, and it must equal the last byte.
            for (int i = 1; i < frame.Length - 1; i++)
            {
                calcLRC ^= frame[i];
            }
            string hex = BitConverter.ToString(frame);
            string data = System.Text.Encoding.ASCII.GetString(frame, 1, frame.Length - 3); // skip STX, ETX, LRC

            if (Log)
            {
                File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: {hex} | LRC recv={receivedLRC:X2}, calc={calcLRC:X2} | DATA=[{data}]\n");
            }

            // A bad LRC always gets a NAK and its payload is not passed on; "98" is raised only
            // from the third in a row.
            if (calcLRC != receivedLRC)
            {
                port.Write(new[] { NAK }, 0, 1);
                if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: NAK\n");
                acktry++;
                if (acktry > 2)
                {
                    OnMessageCallback?.Invoke(new Odgovor { Message = $"Neispravan LRC (primljen: {receivedLRC:X2}, očekivan: {calcLRC:X2})", ErrNumber = "98" });
                }
                return;
            }
            // A good frame resets the count, is acknowledged, and only then goes out as "00".
            acktry = 0;
            port.Write(new[] { ACK }, 0, 1);
            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: ACK\n");
            OnMessageCallback?.Invoke(new Odgovor { Message = data, ErrNumber = "00" });

        }

        public void CancelTransaction(byte[] request)
        {
            // With no port opened yet, the cancel bytes are dropped without any event.
            if (serialPort != null)
            {
                if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: {System.Text.Encoding.ASCII.GetString(request, 0, request.Length)}\n");
                serialPort.Write(request, 0, request.Length);
            }
        }

        /// <summary>
        /// Closes the port but keeps the object; the next Send2Pos disposes it and opens a new one.
        /// </summary>
        public void Disconnect()
        {
            serialPort?.Close();
        }

        public void Dispose()
        {
            Disconnect();
            serialPort?.Dispose();
        }
    }
}
