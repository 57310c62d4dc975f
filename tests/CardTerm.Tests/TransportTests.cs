/*
 * Drives SendTCP and SendUSB against a peer stream the test controls. For tcp the peer is a
 * TcpListener; for usb it is a socat pseudo-terminal pair linked as COM41 and TERM41. Messages
 * raised through OnMessageCallback go into poruke and are taken one at a time by Sledeca, while
 * Procitaj reads from the peer; both give up after 5 seconds. The main test walks one exchange in
 * order: request bytes, ACK, a framed reply, three bad frames, a cancel, a second request on the
 * same instance, and finally the log contents.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CardTerm;
using Xunit;

namespace CardTerm.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own queue.
        /// </summary>
        readonly BlockingCollection<Odgovor> poruke = new();

        Odgovor Sledeca()
        {
            // Fails with "nema poruke" after 5 s instead of blocking the run.
            Assert.True(poruke.TryTake(out var odg, 5000), "nema poruke");
            return odg;
        }

        /// <summary>
        /// A port on 127.0.0.1 that nothing listens on.
        /// </summary>
        public static int SlobodanPort()
        {
            // Port 0 lets the system choose a free port; stopping the listener releases it for the
            // caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static byte[] Procitaj(Stream s, int n)
        {
            var b = new byte[n];
            // ReadExactly runs on a task, so a peer that never receives n bytes fails the
            // assertion after 5 s instead of hanging.
            Assert.True(Task.Run(() => s.ReadExactly(b)).Wait(5000), "peer nije dobio " + n + " bajtova");
            return b;
        }

        static byte[] Okvir(string telo)
        {
            var bajtovi = Encoding.ASCII.GetBytes(telo + (char)3);
            // A single STX, the form the Terminal program sends and the transport must accept.
            return [2, .. bajtovi, Ingenico.IzracunajLRC(bajtovi)];
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("usb")]
        public void Transport_SaljeZahtevCitaOkvireIOdgovaraAckNak(string vrsta)
        {
            var zahtev = new PaySpot().GenZahtev(1, 1, 1250, 0, 941, "", 0);
            string log = Path.GetTempFileName();
            IComm comm = vrsta == "tcp" ? new SendTCP() : new SendUSB();
            comm.OnMessageCallback += poruke.Add;
            Process socat = null;
            TcpListener listener = null;
            Stream peer;
            if (vrsta == "tcp")
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // The listener is already started, so the transport's connection waits in the
                // backlog until AcceptTcpClient below.
                comm.Send2Pos(zahtev, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0, "", log);
                peer = listener.AcceptTcpClient().GetStream();
            }
            else
            {
                // Old links are removed so that the wait loop only sees the ones socat makes.
                File.Delete("COM41");
                File.Delete("TERM41");
                socat = Process.Start("socat", "pty,raw,echo=0,link=COM41 pty,raw,echo=0,link=TERM41");
                // Polls for both links for up to 100 × 50 ms = 5 s.
                for (int i = 0; i < 100 && !(File.Exists("COM41") && File.Exists("TERM41")); i++) Thread.Sleep(50);
                peer = new FileStream("TERM41", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                // Port 41 with no address goes with the COM41 link made above; the options here
                // are "8,e,1".
                comm.Send2Pos(zahtev, "", 41, 9600, "8,e,1", log);
            }
            try
            {
                // The peer must receive the request bytes unchanged.
                Assert.Equal(zahtev, Procitaj(peer, zahtev.Length));

                peer.Write([0x06]);
                // A lone ACK byte is reported as ErrNumber "01".
                Assert.Equal("01", Sledeca().ErrNumber);

                peer.Write(Okvir("20010000Ubacite karticu"));
                var odg = Sledeca();
                // A good frame is reported as "00", with the body stripped of STX, ETX and LRC,
                // and the transport answers it with ACK.
                Assert.Equal(("00", "20010000Ubacite karticu"), (odg.ErrNumber, odg.Message));
                Assert.Equal(new byte[] { 0x06 }, Procitaj(peer, 1));

                // Each bad LRC is NAKed; "98" comes from the third on.
                var los = Okvir("20010000");
                // Flipping every bit of the LRC makes the frame fail the check.
                los[^1] ^= 0xFF;
                for (int i = 0; i < 3; i++)
                {
                    peer.Write(los);
                    Assert.Equal(new byte[] { 0x15 }, Procitaj(peer, 1));
                }
                // Three NAKs produce a single "98" message, and nothing else is queued, including
                // no message for the bad frames themselves.
                Assert.Equal("98", Sledeca().ErrNumber);
                Assert.Empty(poruke);

                var cancel = new PaySpot().GenCancel();
                comm.CancelTransaction(cancel);
                // The cancel bytes reach the peer unchanged.
                Assert.Equal(cancel, Procitaj(peer, cancel.Length));

                // A second request on the same instance releases the earlier connection or port and
                // counts NAKs anew, so one NAK after the three bad LRCs is no refusal.
                if (vrsta == "tcp")
                {
                    comm.Send2Pos(zahtev, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0, "", log);
                    using (var stari = peer)
                    {
                        peer = listener.AcceptTcpClient().GetStream();
                        // A read that returns 0 shows the transport closed the first connection.
                        var kraj = Task.Run(() => stari.Read(new byte[1]));
                        Assert.True(kraj.Wait(5000) && kraj.Result == 0, "stara veza nije zatvorena");
                    }
                }
                else
                {
                    comm.Send2Pos(zahtev, "", 41, 9600, "8,n,1", log);
                    // COM41 links to a pts device. Exactly one open descriptor of this process
                    // pointing there shows the first port handle was released.
                    string pts = new FileInfo("COM41").LinkTarget;
                    Assert.Single(Directory.GetFiles("/proc/self/fd"), f => new FileInfo(f).LinkTarget == pts);
                }
                Assert.Equal(zahtev, Procitaj(peer, zahtev.Length));
                // A NAK followed by an ACK: after the fresh count, one NAK is no refusal, and the
                // ACK still gives "01".
                peer.Write([0x15, 0x06]);
                Assert.Equal("01", Sledeca().ErrNumber);

                if (vrsta == "tcp")
                {
                    peer.Close();
                    // Closing the peer side of a TCP connection is reported as "99".
                    Assert.Equal("99", Sledeca().ErrNumber);
                }
                // The log must hold the sent request, the received ACK, the frame body and a sent
                // NAK, in these forms.
                string zapis = File.ReadAllText(log);
                Assert.Contains("> TX: " + Encoding.ASCII.GetString(zahtev), zapis);
                Assert.Contains("< RX: ACK", zapis);
                Assert.Contains("DATA=[20010000Ubacite karticu]", zapis);
                Assert.Contains("> TX: NAK", zapis);
            }
            finally
            {
                // Runs even when an assertion fails, so socat and the listener don't outlive the
                // test.
                comm.Disconnect();
                peer.Dispose();
                listener?.Stop();
                socat?.Kill();
            }
        }

        [Fact]
        public void Transport_OdbijenaVezaINepostojeciPortDaju99()
        {
            int port = SlobodanPort();
            var tcp = new SendTCP();
            tcp.OnMessageCallback += poruke.Add;
            // Nothing listens on this port, so the refused connection is expected as a "99"
            // message through the callback. Port 97 has no COM97 link, so the serial transport is
            // expected to report "99" too.
            tcp.Send2Pos(new byte[] { 1 }, "127.0.0.1", port, 0, "", "");
            Assert.Equal("99", Sledeca().ErrNumber);

            var usb = new SendUSB();
            usb.OnMessageCallback += poruke.Add;
            usb.Send2Pos(new byte[] { 1 }, "", 97, 9600, "8,n,1", "");
            Assert.Equal("99", Sledeca().ErrNumber);
        }
    }
}
