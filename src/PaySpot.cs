/*
 * Builds framed requests and a cancel frame for one terminal protocol, and reads its replies into
 * Odgovor results. GenZahtev lays out a header holding the request id, the transaction code and
 * the print flag, then the amount, the currency and further 0x1C-separated fields, and ends with
 * ETX. Both builders put two 0x02 bytes in front and append the LRC returned by
 * Ingenico.IzracunajLRC. GenOdgovor branches on a reply's first two characters and reads
 * transaction replies by fixed field positions. WhileUslov separates replies starting "20" or
 * "25".
 */
using System;
using System.IO;
using System.Text;

namespace CardTerm
{

    public class PaySpot
    {
        public byte[] GenZahtev(int uuid, int komanda, long iznos, long dodiznos, uint valuta, string crid1, int print)
        {
            StringBuilder sb = new();
            sb.Append("00");
            // uuid is padded to two digits, so 7 gives "07". A value of 100 or more is written in
            // full and shifts every later header position.
            sb.Append(uuid.ToString().PadLeft(2, '0'));
            sb.Append("00");
            sb.Append("0000");
            // Each listed komanda adds a two-character code; any other adds nothing and leaves the
            // header two characters short.
            switch (komanda)
            {
                case 1:
                    sb.Append("01");
                    break;
                case 3:
                    sb.Append("10");
                    break;
                case 4:
                    sb.Append("05");
                    break;
                case 5:
                    sb.Append("11");//storno
                    break;
            }
            // print is written as its decimal digits, so 0 or 1 takes one position and 10 or more
            // takes two.
            sb.Append(print.ToString().PadLeft(1, '0'));
            sb.Append("00");
            // Only komanda 3 appends crid1, placed right after the header and before the first
            // 0x1C.
            if (komanda == 3)
            {
                sb.Append(crid1);
            }
            // Counting the header as field 0, the amount lands in field 1, "+0" in field 3, valuta
            // in field 4 and "02" in field 15. Every other field stays empty up to ETX.
            sb.Append((char)28);
            sb.Append(iznos.ToString());
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append("+0");
            sb.Append((char)28);
            sb.Append(valuta.ToString());
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append("02");
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)28);
            sb.Append((char)3);
            string ecrMessage = sb.ToString();
            byte[] encodedMessage = System.Text.Encoding.ASCII.GetBytes(ecrMessage);
            // The LRC is computed over the body alone, ETX included. Neither 0x02 byte written
            // below is part of it.
            var lrc = Ingenico.IzracunajLRC(encodedMessage);
            using (var stream = new MemoryStream())
            {
                stream.WriteByte(0x02);
                stream.WriteByte(0x02);
                stream.Write(encodedMessage, 0, encodedMessage.Length);
                stream.WriteByte(lrc);
                encodedMessage = stream.ToArray();
            }

            return encodedMessage;
        }
        public Odgovor GenOdgovor(string response, string title1, string title2, string title3, string title4)
        {
            Odgovor odg = new Odgovor();
            // A response shorter than two characters throws here, before any branch runs.
            switch (response.Substring(0, 2))
            {
                case "10"://ovo je odgovor na transakciju
                    var responseParts = response.Split((char)28);
                    // Characters 12–13 of the first part hold the result. "01" and "02" set Status
                    // to 1; any other code is prefixed with "9", so "05" becomes "905".
                    odg.ErrNumber = responseParts[0].Substring(12, 2);
                    switch (odg.ErrNumber)
                    {
                        case ("01"):
                        case ("02"):
                            odg.Status = 1;
                            break;
                        default:
                            odg.ErrNumber = "9" + odg.ErrNumber;
                            break;
                    }
                    // These reads are outside the try, so fewer than 21 parts, or a non-numeric
                    // part 1, throws to the caller.
                    odg.Message = responseParts[20];
                    odg.Amount = int.Parse(responseParts[1]);
                    odg.Crn = responseParts[0].Substring(14, 6);
                    foreach (var item in responseParts)
                    {
                        odg.Payment += item + "\r";
                    }
                    // Any exception while the receipt is built is caught and dropped. Receipt
                    // stays unset, while status, amount, reference and Payment keep their values.
                    try
                    {
                        var tlv = JsonSlip.ParseTlv(responseParts[23]);
                        var cryptogram = tlv.TryGetValue("9F26", out var a) ? a : "";
                        var arqc = tlv.TryGetValue("9F27", out var q) ? q : "";
                        var arqctxt = "";
                        switch (arqc)
                        {
                            case ("00"): arqctxt = "AAC"; break;
                            case ("40"): arqctxt = "TC"; break;
                            case ("80"): arqctxt = "ARQC"; break;
                        }
                        var txtype = "";
                        switch (responseParts[0].Substring(10, 2))
                        {
                            case ("01"): txtype = "PRODAJA"; break;
                            case ("05"): txtype = "POVRAĆAJ"; break;
                            case ("10"): txtype = "STORNO"; break;
                            case ("11"): txtype = "STORNO"; break;
                        }
                        // The slip gets the amount divided by 100m, so 1250 prints as 12.50. The
                        // card number is masked to twelve asterisks plus the last four characters
                        // of part 6.
                        odg.Receipt = JsonSlip.GenerateSlip(title1, title2, title3, title4, responseParts[11], responseParts[12], odg.Amount / 100m, txtype, tlv.TryGetValue("84", out var A) ? A : "", responseParts[13], "************" + responseParts[6].Substring(responseParts[6].Length - 4), responseParts[0].Substring(20, 4), odg.Crn, responseParts[34], responseParts[28], responseParts[10], responseParts[29], tlv.TryGetValue("9F12", out var T1) ? JsonSlip.HexToAscii(T1) : "", arqctxt + "(" + arqc + ")" + cryptogram, tlv.TryGetValue("95", out var tvr) ? tvr : "", tlv.TryGetValue("9F34", out var cvm) ? cvm : "", responseParts[7], responseParts[24] == "1" ? "Potpis nije neophodan" : "", responseParts[20]);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case "20"://ovo je prvi odgovor na tek generisan zahtev
                case "25":
                    // The message is the whole response from character 8 on, so any 0x1C
                    // separators and later fields stay in it.
                    odg.ErrNumber = response.Substring(0, 2);
                    odg.Message = response.Substring(8, response.Length - 8);
                    break;
                case "22":
                case "23":
                case "24":
                case "26":
                    odg.ErrNumber = "99";
                    odg.Message = response.Substring(8, response.Length - 8);
                    break;
                default:
                    odg.ErrNumber = "99";
                    odg.Message = response;
                    break;
            }
            return odg;

        }

        public byte[] GenCancel()
        {
            // The cancel body is "23" followed by three "00" pairs and ETX. It is framed like a
            // request: two 0x02 bytes, the body, then its LRC.
            StringBuilder sb = new();
            sb.Append("23");
            sb.Append("00");
            sb.Append("00");
            sb.Append("00");
            sb.Append((char)3);
            string ecrMessage = sb.ToString();
            byte[] encodedMessage = System.Text.Encoding.ASCII.GetBytes(ecrMessage);
            var lrc = Ingenico.IzracunajLRC(encodedMessage);
            using (var stream = new MemoryStream())
            {
                stream.WriteByte(0x02);
                stream.WriteByte(0x02);
                stream.Write(encodedMessage, 0, encodedMessage.Length);
                stream.WriteByte(lrc);
                encodedMessage = stream.ToArray();
            }

            return encodedMessage;
        }

        public bool WhileUslov(string response)
        {
            // A response shorter than two characters throws instead of returning.
            return (response.Substring(0, 2) != "20" && response.Substring(0, 2) != "25");
        }

    }
}
