using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CardTerm
{
    /// <summary>
    /// Reads the EMV data of a transaction reply and writes its card slip as JSON text.
    /// </summary>
    public static class JsonSlip
    {
        /// <summary>
        /// Parses BER-TLV data given as hex text into tag to value, both upper-case hex text.
        /// </summary>
        public static Dictionary<string, string> ParseTlv(string tlv)
        {
            var result = new Dictionary<string, string>();
            byte[] data = Convert.FromHexString(tlv);
            int i = 0;
            while (i < data.Length)
            {
                int start = i;
                // A first byte with its low five bits all set is followed by more tag bytes; each
                // but the last has bit 8 set.
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    while ((data[i++] & 0x80) == 0x80) { }
                }
                string tag = Convert.ToHexString(data, start, i - start);
                int length = data[i++];
                // Long form: 0x81, 0x82 give the number of length bytes that follow.
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (; count > 0; count--)
                    {
                        length = (length << 8) | data[i++];
                    }
                }
                result[tag] = Convert.ToHexString(data, i, length);
                i += length;
            }
            return result;
        }

        public static string HexToAscii(string hex)
        {
            return Encoding.ASCII.GetString(Convert.FromHexString(hex));
        }

        /// <summary>
        /// The card slip: four title lines, then the transaction's values under their names.
        /// </summary>
        public static string GenerateSlip(string title1, string title2, string title3, string title4, string date, string time, decimal amount, string transactionType, string aid, string approvalCode, string cardNumber, string batch, string crn, string rrn, string terminalId, string cardBrand, string merchantId, string applicationLabel, string cryptogram, string tvr, string cvm, string expiry, string signature, string message)
        {
            var slip = new { title1, title2, title3, title4, date, time, amount = amount.ToString("0.00", CultureInfo.InvariantCulture), transactionType, aid, approvalCode, cardNumber, batch, crn, rrn, terminalId, cardBrand, merchantId, applicationLabel, cryptogram, tvr, cvm, expiry, signature, message };
            return JsonSerializer.Serialize(slip, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }
}
