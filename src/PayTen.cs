/*
 * Turns komanda, amount and currency into a framed terminal request, builds a cancel frame, and
 * reads replies into Odgovor results. Each frame is two 0x02 bytes, an ASCII body ending in ETX,
 * and the LRC returned by Ingenico.IzracunajLRC for that body. GenOdgovor splits a reply on 0x1C,
 * branches on its first two characters and, for a transaction reply, takes status, amount,
 * reference and receipt data from fixed part positions. WhileUslov is true for every reply not
 * starting "20" or "25".
 */
using System;
using System.IO;
using System.Text;

namespace CardTerm
{

    public class PayTen
    {
        public byte[] GenZahtev(int uuid, int komanda, long iznos, long dodiznos, uint valuta, string crid1, int print)
        {
            StringBuilder sb = new();
            sb.Append("00");
            // Two-digit padding turns 7 into "07"; from 100 upward the id is written in full, and
            // every later header position moves.
            sb.Append(uuid.ToString().PadLeft(2, '0'));
            sb.Append("00");
            sb.Append("0000");
            // A komanda not listed appends no code, so the header comes out two characters
            // shorter.
            switch (komanda)
            {
                case 1:
                    sb.Append("01");//prodaja
                    break;
                case 3:
                    sb.Append("10");//STORNO
                    break;
                case 4:
                    sb.Append("05");//REFUND
                    break;
                case 5:
                    sb.Append("11");//refund storno
                    break;
            }
            sb.Append(print.ToString().PadLeft(1, '0'));//printanje o/n
            sb.Append("00");//jezik 0-srpski
            if (komanda == 3)
            {
                sb.Append(crid1);//osam zavrsnih cifara poziva na broj za storno
            }
            // With the header as field 0, the amount is field 1, "+0" field 3, valuta field 4 and
            // "02" field 15. The remaining fields are empty up to ETX.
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
            // The LRC covers the body only, ETX included. The two leading 0x02 bytes are written
            // after it is computed.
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
            // The appended 0x1C yields one empty last part, so a reply of N fields gives N+1
            // parts, and Payment ends with an extra "\r".
            var responseParts = (response + (char)28).Split((char)28);
            switch (response.Substring(0, 2))
            {
                case "10"://ovo je odgovor na transakciju
                    // Characters 12–13 of the first part are the result. "01" and "02" set Status
                    // to 1; any other code is stored with a "9" prefix, for example "03" as "903".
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
                    // A reply with fewer than 21 parts, or a non-numeric part 1, throws here,
                    // outside the try.
                    odg.Message = responseParts[20];
                    odg.Amount = int.Parse(responseParts[1]);
                    odg.Crn = responseParts[0].Substring(14, 6);
                    foreach (var item in responseParts)
                    {
                        odg.Payment += item + "\r";
                    }
                    // Failures while the receipt is built are caught and dropped. Receipt is then
                    // left unset, but the values read above remain.
                    try
                    {
                        // Part 23 is parsed as TLV. The 9F27 value selects the label placed before
                        // the 9F26 cryptogram, so "40" gives "TC(40)" and then the cryptogram.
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
                        // The slip shows the amount divided by 100m, so 995 prints as 9.95. The
                        // card number is twelve asterisks plus the last four characters of part 6.
                        odg.Receipt = JsonSlip.GenerateSlip(title1, title2, title3, title4, responseParts[11], responseParts[12], odg.Amount / 100m, txtype, tlv.TryGetValue("84", out var A) ? A : "", responseParts[13], "************" + responseParts[6].Substring(responseParts[6].Length - 4), responseParts[0].Substring(20, 4), odg.Crn, responseParts[34], responseParts[28], responseParts[10], responseParts[29], tlv.TryGetValue("9F12", out var T1) ? JsonSlip.HexToAscii(T1) : "", arqctxt + "(" + arqc + ")" + cryptogram, tlv.TryGetValue("95", out var tvr) ? tvr : "", tlv.TryGetValue("9F34", out var cvm) ? cvm : "", responseParts[7], responseParts[24] == "1" ? "Potpis nije neophodan" : "", responseParts[20]);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case "20"://ovo je prvi odgovor na tek generisan zahtev
                case "25":
                    // The code is the first two characters, and the message is the first part from
                    // character 8 on; a first part under 8 characters throws.
                    odg.ErrNumber = responseParts[0].Substring(0, 2);
                    odg.Message = responseParts[0].Substring(8, responseParts[0].Length - 8);
                    break;
                case "22":
                case "23":
                case "24":
                case "26":
                    // These codes all become "99", keeping the first part from character 8 on as
                    // the message.
                    odg.ErrNumber = "99";
                    odg.Message = responseParts[0].Substring(8, responseParts[0].Length - 8);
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
            // The cancel body is "23" with three "00" pairs and ETX, framed like a request with
            // two 0x02 bytes and its LRC.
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
            // A response under two characters throws rather than returning a value.
            return (response.Substring(0, 2) != "20" && response.Substring(0, 2) != "25");
        }

    }
}
