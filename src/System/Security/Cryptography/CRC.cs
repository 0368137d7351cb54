namespace System.Security.Cryptography
{
    /// <summary>
    /// Cyclic Redundancy Check CRC-8.
    /// </summary>
    public class CRC8 : HashAlgorithm
    {
        /// <summary>
        /// Generator polynomial for the MSB-first table; the implicit x^8 term drops out because
        /// only the low byte of each entry is kept.
        /// </summary>
        private const byte polynomial = 213;
        private static byte[] table;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static CRC8()
        {
            // Create CRC table
            table = new byte[256];
            // Each entry holds the CRC of one byte value starting from a zero register, so
            // HashCore can consume a whole byte per lookup.
            for (int i = 0; i < 256; ++i)
            {
                int r = i;
                for (int j = 0; j < 8; ++j)
                {
                    // When the top bit is set, shifting it out means the polynomial must be
                    // subtracted (XOR). r can grow past 8 bits, but only the low byte is stored.
                    if ((r & 128) != 0) r = (r << 1) ^ polynomial;
                    else r <<= 1;
                }
                // The cast drops the bits shifted above bit 7; table values therefore always fit
                // in a byte.
                table[i] = (byte)r;
            }
        }

        /// <summary>
        /// Running register; it carries state between HashCore calls until Initialize resets it.
        /// </summary>
        private byte crc;

        /// <summary>
        /// CRC8
        /// </summary>
        public CRC8()
        {
            // Initialize
            Initialize();
        }

        /// <summary>
        /// Initialize algorithm.
        /// </summary>
        public override void Initialize()
        {
            crc = 0;
        }

        /// <summary>
        /// Core hash algorithm.
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Processes only array[ibStart .. ibStart + cbSize - 1]; cbSize of zero leaves crc
            // unchanged.
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // crc ^ array[i] is a byte XOR promoted to int and stays within 0..255, so it is
                // always a valid table index.
                crc = table[crc ^ array[i]];
            }
        }

        /// <summary>
        /// Finalize algorithm.
        /// </summary>
        protected override byte[] HashFinal()
        {
            // An empty input yields a single zero byte, since crc starts at 0.
            return new byte[] { crc };
        }

        /// <summary>
        /// Create new CRC8 object.
        /// </summary>
        public static CRC8 Create()
        {
            return new CRC8();
        }
    }

    /// <summary>
    /// Cyclic Redundancy Check CRC-16.
    /// </summary>
    public class CRC16 : HashAlgorithm
    {
        /// <summary>
        /// Reflected polynomial for the LSB-first (right-shifting) table.
        /// </summary>
        private const ushort polynomial = 0xA001;
        private static ushort[] table;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static CRC16()
        {
            // Create CRC table
            table = new ushort[256];
            // Uses table.Length as the bound; with a ushort counter and 256 entries the loop ends
            // normally.
            for (ushort i = 0; i < table.Length; ++i)
            {
                ushort value = 0;
                ushort temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    // Compares the low bit of register and data together, which is the bit-by-bit
                    // reflected CRC step for one input byte.
                    if (((value ^ temp) & 0x0001) != 0) value = (ushort)((value >> 1) ^ polynomial);
                    else value >>= 1;
                    temp >>= 1;
                }
                // Entry i is the register change for feeding byte i into a zero register.
                table[i] = value;
            }
        }

        /// <summary>
        /// Running register, reset to 0 by Initialize.
        /// </summary>
        private ushort crc;

        /// <summary>
        /// CRC16
        /// </summary>
        public CRC16()
        {
            // Initialize
            Initialize();
        }

        /// <summary>
        /// Initialize algorithm.
        /// </summary>
        public override void Initialize()
        {
            crc = 0;
        }

        /// <summary>
        /// Core hash algorithm.
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // Only the low byte of the register mixes with the input; the cast discards the
                // high byte.
                byte index = (byte)(crc ^ array[i]);
                // The high byte shifts down into the low byte and combines with the table value,
                // which advances the register by one byte.
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
        }

        /// <summary>
        /// Finalize algorithm.
        /// </summary>
        protected override byte[] HashFinal()
        {
            // Big-endian output: the high byte comes first, for example crc 0x1234 gives { 0x12,
            // 0x34 }.
            return new byte[] { (byte)((crc & 0xFF00) >> 8), (byte)(crc & 0x00FF) };
        }

        /// <summary>
        /// Create new CRC16 object.
        /// </summary>
        public static CRC16 Create()
        {
            return new CRC16();
        }
    }
}
