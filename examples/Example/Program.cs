/*
 * Walks through the library once: it prints a Code 128 encoding and a CRC-16 checksum, shows a
 * cache entry expiring and firing its callback, builds two invoice numbers from an XML code
 * pattern, and runs a series of SQL Server calls. InvoiceNumbers gives the pattern builder
 * counters held in a dictionary. GetCurrentCounter reads them and Save writes the builder's Tokens
 * back, so each GetCode has to be followed by Save for the next number to carry on from it. The
 * database part needs a reachable server; without the environment setting it connects to loopback
 * port 14330.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UtilitiesLibrary.Barcodes;
using UtilitiesLibrary.Data;
using UtilitiesLibrary.Database;

namespace Example
{
    /// <summary>
    /// A code builder whose counters live in memory; a real caller keeps them in its database.
    /// </summary>
    class InvoiceNumbers : CodePatternBuilder
    {
        /// <summary>
        /// Last saved value of each token; it stays empty until the first Save, so the first
        /// GetCode finds no counter for any token.
        /// </summary>
        private readonly Dictionary<string, long> counters = new Dictionary<string, long>();

        public InvoiceNumbers(string xml) : base(xml) { }

        public override long? GetCurrentCounter(string token)
        {
            long value;
            return counters.TryGetValue(token, out value) ? value : (long?)null;
        }

        /// <summary>
        /// Copies every entry of the builder's Tokens into counters. Without this call,
        /// GetCurrentCounter would keep returning what it returned before the last GetCode.
        /// </summary>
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
            // Waits well past the 200 ms expiration so that the expiry callback has time to print
            // before the example moves on.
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

            // SQL Server, or the stand-in of stubs/SqlServerStandIn when the setting is not given.
            string connectionString = Environment.GetEnvironmentVariable("SQLSERVER_CONNECTION_STRING")
                ?? "Data Source=127.0.0.1,14330;Initial Catalog=master;User ID=sa;Password=standin;";

            using (var db = new SQLServer("Example", connectionString))
            {
                db.Execute("DROP TABLE IF EXISTS Books");
                db.Execute("CREATE TABLE Books (Id INT IDENTITY(1,1) PRIMARY KEY, Title NVARCHAR(100) NOT NULL, Price DECIMAL(10,2) NULL)");

                db.BeginTransaction();
                // Each price is 9.5 plus the title length: Dune and Emma cost 13.5, Walden 15.5,
                // and Ulysses and Beloved 16.5.
                foreach (var title in new[] { "Dune", "Emma", "Ulysses", "Walden", "Beloved" })
                    db.Execute("INSERT INTO Books (Title, Price) VALUES ({0}, {1})", title, 9.5m + title.Length);
                db.EndTransaction(true);
                Console.WriteLine("Last book id: " + db.GetIdentity("Books"));

                var page = new SQLServer.RequestPage { Page = 2, ItemsPerPage = 2, CalculateTotalItems = true };
                var titles = db.Select("SELECT Title FROM Books WHERE Price > {0}", page, 0m).Rows.Cast<DataRow>().Select(r => r["Title"]);
                Console.WriteLine("Page 2 of " + page.TotalItems + " books: " + string.Join(", ", titles));

                string wanted = db.CreateTempTable(new[] { "Emma", "Walden", "Emma" }, true, "Title");
                Console.WriteLine("Wanted books in stock: " + db.GetScalar("SELECT COUNT(*) FROM Books INNER JOIN " + wanted + " w ON w.Title = Books.Title"));

                // With the prices above, BooksUnder with 14 matches Dune and Emma. @count
                // therefore comes back as 2, and the rows are those two titles in alphabetical
                // order.
                db.Execute("CREATE OR ALTER PROCEDURE BooksUnder @price DECIMAL(10,2), @count INT OUTPUT AS\r\n"
                    + "BEGIN\r\n    SET @count = (SELECT COUNT(*) FROM Books WHERE Price < @price)\r\n    SELECT Title FROM Books WHERE Price < @price ORDER BY Title\r\nEND");
                Dictionary<string, object> output;
                // The arguments fill @price and @count in order. The 0 is only the starting value
                // of the output parameter, whose result is then read from output by its name
                // without the @.
                var cheap = db.Call("BooksUnder", out output, 14m, 0);
                Console.WriteLine(output["count"] + " books under 14: " + string.Join(", ", cheap.Rows.Cast<DataRow>().Select(r => r["Title"])));
            }
        }
    }
}
