// The cash register's part: sends one request to the terminal and prints what comes back.
using System;
using System.Threading;
using CardTerm;

namespace CardTerm.Example
{
    class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, whenever an argument is missing or cannot
        /// be parsed.
        /// </summary>
        const string Upotreba = "Example payspot|payten|mellon (tcp <adresa> <port> | usb <COM broj> <brzina> <opcije, npr. 8,n,1>) <komanda 1|3|4|5> <iznos> [crid1] [log]";

        static int Main(string[] args)
        {
            // Held as dynamic so GenZahtev, GenOdgovor, WhileUslov and GenCancel are bound at run
            // time on whichever of the three protocol objects is chosen.
            dynamic protokol;
            IComm comm;
            string adresa = "", opcije = "", crid1, log;
            int port, brzina = 0, komanda;
            long iznos;
            try
            {
                // An unknown protocol or transport name throws FormatException, which the catch
                // below turns into the usage text.
                protokol = args[0] switch { "payspot" => new PaySpot(), "payten" => new PayTen(), "mellon" => new Mellon(), _ => throw new FormatException() };
                comm = args[1] switch { "tcp" => new SendTCP(), "usb" => new SendUSB(), _ => throw new FormatException() };
                // i is the index of the command argument: 4 after "tcp address port", 5 after "usb
                // port speed options".
                int i = 4;
                port = int.Parse(args[3]);
                if (comm is SendUSB)
                {
                    // For usb, args[3] is the speed and args[2] the port number. For example, "usb
                    // 41 9600 8,n,1 1 1250" gives port 41, brzina 9600, options "8,n,1" and the
                    // command taken from args[5].
                    brzina = port;
                    port = int.Parse(args[2]);
                    opcije = args[4];
                    i = 5;
                }
                else
                {
                    adresa = args[2];
                }
                komanda = int.Parse(args[i]);
                iznos = long.Parse(args[i + 1]);
                // Optional arguments that are absent become empty strings instead of index errors.
                crid1 = args.Length > i + 2 ? args[i + 2] : "";
                log = args.Length > i + 3 ? args[i + 3] : "";
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Upotreba);
                return 2;
            }

            // Set once the exchange is over, which releases the wait in Main.
            var kraj = new ManualResetEventSlim();
            comm.OnMessageCallback += odg =>
            {
                Console.WriteLine($"[{odg.ErrNumber}] {odg.Message}");
                // "01" is how the transport reports the terminal's ACK of the request, so the wait
                // goes on.
                if (odg.ErrNumber == "01") return;
                // "00" carries a terminal message in Message. Any other code, such as "98" after
                // repeated bad LRCs or "99" on a connection failure, ends the wait at once.
                if (odg.ErrNumber == "00")
                {
                    Odgovor rez = protokol.GenOdgovor(odg.Message, "PRODAVNICA", "Ulica 1", "11000 Beograd", "PIB 100000001");
                    Console.WriteLine($"Status={rez.Status} ErrNumber={rez.ErrNumber} Message={rez.Message} Amount={rez.Amount} Crn={rez.Crn}");
                    if (rez.Receipt != null) Console.WriteLine(rez.Receipt);
                    // Waits past the interim reply for the transaction reply.
                    if (!protokol.WhileUslov(odg.Message)) return;
                }
                kraj.Set();
            };
            // A line typed on standard input cancels the transaction.
            new Thread(() =>
            {
                // Each line sends one more cancel. End of input returns null and stops the loop.
                while (Console.ReadLine() != null)
                {
                    // Mellon's GenCancel gives null, so no cancel is sent for it.
                    byte[] cancel = protokol.GenCancel();
                    if (cancel != null) comm.CancelTransaction(cancel);
                }
            }) { IsBackground = true }.Start();

            // The handler and the cancel thread are set up before this call, so replies that
            // follow the request find them in place.
            comm.Send2Pos(protokol.GenZahtev(1, komanda, iznos, 0, 941, crid1, 0), adresa, port, brzina, opcije, log);
            // After 60 s without an end it only prints a notice; it still disconnects and returns
            // 0.
            if (!kraj.Wait(TimeSpan.FromSeconds(60))) Console.WriteLine("Isteklo vreme");
            comm.Disconnect();
            return 0;
        }
    }
}
