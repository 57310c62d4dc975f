/*
 * Builds the ASCII request for one terminal protocol and reads its replies into Odgovor results.
 * GenZahtev writes slash-tagged fields holding the amount, the currency and a transaction code
 * chosen from komanda, and returns the bytes with no framing. GenOdgovor splits a reply on 0x1C
 * and branches on its first two characters. For a transaction reply it fills status, amount,
 * reference and a receipt from fixed field positions. WhileUslov separates replies starting "20"
 * or "25" from all others.
 */
using System;
using System.Text;

namespace CardTerm
{
    public class Mellon
    {
        /// <summary>
        /// Only iznos, valuta and komanda reach the message; uuid, dodiznos, crid1 and print are
        /// taken but not used.
        /// </summary>
        public byte[] GenZahtev(int uuid, int komanda, long iznos, long dodiznos, uint valuta, string crid1, int print)
        {
            StringBuilder sb = new();
            sb.Append('*');
            sb.Append("ECR");//Sender (3)
            sb.Append("01");//Version (2)
            sb.Append("01");//Counter
            sb.Append("A");//User Interface Language (1)
            sb.Append("/S");//get status
            sb.Append("/F");//transaction request
            // With iznos 1250 and valuta 7, this line and the next three give "/F1250:7:2". The
            // amount is not padded, so its width follows its value.
            sb.Append(iznos.ToString());//Ammount (up to 10)
            sb.Append(':');
            sb.Append(valuta.ToString());//Currency ID (3)
            sb.Append(":2");//Currency_id2
            sb.Append("/D");//Display enabled Y/N
            sb.Append("/R");//printing enable
            sb.Append("/H");//header enable
            sb.Append("/T");//Transaction Type
            // The codes the reply header carries: 1 sale "01", 3 void "10", 4 refund "05", 5 "11".
            sb.Append(komanda switch { 1 => "01", 3 => "10", 4 => "05", 5 => "11", _ => "" });
            sb.Append("/G");//Additional data
            sb.Append(":0:0:0:0");
            sb.Append("/M");//retrieve „Last Transaction“ message from terminal            
            string ecrMessage = sb.ToString();
            byte[] encodedMessage = Encoding.ASCII.GetBytes(ecrMessage);
            // Unlike the other protocols, no STX prefix or LRC byte is added.
            return encodedMessage;
        }
        public Odgovor GenOdgovor(string response, string title1, string title2, string title3, string title4)
        {
            Odgovor odg = new Odgovor();
            // The extra 0x1C adds one empty last part, so Payment below ends with one extra "\r".
            var responseParts = (response + (char)28).Split((char)28);
            switch (response.Substring(0, 2))
            {
                case "10"://ovo je odgovor na transakciju
                    // Characters 12–13 of the first part hold the result. "01" and "02" set Status
                    // to 1; any other code gets a "9" prefix, so "05" becomes "905".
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
                    // These reads are outside the try, so a reply with fewer than 21 parts, or a
                    // non-numeric part 1, throws to the caller instead of returning an Odgovor.
                    odg.Message = responseParts[20];
                    odg.Amount = int.Parse(responseParts[1]);
                    odg.Crn = responseParts[0].Substring(14, 6);
                    foreach (var item in responseParts)
                    {
                        odg.Payment += item + "\r";
                    }

                    // An exception while the receipt is built is caught and dropped. Receipt stays
                    // unset, while the fields set above keep their values.
                    try
                    {
                        // Part 23 is read as TLV data. The 9F27 value picks the label written
                        // before the 9F26 cryptogram, so "80" prints as "ARQC(80)" followed by the
                        // cryptogram.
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
                        // The amount goes to the slip divided by 100m, so 1250 prints as 12.50.
                        // The card number shows as twelve asterisks plus the last four characters
                        // of part 6, and part 24 equal to "1" adds the fixed signature text.
                        odg.Receipt = JsonSlip.GenerateSlip(title1, title2, title3, title4, responseParts[11], responseParts[12], odg.Amount / 100m, txtype, tlv.TryGetValue("84", out var A) ? A : "", responseParts[13], "************" + responseParts[6].Substring(responseParts[6].Length - 4), responseParts[0].Substring(20, 4), odg.Crn, responseParts[34], responseParts[28], responseParts[10], responseParts[29], tlv.TryGetValue("9F12", out var T1) ? JsonSlip.HexToAscii(T1) : "", arqctxt + "(" + arqc + ")" + cryptogram, tlv.TryGetValue("95", out var tvr) ? tvr : "", tlv.TryGetValue("9F34", out var cvm) ? cvm : "", responseParts[7], responseParts[24] == "1" ? "Potpis nije neophodan" : "", responseParts[20]);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case "20"://ovo je prvi odgovor na tek generisan zahtev
                case "25":
                    // The code is the reply's first two characters, and the message is the first
                    // part from character 8 on; a first part shorter than 8 characters throws.
                    odg.ErrNumber = responseParts[0].Substring(0, 2);
                    odg.Message = responseParts[0].Substring(8, responseParts[0].Length - 8);
                    break;
                case "22":
                case "23":
                case "24":
                case "26":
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
            return null;
        }
        public bool WhileUslov(string response)
        {
            // A reply shorter than two characters throws rather than returning false.
            return (response.Substring(0, 2) != "20" && response.Substring(0, 2) != "25");
        }

    }
}
