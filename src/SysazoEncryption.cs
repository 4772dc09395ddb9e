using System;
using System.Linq;

namespace DDCDropBox
{
    /// <summary>
    /// This class is used to Encrypt and Decrypt sensitive information
    /// </summary>
    public static class SysazoEncryption
    {
        internal const int EncConstant = 9000;

        /// <summary>
        /// Encrypts plain text to Encrypted text
        /// </summary>
        /// <param name="input">Plain text</param>
        /// <returns>Encrypted text</returns>
        public static string EncryptString(string input)
        {
            string result = string.Empty;

            // A null input is caught and yields an empty string.
            try
            {
                // Each character keeps only the low byte of its XOR with EncConstant, written as
                // two hex digits. "AB" gives "696A", which is stored reversed as "A696".
                for (int iCount = input.Length, i = 0; i < iCount; i++)
                {
                    int single = input[i];
                    single = single ^ EncConstant;

                    byte convertTo = (byte)single;
                    result += convertTo.ToString("X2");
                }
                result = new string(result.Reverse().ToArray());
            }
            catch
            {
            }

            return result;
        }
        /// <summary>
        /// Decrpts an encrypted text and then return plain text
        /// </summary>
        /// <param name="input">Encrypted text</param>
        /// <returns>Plain text</returns>
        public static string DecryptString(string input)
        {
            string result = "";

            try
            {
                // Undoes the reversal from EncryptString before reading hex pairs.
                input = new string(input.Reverse().ToArray());

                // With an odd length, the final single digit is parsed alone. A non-hex pair stops
                // decoding and returns the characters read so far.
                while (input.Length > 0)
                {
                    string current = input.Length > 1 ? input.Substring(0, 2) : input;
                    input = input.Length > 2 ? input.Substring(2) : "";

                    byte ch = Convert.ToByte(current, 16);
                    Int32 last = ch;
                    last = last ^ EncConstant;
                    byte convertTo = (byte)last;
                    result += (Char)convertTo;
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
