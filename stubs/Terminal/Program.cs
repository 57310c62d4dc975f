// Stand-in for a card payment terminal, so that CardTerm can be tried without the device. It
// answers each request with an interim "20" reply and, after a pause, an approved "10" reply built
// from the request with a fixed test card; a cancel during the pause gets a "23" status reply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CardTerm.Terminal
{
    class Program
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const char FS = (char)28;
        static int pauza = 2000;
        static int crn = 0;

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Terminal <port> | <pty> [pauza ms]");
                return;
            }
            if (args.Length > 1) pauza = int.Parse(args[1]);
            if (int.TryParse(args[0], out int port))
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Console.WriteLine($"Terminal na 127.0.0.1:{port}");
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    Serve(client.GetStream());
                }
            }
            Console.WriteLine($"Terminal na {args[0]}");
            using var pty = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            Serve(pty);
        }

        static void Serve(Stream s)
        {
            var zahtevi = new BlockingCollection<string>();
            new Thread(() => Citaj(s, zahtevi)) { IsBackground = true }.Start();
            try
            {
                foreach (var zahtev in zahtevi.GetConsumingEnumerable())
                {
                    Console.WriteLine("< " + zahtev);
                    // A cancel with no transaction running has nothing to stop.
                    if (zahtev.StartsWith("23")) continue;
                    // Mellon's text has no header; its transaction code follows "/T".
                    bool mellon = zahtev.StartsWith("*");
                    string glava = "10" + (mellon ? "01000000" + zahtev.Split("/T")[1].Substring(0, 2) : zahtev.Substring(2, 10));
                    string iznos = mellon ? zahtev.Split("/F")[1].Split(':')[0] : zahtev.Split(FS)[1];
                    Posalji(s, "20" + glava.Substring(2, 6) + "Ubacite karticu");
                    if (zahtevi.TryTake(out string prekid, pauza) && prekid.StartsWith("23"))
                    {
                        Posalji(s, "23" + glava.Substring(2, 6) + "Transakcija prekinuta");
                        continue;
                    }
                    Posalji(s, Odgovor10(glava, iznos));
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// The "10" reply at the header offsets and field numbers that GenOdgovor reads.
        /// </summary>
        static string Odgovor10(string glava, string iznos)
        {
            var polja = new string[35];
            Array.Fill(polja, "");
            var sada = DateTime.Now;
            crn++;
            polja[0] = glava + "01" + crn.ToString("D6") + "0001";
            polja[1] = iznos;
            polja[6] = "4111111111111111";
            polja[7] = "2812";
            polja[10] = "VISA";
            polja[11] = sada.ToString("dd.MM.yyyy");
            polja[12] = sada.ToString("HH:mm:ss");
            polja[13] = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            polja[20] = "ODOBRENO";
            polja[23] = "8407A0000000031010" + "95050000008000" + "9F120456495341" + "9F2608" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) + "9F270140" + "9F34031E0300";
            polja[24] = "1";
            polja[28] = "T0000001";
            polja[29] = "M000000000001";
            polja[34] = sada.ToString("yyMMdd") + crn.ToString("D6");
            return string.Join(FS, polja);
        }

        /// <summary>
        /// Reads framed requests (one or two STX, body, ETX, LRC) and Mellon's text ('*' to "/M"),
        /// answers ACK or NAK and drops the cash register's own ACKs.
        /// </summary>
        static void Citaj(Stream s, BlockingCollection<string> zahtevi)
        {
            try
            {
                int b;
                while ((b = s.ReadByte()) >= 0)
                {
                    if (b == '*')
                    {
                        var tekst = new StringBuilder("*");
                        while (!tekst.ToString().EndsWith("/M") && (b = s.ReadByte()) >= 0) tekst.Append((char)b);
                        Potvrdi(s, ACK);
                        zahtevi.Add(tekst.ToString());
                    }
                    else if (b == STX)
                    {
                        var telo = new List<byte>();
                        while ((b = s.ReadByte()) == STX) { }
                        for (; b >= 0 && b != ETX; b = s.ReadByte()) telo.Add((byte)b);
                        telo.Add(ETX);
                        if (s.ReadByte() != Ingenico.IzracunajLRC(telo.ToArray()))
                        {
                            Potvrdi(s, NAK);
                            continue;
                        }
                        Potvrdi(s, ACK);
                        zahtevi.Add(Encoding.ASCII.GetString(telo.ToArray(), 0, telo.Count - 1));
                    }
                }
            }
            catch (IOException)
            {
            }
            zahtevi.CompleteAdding();
        }

        static void Potvrdi(Stream s, byte b)
        {
            lock (s) s.WriteByte(b);
        }

        /// <summary>
        /// One STX, the body, ETX and the LRC over body and ETX.
        /// </summary>
        static void Posalji(Stream s, string telo)
        {
            byte[] bajtovi = Encoding.ASCII.GetBytes(telo + (char)ETX);
            lock (s) s.Write([STX, .. bajtovi, Ingenico.IzracunajLRC(bajtovi)]);
            Console.WriteLine("> " + telo);
        }
    }
}
