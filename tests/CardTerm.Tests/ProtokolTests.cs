/*
 * Checks the three protocol classes through dynamic calls: request frames, Mellon's unframed text,
 * cancel frames, turning replies into Odgovor with a JSON slip, the wait condition and TLV
 * parsing. Odgovor10 builds replies as 35 FS-separated fields, in the layout the Terminal program
 * sends. Okvir builds frames with two STX bytes, then the body, ETX and the XOR LRC, which is the
 * form GenZahtev and GenCancel are expected to return.
 */
using System.Text;
using System.Text.Json;
using CardTerm;
using Xunit;

namespace CardTerm.Tests
{
    public class ProtokolTests
    {
        const char FS = (char)28;
        const string Tlv = "8407A0000000031010" + "95050000008000" + "9F120456495341" + "9F26081122334455667788" + "9F270140" + "9F34031E0300";

        /// <summary>
        /// Any name other than PaySpot or PayTen gives Mellon.
        /// </summary>
        static dynamic Protokol(string ime) => ime switch
        {
            "PaySpot" => new PaySpot(),
            "PayTen" => new PayTen(),
            _ => new Mellon(),
        };

        /// <summary>
        /// A "10" reply with fields 0 to 34, as the terminal sends it.
        /// </summary>
        static string Odgovor10(string rezultat)
        {
            var polja = new string[35];
            Array.Fill(polja, "");
            // Field 0 is the "10" reply code and header, "01", the two-character result code, the
            // CRN "000042" and the batch "0007". The assertions below read Crn and batch from
            // here.
            polja[0] = "1001000000" + "01" + rezultat + "000042" + "0007";
            polja[1] = "1250";
            polja[6] = "4111111111111111";
            polja[7] = "2812";
            polja[10] = "VISA";
            polja[11] = "13.12.2026";
            polja[12] = "14:30:00";
            polja[13] = "A1B2C3";
            polja[20] = "ODOBRENO";
            polja[23] = Tlv;
            polja[24] = "1";
            polja[28] = "T0000001";
            polja[29] = "M000000000001";
            polja[34] = "634712345678";
            return string.Join(FS, polja);
        }

        /// <summary>
        /// Unlike TransportTests.Okvir, this starts with two STX bytes.
        /// </summary>
        static byte[] Okvir(string telo)
        {
            var bajtovi = Encoding.ASCII.GetBytes(telo + (char)3);
            byte lrc = 0;
            foreach (var b in bajtovi) lrc ^= b;
            return new byte[] { 2, 2 }.Concat(bajtovi).Append(lrc).ToArray();
        }

        [Theory]
        [InlineData("PaySpot", 1, "01", "")]
        [InlineData("PaySpot", 3, "10", "12345678")]
        [InlineData("PayTen", 4, "05", "")]
        [InlineData("PayTen", 5, "11", "")]
        [InlineData("PayTen", 3, "10", "12345678")]
        public void GenZahtev_GradiOkvirSaZaglavljemIPoljima(string ime, int komanda, string kod, string crid1)
        {
            // The same crid1 is passed in every case, but the expected body holds it only where
            // the data row gives it (command 3).
            byte[] zahtev = Protokol(ime).GenZahtev(1, komanda, 1250L, 0L, 941u, "12345678", 0);

            // Expected body: "0001000000", the two-digit code for the command (1 gives "01", 3
            // gives "10", 4 gives "05", 5 gives "11"), "0", "00", the optional crid1, then the
            // amount 1250, an empty field, "+0", 941, eleven field separators, "02" and six more
            // separators.
            string telo = "0001000000" + kod + "0" + "00" + crid1 + FS + "1250" + FS + FS + "+0" + FS + "941"
                + new string(FS, 11) + "02" + new string(FS, 6);
            Assert.Equal(Okvir(telo), zahtev);
        }

        [Theory]
        [InlineData(1, "01")]
        [InlineData(4, "05")]
        public void Mellon_GenZahtev_JeTekstBezOkvira(int komanda, string kod)
        {
            // Mellon's request is plain ASCII with no STX, ETX or LRC. The amount and 941 follow
            // "/F", and the command code follows "/T".
            byte[] zahtev = new Mellon().GenZahtev(1, komanda, 1250, 0, 941, "", 0);

            Assert.Equal("*ECR0101A/S/F1250:941:2/D/R/H/T" + kod + "/G:0:0:0:0/M", Encoding.ASCII.GetString(zahtev));
        }

        [Fact]
        public void GenCancel_Uokviruje23ZaPaySpotIPayTen_MellonNema()
        {
            // The cancel body "23000000" is framed like a request. Mellon returns null, which the
            // example checks before sending.
            Assert.Equal(Okvir("23000000"), new PaySpot().GenCancel());
            Assert.Equal(Okvir("23000000"), new PayTen().GenCancel());
            Assert.Null(new Mellon().GenCancel());
        }

        [Theory]
        [InlineData("PaySpot")]
        [InlineData("PayTen")]
        [InlineData("Mellon")]
        public void GenOdgovor_OdobrenaTransakcijaDajeStatusIOdsecak(string ime)
        {
            // Result code "01" in field 0 is an approval, so Status is 1.
            Odgovor odg = Protokol(ime).GenOdgovor(Odgovor10("01"), "PRODAVNICA", "Ulica 1", "Beograd", "PIB 100000001");

            Assert.Equal(1, odg.Status);
            Assert.Equal("01", odg.ErrNumber);
            Assert.Equal("ODOBRENO", odg.Message);
            Assert.Equal(1250, odg.Amount);
            Assert.Equal("000042", odg.Crn);
            // Payment holds the raw reply with each field separator turned into CR, as the
            // "0007\r1250\r" prefix shows.
            Assert.StartsWith("10010000000101000042" + "0007\r1250\r", odg.Payment);
            var slip = JsonDocument.Parse(odg.Receipt).RootElement;
            Assert.Equal("PRODAVNICA", slip.GetProperty("title1").GetString());
            // Amount 1250 in minor units appears on the slip as "12.50".
            Assert.Equal("12.50", slip.GetProperty("amount").GetString());
            Assert.Equal("PRODAJA", slip.GetProperty("transactionType").GetString());
            Assert.Equal("A0000000031010", slip.GetProperty("aid").GetString());
            // The PAN 4111111111111111 is masked down to its last four digits.
            Assert.Equal("************1111", slip.GetProperty("cardNumber").GetString());
            Assert.Equal("VISA", slip.GetProperty("applicationLabel").GetString());
            // Built from the TLV in field 23: 9F27's value 40 in parentheses, after a prefix, then
            // 9F26's eight bytes. tvr comes from tag 95, cvm from 9F34, and applicationLabel is
            // 9F12's hex 56495341 read as ASCII.
            Assert.Equal("TC(40)1122334455667788", slip.GetProperty("cryptogram").GetString());
            Assert.Equal("0000008000", slip.GetProperty("tvr").GetString());
            Assert.Equal("1E0300", slip.GetProperty("cvm").GetString());
            Assert.Equal("Potpis nije neophodan", slip.GetProperty("signature").GetString());
            Assert.Equal("0007", slip.GetProperty("batch").GetString());
            Assert.Equal("T0000001", slip.GetProperty("terminalId").GetString());
        }

        [Theory]
        [InlineData("PaySpot")]
        [InlineData("PayTen")]
        [InlineData("Mellon")]
        public void GenOdgovor_OdbijenaPrivremenaStatusnaINepoznata(string ime)
        {
            dynamic protokol = Protokol(ime);

            // A declined result "51" gives Status 0 and ErrNumber "9" followed by the result code,
            // so "951".
            Odgovor odbijena = protokol.GenOdgovor(Odgovor10("51"), "", "", "", "");
            Assert.Equal(0, odbijena.Status);
            Assert.Equal("951", odbijena.ErrNumber);

            // An interim "25" message keeps its code and drops the eight-character header from
            // Message.
            Odgovor privremena = protokol.GenOdgovor("25010000Ubacite karticu", "", "", "", "");
            Assert.Equal("25", privremena.ErrNumber);
            Assert.Equal("Ubacite karticu", privremena.Message);

            // The "23" status and an unknown code both become "99". For "23", Message drops the
            // header; for the unknown code, the whole string is kept.
            Odgovor statusna = protokol.GenOdgovor("23010000Prekinuto", "", "", "", "");
            Assert.Equal("99", statusna.ErrNumber);
            Assert.Equal("Prekinuto", statusna.Message);

            Odgovor nepoznata = protokol.GenOdgovor("77nesto", "", "", "", "");
            Assert.Equal("99", nepoznata.ErrNumber);
            Assert.Equal("77nesto", nepoznata.Message);
        }

        [Theory]
        [InlineData("PaySpot")]
        [InlineData("PayTen")]
        [InlineData("Mellon")]
        public void WhileUslov_CekaDoPrivremenogOdgovora(string ime)
        {
            dynamic protokol = Protokol(ime);

            // True only for the "10" transaction reply. For "20" and "25" it is false, so the
            // example returns from its handler and keeps waiting.
            Assert.True(protokol.WhileUslov("10010000"));
            Assert.False(protokol.WhileUslov("20010000Sacekajte"));
            Assert.False(protokol.WhileUslov("25010000"));
        }

        [Fact]
        public void ParseTlv_CitaDvobajtneTagoveIDugeDuzine()
        {
            // The first item is the two-byte tag 9F12 with a short length of 4. Tag 70 has the
            // long length 81 03, so its value is three bytes. DF01 is two tag bytes because DF's
            // low five bits are all set, and its length 82 00 02 gives two bytes.
            var tlv = JsonSlip.ParseTlv("9F120456495341" + "70810301020A" + "DF0182000200FF");

            Assert.Equal("56495341", tlv["9F12"]);
            Assert.Equal("01020A", tlv["70"]);
            Assert.Equal("00FF", tlv["DF01"]);
            Assert.Equal("VISA", JsonSlip.HexToAscii(tlv["9F12"]));
        }
    }
}
