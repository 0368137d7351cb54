/*
 * Checks that CRC8 and CRC16, used as HashAlgorithm objects, give the known check values for the
 * ASCII bytes of "123456789". It also checks that feeding the data in two blocks gives the same
 * hash as hashing it at once.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    public class CrcTests
    {
        private static readonly byte[] check = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Crc8AndCrc16GiveTheCatalogueCheckValues()
        {
            Assert.Equal(new byte[] { 0xBC }, CRC8.Create().ComputeHash(check));
            Assert.Equal(new byte[] { 0xBB, 0x3D }, CRC16.Create().ComputeHash(check));
        }

        [Fact]
        public void HashingInPartsEqualsHashingAtOnce()
        {
            var crc = CRC16.Create();
            crc.TransformBlock(check, 0, 4, null, 0);
            crc.TransformFinalBlock(check, 4, check.Length - 4);
            Assert.Equal(new byte[] { 0xBB, 0x3D }, crc.Hash);
        }
    }
}
