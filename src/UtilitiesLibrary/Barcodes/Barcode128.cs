/*
 * Converts a string into a flat array of Code 128 bar and space widths. On first use in a thread,
 * InitDictionaries builds a table of 107 symbols plus three lookups: by table-A byte, by table-B
 * byte and by two-digit string. GetCode then walks the text, picking table C for runs of digit
 * pairs and table B or A for other characters. It inserts a start or switch symbol whenever the
 * table changes, then appends a weighted modulo-103 checksum symbol and the stop symbol. Finally
 * it concatenates their width arrays, optionally wrapped in extra leading and trailing entries.
 */
using System;
using System.Collections.Generic;

namespace UtilitiesLibrary.Barcodes
{
    public class Barcode128
    {
        #region Codes
        /// <summary>
        /// One symbol of the table: its value (Id), its widths (Code), and the key it has in each
        /// of the three lookups.
        /// </summary>
        struct Code128Char
        {
            public int Id { get; set; }

            /// <summary>
            /// Alternating widths for the symbol, six entries for ids 0..105 and seven for the stop
            /// symbol, copied into GetCode's output as they stand.
            /// </summary>
            public int[] Code { get; set; }

            /// <summary>
            /// Key in table A: 32..95 for ids 0..63, 0..31 for ids 64..95, and 201 upward for ids
            /// 96..106.
            /// </summary>
            public int A { get; set; }

            /// <summary>
            /// Key in table B: 32..127 for ids 0..95, 241..250 for ids 96..105, and 211 for the
            /// stop.
            /// </summary>
            public int B { get; set; }

            /// <summary>
            /// Two-digit string equal to the id ("07" for id 7), or null for ids 100..106 so they
            /// get no table-C key.
            /// </summary>
            public string C { get; set; }

            public Code128Char(int id, int[] code, int a, int b, string c)
            {
                Id = id;
                Code = code;
                A = a;
                B = b;
                C = c;
            }

        }

        #region Constants
        /// <summary>
        /// These constants are used as indexes into codes, which works because a symbol's position
        /// there equals its Id.
        /// </summary>
        private static readonly int START_CODE_A = 103;
        private static readonly int START_CODE_B = 104;
        private static readonly int START_CODE_C = 105;
        private static readonly int STOP = 106;

        /// <summary>
        /// Symbols emitted mid-text when GetCode moves into another table; the start symbols above
        /// are used only for the first table.
        /// </summary>
        private static readonly int CODE_A = 101;
        private static readonly int CODE_B = 100;
        private static readonly int CODE_C = 99;
        #endregion

        /// <summary>
        /// Thread-static fields start null on each thread, so every thread that calls GetCode
        /// builds and keeps its own copy of the tables.
        /// </summary>
        [ThreadStatic]
        private static Code128Char[] codes;

        [ThreadStatic]
        private static Dictionary<int, Code128Char> listByAsciiA;

        [ThreadStatic]
        private static Dictionary<int, Code128Char> listByAsciiB;

        [ThreadStatic]
        private static Dictionary<string, Code128Char> listByCodeC;
        #endregion

        #region Methods

        /// <summary>
        /// Builds the symbol array and the three lookups once per thread; GetCode calls it first on
        /// every call.
        /// </summary>
        private static void InitDictionaries()
        {
            // The array is the marker for the whole set: once it is non-null the lookups are taken
            // as built.
            if (codes != null)
                return;

            // Symbols are added in Id order 0..106, so cs[n], and later codes[n], is the symbol
            // whose value is n.
            List<Code128Char> cs = new List<Code128Char>();
            cs.Add(new Code128Char(0, new int[] { 2, 1, 2, 2, 2, 2 }, 32, 32, "00"));
            cs.Add(new Code128Char(1, new int[] { 2, 2, 2, 1, 2, 2 }, 33, 33, "01"));
            cs.Add(new Code128Char(2, new int[] { 2, 2, 2, 2, 2, 1 }, 34, 34, "02"));
            cs.Add(new Code128Char(3, new int[] { 1, 2, 1, 2, 2, 3 }, 35, 35, "03"));
            cs.Add(new Code128Char(4, new int[] { 1, 2, 1, 3, 2, 2 }, 36, 36, "04"));
            cs.Add(new Code128Char(5, new int[] { 1, 3, 1, 2, 2, 2 }, 37, 37, "05"));
            cs.Add(new Code128Char(6, new int[] { 1, 2, 2, 2, 1, 3 }, 38, 38, "06"));
            cs.Add(new Code128Char(7, new int[] { 1, 2, 2, 3, 1, 2 }, 39, 39, "07"));
            cs.Add(new Code128Char(8, new int[] { 1, 3, 2, 2, 1, 2 }, 40, 40, "08"));
            cs.Add(new Code128Char(9, new int[] { 2, 2, 1, 2, 1, 3 }, 41, 41, "09"));
            cs.Add(new Code128Char(10, new int[] { 2, 2, 1, 3, 1, 2 }, 42, 42, "10"));
            cs.Add(new Code128Char(11, new int[] { 2, 3, 1, 2, 1, 2 }, 43, 43, "11"));
            cs.Add(new Code128Char(12, new int[] { 1, 1, 2, 2, 3, 2 }, 44, 44, "12"));
            cs.Add(new Code128Char(13, new int[] { 1, 2, 2, 1, 3, 2 }, 45, 45, "13"));
            cs.Add(new Code128Char(14, new int[] { 1, 2, 2, 2, 3, 1 }, 46, 46, "14"));
            cs.Add(new Code128Char(15, new int[] { 1, 1, 3, 2, 2, 2 }, 47, 47, "15"));
            cs.Add(new Code128Char(16, new int[] { 1, 2, 3, 1, 2, 2 }, 48, 48, "16"));
            cs.Add(new Code128Char(17, new int[] { 1, 2, 3, 2, 2, 1 }, 49, 49, "17"));
            cs.Add(new Code128Char(18, new int[] { 2, 2, 3, 2, 1, 1 }, 50, 50, "18"));
            cs.Add(new Code128Char(19, new int[] { 2, 2, 1, 1, 3, 2 }, 51, 51, "19"));
            cs.Add(new Code128Char(20, new int[] { 2, 2, 1, 2, 3, 1 }, 52, 52, "20"));
            cs.Add(new Code128Char(21, new int[] { 2, 1, 3, 2, 1, 2 }, 53, 53, "21"));
            cs.Add(new Code128Char(22, new int[] { 2, 2, 3, 1, 1, 2 }, 54, 54, "22"));
            cs.Add(new Code128Char(23, new int[] { 3, 1, 2, 1, 3, 1 }, 55, 55, "23"));
            cs.Add(new Code128Char(24, new int[] { 3, 1, 1, 2, 2, 2 }, 56, 56, "24"));
            cs.Add(new Code128Char(25, new int[] { 3, 2, 1, 1, 2, 2 }, 57, 57, "25"));
            cs.Add(new Code128Char(26, new int[] { 3, 2, 1, 2, 2, 1 }, 58, 58, "26"));
            cs.Add(new Code128Char(27, new int[] { 3, 1, 2, 2, 1, 2 }, 59, 59, "27"));
            cs.Add(new Code128Char(28, new int[] { 3, 2, 2, 1, 1, 2 }, 60, 60, "28"));
            cs.Add(new Code128Char(29, new int[] { 3, 2, 2, 2, 1, 1 }, 61, 61, "29"));
            cs.Add(new Code128Char(30, new int[] { 2, 1, 2, 1, 2, 3 }, 62, 62, "30"));
            cs.Add(new Code128Char(31, new int[] { 2, 1, 2, 3, 2, 1 }, 63, 63, "31"));
            cs.Add(new Code128Char(32, new int[] { 2, 3, 2, 1, 2, 1 }, 64, 64, "32"));
            cs.Add(new Code128Char(33, new int[] { 1, 1, 1, 3, 2, 3 }, 65, 65, "33"));
            cs.Add(new Code128Char(34, new int[] { 1, 3, 1, 1, 2, 3 }, 66, 66, "34"));
            cs.Add(new Code128Char(35, new int[] { 1, 3, 1, 3, 2, 1 }, 67, 67, "35"));
            cs.Add(new Code128Char(36, new int[] { 1, 1, 2, 3, 1, 3 }, 68, 68, "36"));
            cs.Add(new Code128Char(37, new int[] { 1, 3, 2, 1, 1, 3 }, 69, 69, "37"));
            cs.Add(new Code128Char(38, new int[] { 1, 3, 2, 3, 1, 1 }, 70, 70, "38"));
            cs.Add(new Code128Char(39, new int[] { 2, 1, 1, 3, 1, 3 }, 71, 71, "39"));
            cs.Add(new Code128Char(40, new int[] { 2, 3, 1, 1, 1, 3 }, 72, 72, "40"));
            cs.Add(new Code128Char(41, new int[] { 2, 3, 1, 3, 1, 1 }, 73, 73, "41"));
            cs.Add(new Code128Char(42, new int[] { 1, 1, 2, 1, 3, 3 }, 74, 74, "42"));
            cs.Add(new Code128Char(43, new int[] { 1, 1, 2, 3, 3, 1 }, 75, 75, "43"));
            cs.Add(new Code128Char(44, new int[] { 1, 3, 2, 1, 3, 1 }, 76, 76, "44"));
            cs.Add(new Code128Char(45, new int[] { 1, 1, 3, 1, 2, 3 }, 77, 77, "45"));
            cs.Add(new Code128Char(46, new int[] { 1, 1, 3, 3, 2, 1 }, 78, 78, "46"));
            cs.Add(new Code128Char(47, new int[] { 1, 3, 3, 1, 2, 1 }, 79, 79, "47"));
            cs.Add(new Code128Char(48, new int[] { 3, 1, 3, 1, 2, 1 }, 80, 80, "48"));
            cs.Add(new Code128Char(49, new int[] { 2, 1, 1, 3, 3, 1 }, 81, 81, "49"));
            cs.Add(new Code128Char(50, new int[] { 2, 3, 1, 1, 3, 1 }, 82, 82, "50"));
            cs.Add(new Code128Char(51, new int[] { 2, 1, 3, 1, 1, 3 }, 83, 83, "51"));
            cs.Add(new Code128Char(52, new int[] { 2, 1, 3, 3, 1, 1 }, 84, 84, "52"));
            cs.Add(new Code128Char(53, new int[] { 2, 1, 3, 1, 3, 1 }, 85, 85, "53"));
            cs.Add(new Code128Char(54, new int[] { 3, 1, 1, 1, 2, 3 }, 86, 86, "54"));
            cs.Add(new Code128Char(55, new int[] { 3, 1, 1, 3, 2, 1 }, 87, 87, "55"));
            cs.Add(new Code128Char(56, new int[] { 3, 3, 1, 1, 2, 1 }, 88, 88, "56"));
            cs.Add(new Code128Char(57, new int[] { 3, 1, 2, 1, 1, 3 }, 89, 89, "57"));
            cs.Add(new Code128Char(58, new int[] { 3, 1, 2, 3, 1, 1 }, 90, 90, "58"));
            cs.Add(new Code128Char(59, new int[] { 3, 3, 2, 1, 1, 1 }, 91, 91, "59"));
            cs.Add(new Code128Char(60, new int[] { 3, 1, 4, 1, 1, 1 }, 92, 92, "60"));
            cs.Add(new Code128Char(61, new int[] { 2, 2, 1, 4, 1, 1 }, 93, 93, "61"));
            cs.Add(new Code128Char(62, new int[] { 4, 3, 1, 1, 1, 1 }, 94, 94, "62"));
            cs.Add(new Code128Char(63, new int[] { 1, 1, 1, 2, 2, 4 }, 95, 95, "63"));
            // From id 64 the A and B keys split: A takes control bytes 0..31 while B takes
            // 96..127, so lowercase letters exist only in B and control bytes only in A.
            cs.Add(new Code128Char(64, new int[] { 1, 1, 1, 4, 2, 2 }, 0, 96, "64"));
            cs.Add(new Code128Char(65, new int[] { 1, 2, 1, 1, 2, 4 }, 1, 97, "65"));
            cs.Add(new Code128Char(66, new int[] { 1, 2, 1, 4, 2, 1 }, 2, 98, "66"));
            cs.Add(new Code128Char(67, new int[] { 1, 4, 1, 1, 2, 2 }, 3, 99, "67"));
            cs.Add(new Code128Char(68, new int[] { 1, 4, 1, 2, 2, 1 }, 4, 100, "68"));
            cs.Add(new Code128Char(69, new int[] { 1, 1, 2, 2, 1, 4 }, 5, 101, "69"));
            cs.Add(new Code128Char(70, new int[] { 1, 1, 2, 4, 1, 2 }, 6, 102, "70"));
            cs.Add(new Code128Char(71, new int[] { 1, 2, 2, 1, 1, 4 }, 7, 103, "71"));
            cs.Add(new Code128Char(72, new int[] { 1, 2, 2, 4, 1, 1 }, 8, 104, "72"));
            cs.Add(new Code128Char(73, new int[] { 1, 4, 2, 1, 1, 2 }, 9, 105, "73"));
            cs.Add(new Code128Char(74, new int[] { 1, 4, 2, 2, 1, 1 }, 10, 106, "74"));
            cs.Add(new Code128Char(75, new int[] { 2, 4, 1, 2, 1, 1 }, 11, 107, "75"));
            cs.Add(new Code128Char(76, new int[] { 2, 2, 1, 1, 1, 4 }, 12, 108, "76"));
            cs.Add(new Code128Char(77, new int[] { 4, 1, 3, 1, 1, 1 }, 13, 109, "77"));
            cs.Add(new Code128Char(78, new int[] { 2, 4, 1, 1, 1, 2 }, 14, 110, "78"));
            cs.Add(new Code128Char(79, new int[] { 1, 3, 4, 1, 1, 1 }, 15, 111, "79"));
            cs.Add(new Code128Char(80, new int[] { 1, 1, 1, 2, 4, 2 }, 16, 112, "80"));
            cs.Add(new Code128Char(81, new int[] { 1, 2, 1, 1, 4, 2 }, 17, 113, "81"));
            cs.Add(new Code128Char(82, new int[] { 1, 2, 1, 2, 4, 1 }, 18, 114, "82"));
            cs.Add(new Code128Char(83, new int[] { 1, 1, 4, 2, 1, 2 }, 19, 115, "83"));
            cs.Add(new Code128Char(84, new int[] { 1, 2, 4, 1, 1, 2 }, 20, 116, "84"));
            cs.Add(new Code128Char(85, new int[] { 1, 2, 4, 2, 1, 1 }, 21, 117, "85"));
            cs.Add(new Code128Char(86, new int[] { 4, 1, 1, 2, 1, 2 }, 22, 118, "86"));
            cs.Add(new Code128Char(87, new int[] { 4, 2, 1, 1, 1, 2 }, 23, 119, "87"));
            cs.Add(new Code128Char(88, new int[] { 4, 2, 1, 2, 1, 1 }, 24, 120, "88"));
            cs.Add(new Code128Char(89, new int[] { 2, 1, 2, 1, 4, 1 }, 25, 121, "89"));
            cs.Add(new Code128Char(90, new int[] { 2, 1, 4, 1, 2, 1 }, 26, 122, "90"));
            cs.Add(new Code128Char(91, new int[] { 4, 1, 2, 1, 2, 1 }, 27, 123, "91"));
            cs.Add(new Code128Char(92, new int[] { 1, 1, 1, 1, 4, 3 }, 28, 124, "92"));
            cs.Add(new Code128Char(93, new int[] { 1, 1, 1, 3, 4, 1 }, 29, 125, "93"));
            cs.Add(new Code128Char(94, new int[] { 1, 3, 1, 1, 4, 1 }, 30, 126, "94"));
            cs.Add(new Code128Char(95, new int[] { 1, 1, 4, 1, 1, 3 }, 31, 127, "95"));
            // Ids 96..106 get keys of 201 and above, which a byte below 128 from GetCode never
            // matches.
            cs.Add(new Code128Char(96, new int[] { 1, 1, 4, 3, 1, 1 }, 201, 241, "96"));
            cs.Add(new Code128Char(97, new int[] { 4, 1, 1, 1, 1, 3 }, 202, 242, "97"));
            cs.Add(new Code128Char(98, new int[] { 4, 1, 1, 3, 1, 1 }, 203, 243, "98"));
            cs.Add(new Code128Char(99, new int[] { 1, 1, 3, 1, 4, 1 }, 204, 244, "99"));
            cs.Add(new Code128Char(100, new int[] { 1, 1, 4, 1, 3, 1 }, 205, 245, null));
            cs.Add(new Code128Char(101, new int[] { 3, 1, 1, 1, 4, 1 }, 206, 246, null));
            cs.Add(new Code128Char(102, new int[] { 4, 1, 1, 1, 3, 1 }, 207, 247, null));
            cs.Add(new Code128Char(103, new int[] { 2, 1, 1, 4, 1, 2 }, 208, 248, null));
            cs.Add(new Code128Char(104, new int[] { 2, 1, 1, 2, 1, 4 }, 209, 249, null));
            cs.Add(new Code128Char(105, new int[] { 2, 1, 1, 2, 3, 2 }, 210, 250, null));
            // The stop symbol is the only entry with seven widths.
            cs.Add(new Code128Char(106, new int[] { 2, 3, 3, 1, 1, 1, 2 }, 211, 211, null));
            codes = cs.ToArray();

            listByAsciiA = new Dictionary<int, Code128Char>();
            listByAsciiB = new Dictionary<int, Code128Char>();
            listByCodeC = new Dictionary<string, Code128Char>();

            // Dictionary.Add throws on a repeated key, so when editing the table each A key, each
            // B key and each non-null C string must stay unique.
            foreach (Code128Char c in codes)
            {
                listByAsciiA.Add(c.A, c);
                listByAsciiB.Add(c.B, c);

                if (c.C != null)
                    listByCodeC.Add(c.C, c);
            }
        }

        /// <summary>
        /// Text is read with .Length, so null throws; empty text yields only the checksum symbol
        /// for value 0 and the stop. forceText turns off table C, and addWhiteSpace adds the extra
        /// entries at both ends.
        /// </summary>
        public static int[] GetCode(string text, bool forceText = false, bool addWhiteSpace = true)
        {
            InitDictionaries();

            // Symbols in output order, starting with the start symbol; the checksum weights depend
            // on this order.
            List<Code128Char> codes128 = new List<Code128Char>();

            // A space means no symbol has been emitted yet, which makes the first symbol a start
            // code rather than a switch.
            char currTable = ' ';

            for (int i = 0; i < text.Length; i++)
            {
                // The tables hold ASCII only; their keys from 128 up stand for the function
                // symbols, so any char from 128 up is looked up, and detected, as '?'.
                byte ascii = (byte)(text[i] < 128 ? text[i] : '?');

                // Detect Table
                char table = ' ';
                // With forceText every character goes to table B unless the table-A check further
                // down moves it to A.
                if (forceText)
                    table = 'B';
                else if (i < text.Length - 1 && char.IsNumber(text[i]) && char.IsNumber(text[i + 1]))
                {
                    // Once in table C, any further digit pair stays there.
                    if (currTable == 'C')
                    {
                        table = 'C';
                    }
                    else
                    {
                        // Entering table C from elsewhere needs four digits in a row: "A1234"
                        // gives 'A' in B, then switch to C, then "12" and "34", while "123" stays
                        // entirely in B because i < Length - 3 fails at i = 0.
                        if (i < text.Length - 3 && char.IsNumber(text[i+2]) && char.IsNumber(text[i+3]))
                        {
                            table = 'C';
                        }
                        else
                        {
                            table = 'B';
                        }
                    }
                }
                else
                {
                    table = 'B';
                }

                // Bytes 0..31 have no B key and so land in table A; once in A, any character A
                // also holds stays there. For "\tA", the tab starts A (id 73) and 'A' then follows
                // as id 33 in A, not B.
                if (currTable == 'A' || listByAsciiB.ContainsKey(ascii) == false)
                {
                    if (table == 'B' && listByAsciiA.ContainsKey(ascii) == true)
                        table = 'A';
                }

                // Insert Code
                if (table == 'C')
                {
                    // The first symbol selects the start code for its table; later table changes
                    // use the switch symbol instead.
                    if (currTable == ' ')
                        codes128.Add(codes[START_CODE_C]);
                    else if (currTable != 'C')
                        codes128.Add(codes[CODE_C]);

                    // 2 numbers -> Code C
                    string number = text.Substring(i, 2);

                    // Keys are the two characters exactly as written, so "07" looks up id 7.
                    codes128.Add(listByCodeC[number]);
                    // Together with the loop's own increment this moves i past both digits of the
                    // pair.
                    i++;

                    currTable = 'C';
                }
                else if (table == 'B')
                {
                    // Start code B has value 104; the mid-text switch into B has value 100.
                    if (currTable == ' ')
                        codes128.Add(codes[START_CODE_B]);
                    else if (currTable != 'B')
                        codes128.Add(codes[CODE_B]);

                    // A byte with no B key is replaced by '?', which both tables hold.
                    if (listByAsciiB.ContainsKey(ascii) == false)
                        ascii = (byte)'?';

                    codes128.Add(listByAsciiB[ascii]);

                    currTable = 'B';
                }
                else if (table == 'A')
                {
                    // Start code A has value 103; the mid-text switch into A has value 101.
                    if (currTable == ' ')
                        codes128.Add(codes[START_CODE_A]);
                    else if (currTable != 'A')
                        codes128.Add(codes[CODE_A]);

                    if (listByAsciiA.ContainsKey(ascii) == false)
                        ascii = (byte)'?';

                    codes128.Add(listByAsciiA[ascii]);

                    currTable = 'A';
                }
            }


            int sum = 0;
            // The start symbol and the first data symbol both weigh 1, and later symbols weigh
            // their position. For "AB": 104·1 + 33·1 + 34·2 = 205, and 205 % 103 = 102, so
            // codes[102] becomes the checksum symbol. For "1234": 105 + 12·1 + 34·2 = 185, giving
            // checksum 82.
            for (int i = 0; i < codes128.Count; i++)
                sum += codes128[i].Id * (i < 1 ? 1 : i);

            // Add CheckSum
            codes128.Add(codes[sum % 103]);

            // Add Stop
            codes128.Add(codes[STOP]);

            // Convert to Code Array
            List<int> code = new List<int>();

            // The extra entries 0 and 10 go in front of the first symbol's widths.
            if (addWhiteSpace)
            {
                code.Add(0);
                code.Add(10);
            }
            // Each symbol's widths are appended in order, so one symbol's last entry is followed
            // directly by the next symbol's first.
            foreach (Code128Char c in codes128)
                code.AddRange(c.Code);

            // A trailing 10 closes the array after the stop symbol's widths.
            if (addWhiteSpace)
                code.Add(10);

            // Length is 6 per symbol plus 7 for the stop, plus 3 with addWhiteSpace. "AB" has
            // start, two data symbols and the checksum, giving 24 + 7 + 3 = 34 entries.
            return code.ToArray();
        }
        #endregion
    }
}
