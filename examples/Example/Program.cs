using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UtilitiesLibrary.Barcodes;
using UtilitiesLibrary.Data;

namespace Example
{
    /// <summary>
    /// A code builder whose counters live in memory; a real caller keeps them in its database.
    /// </summary>
    class InvoiceNumbers : CodePatternBuilder
    {
        private readonly Dictionary<string, long> counters = new Dictionary<string, long>();

        public InvoiceNumbers(string xml) : base(xml) { }

        public override long? GetCurrentCounter(string token)
        {
            long value;
            return counters.TryGetValue(token, out value) ? value : (long?)null;
        }

        public void Save()
        {
            foreach (var token in Tokens)
                counters[token.Key] = token.Value;
        }
    }

    class Program
    {
        static void Main()
        {
            Console.WriteLine("Code 128 of \"AB1234\": " + string.Join(" ", Barcode128.GetCode("AB1234")));
            Console.WriteLine("CRC-16 of \"123456789\": " + Cryptography.ToHex(CRC16.Create().ComputeHash(Encoding.ASCII.GetBytes("123456789"))));

            var cache = new Cache { DefaultExpiration = TimeSpan.FromMilliseconds(200), TimerExpirationOffset = TimeSpan.FromMilliseconds(50) };
            cache.Add("greeting", "hello", (key, value) => Console.WriteLine("Cache entry \"" + key + "\" expired"));
            Console.WriteLine("Cache entry \"greeting\": " + cache["greeting"]);
            System.Threading.Thread.Sleep(1000);

            var numbers = new InvoiceNumbers(
                "<pattern><literal>INV-</literal><param>Date_Year4</param><literal>-</literal>" +
                "<code initialValue=\"1\" fillLength=\"5\"><literal>INV</literal><param>Date_Year4</param></code>" +
                "<literal>-</literal><hash type=\"crc8\"><param>Date_Year4</param></hash></pattern>");
            numbers["Date"] = new DateTime(2026, 12, 14);
            for (int i = 0; i < 2; i++)
            {
                Console.WriteLine("Invoice number: " + numbers.GetCode(code => true));
                numbers.Save();
            }
        }
    }
}
