using System;

namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// The cipher of the stored battery values, keyed by the six serial-number bytes. This cipher
    /// is this library's own. DecryptDES is a stand-in (see its summary).
    /// </summary>
    public static class Encrypt
    {
        /// <summary>
        /// Size is the width of the stored value in bytes, 1 or 2.
        /// </summary>
        public static ushort DecryptData(ushort value, int size, byte[] key)
        {
            ushort mask = 0;
            for (int i = 0; i + 1 < key.Length; i += 2)
            {
                mask ^= (ushort)((key[i] << 8) | key[i + 1]);
            }
            return (ushort)((value ^ mask) & (size == 1 ? 0xFF : 0xFFFF));
        }

        /// <summary>
        /// Size is in bits: 16 encrypts a two-byte value, any other size a one-byte value.
        /// Decrypting at the same width gives the value back.
        /// </summary>
        public static ushort EncryptData(ushort value, byte size, byte[] key)
        {
            return DecryptData(value, size == 16 ? 2 : 1, key);
        }

        /// <summary>
        /// The decrypted word counts days from 1970-01-01, so 0 gives the initial value.
        /// </summary>
        public static DateTime DecryptDate(ushort value, byte[] key)
        {
            return new DateTime(1970, 1, 1).AddDays(DecryptData(value, 2, key));
        }

        /// <summary>
        /// Stand-in: the kit list file is a hidden resource that this library does not decode.
        /// It returns string.Empty, which the caller takes as "use the built-in list".
        /// </summary>
        public static string DecryptDES(string text)
        {
            return string.Empty;
        }
    }
}
