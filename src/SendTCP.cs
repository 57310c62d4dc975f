/*
 * Carries framed messages to a terminal over TCP and reports every result through
 * OnMessageCallback. Send2Pos closes any earlier session, connects, starts ListenForResponses on a
 * background task and then writes the request. The listener appends received bytes to
 * receiveBuffer and calls ParseMessages. ParseMessages turns lone ACK and NAK bytes into status
 * events and cuts STX…ETX+LRC frames for HandleTcpFrame, which checks the LRC, answers ACK or NAK
 * and passes the payload on. receiveBuffer and acktry are used by the listener and reset by
 * Send2Pos; callbacks for received data run on the listener's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CardTerm
{
    public class SendTCP : IDisposable, IComm
    {
        private const byte STX = 0x02; 
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private TcpClient _client;
        private NetworkStream _stream;
        private CancellationTokenSource _cts;
        private Task _listenTask;
        private List<byte> receiveBuffer = new List<byte>();
        /// <summary>
        /// Counts consecutive NAKs and bad checksums; it is shared by both, and reset when a good
        /// frame arrives or a new request is sent.
        /// </summary>
        private int acktry = 0;
        const int MaxBufferSize = 8192;

        public event Action<Odgovor> OnMessageCallback;
        public bool Log = false;
        public string LogFile = "";
        /// <summary>
        /// False while no client exists, as before the first Send2Pos.
        /// </summary>
        public bool IsConnected => _client?.Connected ?? false;

        /// <summary>
        /// Connects to a TCP terminal, sends initial request, and starts listening for incoming responses.
        /// </summary>
        public void Send2Pos(byte[] request, string ipadress, int port,int speed, string Options, string LogFile)
        {
            try
            {
                // A non-empty LogFile turns logging on, and it stays on for later calls even if
                // they pass an empty LogFile.
                if (!string.IsNullOrEmpty(LogFile)){
                    this.LogFile = LogFile;
                    Log = true;
                }
                // A connection left open by an earlier request is closed first; its unread bytes
                // and its NAK count do not carry over.
                Disconnect();
                receiveBuffer.Clear();
                acktry = 0;
                _client = new TcpClient();
                _client.Connect(ipadress, port);
                _stream = _client.GetStream();

                _cts = new CancellationTokenSource();
                // The listener starts before the request is written, so it is already reading when
                // the terminal answers.
                _listenTask = Task.Run(() => ListenForResponses(_cts.Token));
                // Blocks the caller until the write finishes. A connect or write failure lands in
                // the catch below and is reported as ErrNumber "99" instead of being thrown.
                SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                OnMessageCallback?.Invoke(new Odgovor { Message = ex.Message, ErrNumber = "99" });
            }

        }

        /// <summary>
        /// Sends a raw byte message over the TCP stream.
        /// </summary>
        public async Task SendAsync(byte[] message)
        {
            // Without an open connection, nothing is written and the failure is reported as "98"
            // rather than thrown.
            if (_stream == null || _client == null || !_client.Connected)
            {
                OnMessageCallback?.Invoke(new Odgovor { Message = "Neuspela konekcija", ErrNumber = "98" });
                return;
            }
            // Logged before the write: the reply is logged from the listener thread, and a later
            // append from here would write over its line.
            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: {System.Text.Encoding.ASCII.GetString(message, 0, message.Length)}\n");
            await _stream.WriteAsync(message, 0, message.Length);

        }
        /// <summary>
        /// Writes the given cancel bytes on the current connection and blocks until done; with no
        /// connection, SendAsync reports "98".
        /// </summary>
        public void CancelTransaction(byte[] request)
        {
            SendAsync(request).GetAwaiter().GetResult();
        }


        private async Task ListenForResponses(CancellationToken token)
        {
            byte[] buffer = new byte[1024];

            try
            {
                while (!token.IsCancellationRequested && _client != null && _client.Connected && _stream != null)
                {
                    // Reads up to 1024 bytes at a time. A frame may arrive split over several
                    // reads, or several frames in one read, so bytes are collected in
                    // receiveBuffer before parsing.
                    int bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length, token);

                    // Zero bytes means the remote side closed the connection; this is reported as
                    // "99" and listening stops.
                    if (bytesRead == 0)
                    {
                        OnMessageCallback?.Invoke(new Odgovor { Message = "TCP konekcija je zatvorena od strane uređaja.", ErrNumber = "99" });
                        break;
                    }
                    for (int i = 0; i < bytesRead; i++)
                    {
                        receiveBuffer.Add(buffer[i]);
                    }
                    ParseMessages();
                }
            }
            catch (OperationCanceledException)
            {
                // graceful shutdown
            }
            catch (Exception ex)
            {
                OnMessageCallback?.Invoke(new Odgovor { Message = ex.Message, ErrNumber = "99" });
            }
        }
        private void ParseMessages()
        {
            while (receiveBuffer.Count > 0)
            {
                // Past 8192 bytes, the whole buffer is dropped, including any partial frame.
                if (receiveBuffer.Count > MaxBufferSize)
                {
                    if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: Buffer overflow, clearing buffer\n");
                    receiveBuffer.Clear();
                    break;
                }
                // Bytes before an STX are taken one at a time: ACK raises a "01" event, NAK counts
                // toward the limit, and anything else is only logged.
                if (receiveBuffer[0] != STX)
                {
                    var ack = receiveBuffer[0];
                    receiveBuffer.RemoveAt(0);
                    switch (ack)
                    { 
                        case ACK:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: ACK\n");
                            OnMessageCallback?.Invoke(new Odgovor { Message = "Potvrđen prijem", ErrNumber = "01" });
                            break;
                        case NAK:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: NAK\n");
                            acktry++;
                            // From the third NAK in a row onward, each further NAK raises "99"
                            // again.
                            if (acktry > 2)
                            {
                                OnMessageCallback?.Invoke(new Odgovor { Message = "Odbijen zahtev", ErrNumber = "99" });
                            }
                            break;
                        default:
                            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: Ignored byte {ack:X2}\n");
                            break;
                    }
                    continue;
                }

                // STX found — look for ETX
                int etxIndex = receiveBuffer.IndexOf(ETX, 1);
                if (etxIndex < 0) break; // ETX not found — wait for more data

                // Ensure LRC is also present after ETX
                if (receiveBuffer.Count <= etxIndex + 1)
                    break;

                // For 02 41 42 03 00, ETX sits at index 3, so the frame is 5 bytes and the loop
                // continues with whatever follows. The first 0x03 after STX always ends the frame.
                int frameLength = etxIndex + 2; // STX ... ETX + LRC
                var frame = receiveBuffer.Take(frameLength).ToArray();
                receiveBuffer.RemoveRange(0, frameLength);

                HandleTcpFrame(frame);
            }
        }

        /// <summary>
        /// Handles raw incoming frame bytes including LRC and message content.
        /// </summary>
        private void HandleTcpFrame(byte[] frame)
        {
            // The LRC is the XOR of every byte after STX up to and including ETX. For 02 41 42 03
            // that is 41^42^03 = 00, which must match the last byte.
            byte receivedLRC = frame[frame.Length - 1];
            byte calcLRC = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                calcLRC ^= frame[i];
            }
            string hex = BitConverter.ToString(frame);
            // For the example frame, data is "AB".
            string data = System.Text.Encoding.ASCII.GetString(frame, 1, frame.Length - 3); // exclude STX, ETX and LRC;

            if (Log)
            {
                File.AppendAllText(LogFile, $"{DateTime.Now:O} < RX: {hex} | LRC recv={receivedLRC:X2}, calc={calcLRC:X2} | DATA=[{data}]\n");
            }
            // A good frame clears the count and is acknowledged before its payload goes out as
            // "00". A bad one gets a NAK every time, but "98" is raised only from the third in a
            // row.
            if (receivedLRC == calcLRC)
            {
                acktry = 0;
                SendACK();
                OnMessageCallback?.Invoke(new Odgovor { Message = data, ErrNumber = "00" });
            }
            else
            {
                SendNAK();
                acktry++;
                if (acktry > 2)
                {
                    OnMessageCallback?.Invoke(new Odgovor { Message = $"Neispravan LRC: očekivan {calcLRC:X2}, primljen {receivedLRC:X2}", ErrNumber = "98" });
                }
            }
        }


        private void SendACK() {
            _stream?.WriteByte(ACK);
            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: ACK\n");

        }

        private void SendNAK() { 
            _stream?.WriteByte(NAK);
            if (Log) File.AppendAllText(LogFile, $"{DateTime.Now:O} > TX: NAK\n");

        }

        /// <summary>
        /// Disconnects the TCP session and cancels any listening.
        /// </summary>
        public void Disconnect()
        {
            // The listener's token is cancelled before the stream and client are closed. The
            // fields keep their objects, and Dispose releases them later.
            _cts?.Cancel();
            _stream?.Close();
            _client?.Close();
        }

        public void Dispose()
        {
            Disconnect();
            _stream?.Dispose();
            _client?.Dispose();
            _cts?.Dispose();
        }
    }
}
