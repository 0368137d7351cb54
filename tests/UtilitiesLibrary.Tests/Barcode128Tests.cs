using System.Linq;
using UtilitiesLibrary.Barcodes;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    public class Barcode128Tests
    {
        private static readonly int[] startA = { 2, 1, 1, 4, 1, 2 }, startB = { 2, 1, 1, 2, 1, 4 }, startC = { 2, 1, 1, 2, 3, 2 };
        private static readonly int[] codeA = { 3, 1, 1, 1, 4, 1 }, codeB = { 1, 1, 4, 1, 3, 1 }, codeC = { 1, 1, 3, 1, 4, 1 };
        private static readonly int[] stop = { 2, 3, 3, 1, 1, 1, 2 };

        // Widths of the symbols with these values, followed by the checksum symbol and the stop.
        private static int[] Expected(params int[] ids)
        {
            int sum = ids[0];
            for (int i = 1; i < ids.Length; i++)
                sum += ids[i] * i;

            int[][] all = ids.Concat(new[] { sum % 103 }).Select(Widths).ToArray();
            return all.SelectMany(x => x).Concat(stop).ToArray();
        }

        private static int[] Widths(int id)
        {
            // Symbols 0..94 are the table B chars from ' ' on; the others are written out.
            switch (id)
            {
                case 103: return startA;
                case 104: return startB;
                case 105: return startC;
                case 101: return codeA;
                case 100: return codeB;
                case 99: return codeC;
                case 102: return new[] { 4, 1, 1, 1, 3, 1 };
            }
            return Barcode128.GetCode(((char)(id + 32)).ToString(), true, false).Skip(6).Take(6).ToArray();
        }

        [Fact]
        public void DigitsUseTableCWithQuietZones()
        {
            int[] code = Barcode128.GetCode("1234");

            Assert.Equal(new[] { 0, 10 }.Concat(startC).Concat(new[] { 1, 1, 2, 2, 3, 2, 1, 3, 1, 1, 2, 3, 1, 2, 1, 2, 4, 1 }).Concat(stop).Concat(new[] { 10 }), code);
        }

        [Fact]
        public void TablesSwitchOnlyWhereItSaves()
        {
            // Four digits in a row move to table C; a lone pair stays in B.
            Assert.Equal(Expected(104, 33, 34, 99, 12, 34), Barcode128.GetCode("AB1234", false, false));
            Assert.Equal(Expected(104, 33, 17, 18), Barcode128.GetCode("A12", false, false));
            // forceText keeps the digits in table B.
            Assert.Equal(Expected(104, 17, 18, 19, 20), Barcode128.GetCode("1234", true, false));
            // A control char needs table A; a char missing from A goes back to B.
            Assert.Equal(Expected(104, 65, 101, 73, 100, 66), Barcode128.GetCode("a\tb", false, false));
            Assert.Equal(Expected(103, 73, 33), Barcode128.GetCode("\tA", false, false));
        }

        [Fact]
        public void UnknownCharsBecomeQuestionMarks()
        {
            Assert.Equal(Barcode128.GetCode("?"), Barcode128.GetCode("\u00e9"));
            // Neither a char above 255 (here 0x142, whose low byte is 'B') nor one whose code
            // the table keeps for a function symbol (here 211, the stop) is read as another symbol.
            Assert.Equal(Barcode128.GetCode("?"), Barcode128.GetCode("\u0142"));
            Assert.Equal(Barcode128.GetCode("?"), Barcode128.GetCode("\u00d3"));
        }
    }
}
