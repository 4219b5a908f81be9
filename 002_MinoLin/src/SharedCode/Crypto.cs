using System;
using System.IO;
using System.Text;

namespace SharedCode
{
    public static class Crypto
    {

        //This encryption is NOT secure, it cannot be used in any private data transfer, it should only be used to confuse sniffing of SQL Calls

        private static readonly Byte[] EncPrimes = { 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97, 101, 103, 107, 109, 113, 127, 131, 137, 139, 149, 151, 157, 163, 167, 173, 179, 181, 191, 193, 197, 199, 211, 223, 227, 229, 233, 239, 241, 251 };

        /// <summary>
        /// Layout: one index byte, then each byte XORed with EncPrimes at that index.
        /// DecryptMemoryStreamOld reads this layout back.
        /// </summary>
        public static MemoryStream EncryptMemoryStreamOld(MemoryStream inputStream)
        {
            //Prepare to xor with other 0-255 int
            var rnd = new Random((int)DateTime.Now.Ticks);
            // The upper bound is exclusive, so the index is 0 to EncPrimes.Length - 2.
            var xorValue = rnd.Next(0, EncPrimes.Length - 1);
            var outputStream = new MemoryStream((int)inputStream.Length + 1);
            inputStream.Position = 0;
            outputStream.Position = 0;

            //Store the initial start value
            outputStream.WriteByte((byte)xorValue);

            for (int i = 0; i < inputStream.Length; i++)
            {
                var value = (byte)inputStream.ReadByte();
                value ^= (EncPrimes[xorValue]);
                outputStream.WriteByte(value);
            }
            outputStream.Flush();
            inputStream.Position = 0;
            outputStream.Position = 0;
            return outputStream;
        }


        /// <summary>
        /// Layout: 8 index bytes, then 8-byte blocks XORed with the 64-bit key from EncPrimes at
        /// those indexes. The remaining 0 to 7 bytes are XORed with EncPrimes at index byte 2. For
        /// example, 21 input bytes give 8 + 16 + 5 = 29 output bytes. DecryptMemoryStream reads
        /// this layout back.
        /// </summary>
        public static MemoryStream EncryptMemoryStream(MemoryStream inputStream)
        {

            var xorValue = BitConverter.GetBytes((ulong)0);
            var xorRealValue = BitConverter.GetBytes((ulong)0);

            //Prepare to xor with other 0-255 int
            var rnd = new Random((int)DateTime.Now.Ticks);

            for (int a = 0; a < 8; a++)
            {
                xorValue[a] = (byte)rnd.Next(0, EncPrimes.Length - 1);
                xorRealValue[a] = EncPrimes[xorValue[a]];
            }


            // Taken now because xorValue is reused as the block read buffer below.
            var nextRand = xorValue[2];
            var outputStream = new MemoryStream((int)inputStream.Length + 8);
            inputStream.Position = 0;
            outputStream.Position = 0;

            //Store the primes at the start of the encrypted MemoryStream
            outputStream.Write(xorValue, 0, 8);

            // Data and key are both converted with BitConverter, so the 64-bit XOR equals XORing
            // byte j of each block with EncPrimes[xorValue[j]].
            var xorPrimes_64 = BitConverter.ToUInt64(xorRealValue, 0);



            // Unrolling the loop for 64-bit XOR operations using the eight 8-bit primes
            for (int i = 0; i < inputStream.Length / 8; i++)
            {
                inputStream.Read(xorValue, 0, 8);
                var value_64 = BitConverter.ToUInt64(xorValue, 0);

                value_64 ^= xorPrimes_64;

                outputStream.Write(BitConverter.GetBytes(value_64), 0, 8);

            }

            // Last few bytes (if input size is not a multiple of 8)
            for (int i = 0; i < inputStream.Length % 8; i++)
            {
                var value_8 = (byte)inputStream.ReadByte();
                value_8 ^= EncPrimes[nextRand];
                outputStream.WriteByte(value_8);
            }

            outputStream.Flush();
            inputStream.Position = 0;
            outputStream.Position = 0;
            outputStream.ReleaseUnused();
            return outputStream;
        }



        /// <summary>
        /// Produces the same layout as EncryptMemoryStream, so DecryptMemoryStream also reads its
        /// output.
        /// </summary>
        public static MemoryStream EncryptMemoryStream4(MemoryStream inputStream)
        {

            var xorValue = BitConverter.GetBytes((ulong)0);
            var xorRealValue = BitConverter.GetBytes((ulong)0);

            // Prepare to xor with other 0-255 int
            var rnd = new Random((int)DateTime.Now.Ticks);

            for (int i = 0; i < 8; i++)
            {
                xorValue[i] = (byte)rnd.Next(0, EncPrimes.Length - 1);
                xorRealValue[i] = EncPrimes[xorValue[i]];
            }


            var nextRand = xorValue[2];


            var outputStream = new MemoryStream((int)inputStream.Length + 8);

            inputStream.Position = 0;
            outputStream.Position = 0;

            //Store the primes at the start of the encrypted MemoryStream
            outputStream.Write(xorValue, 0, 8);

            var xorPrimes_64 = BitConverter.ToUInt64(xorRealValue, 0);

            // Unrolling the loop for 64-bit XOR operations using the eight 8-bit primes
            for (int i = 0; i < inputStream.Length / 8; i++)
            {
                inputStream.Read(xorValue, 0, 8);
                var value_64 = BitConverter.ToUInt64(xorValue, 0);

                value_64 ^= xorPrimes_64;

                outputStream.Write(BitConverter.GetBytes(value_64), 0, 8);

            }

            // Last few bytes (if input size is not a multiple of 8)
            for (int i = 0; i < inputStream.Length % 8; i++)
            {
                var value_8 = (byte)inputStream.ReadByte();
                value_8 ^= EncPrimes[nextRand];
                outputStream.WriteByte(value_8);
            }


            outputStream.Flush();
            inputStream.Position = 0;
            outputStream.Position = 0;
            outputStream.ReleaseUnused();
            return outputStream;
        }



        /// <summary>
        /// The input must be the output of EncryptMemoryStream or EncryptMemoryStream4, at least 8
        /// bytes long. A header byte at or beyond EncPrimes.Length makes the lookup throw.
        /// </summary>
        public static MemoryStream DecryptMemoryStream(MemoryStream inputStream)
        {
            //Reset the pointers
            inputStream.Position = 0;
            // The payload length excludes the 8-byte header.
            var streamSize = (int)inputStream.Length - 8;
            var xorValue = BitConverter.GetBytes((ulong)0);
            var xorRealValue = BitConverter.GetBytes((ulong)0);

            //Read the start bytes and configure xor primes
            for (int a = 0; a < 8; a++)
            {
                xorValue[a] = (byte)inputStream.ReadByte();
                xorRealValue[a] = EncPrimes[xorValue[a]];
            }


            // Must match the tail key index used when encrypting.
            var nextRand = xorValue[2];


            //Construct Outputstream memory stream and reset the pointers
            var outputStream = new MemoryStream(streamSize);
            outputStream.Position = 0;

            var xorPrimes_64 = BitConverter.ToUInt64(xorRealValue, 0);


            // Unrolling the loop for 64-bit XOR operations using the eight 8-bit primes
            for (int i = 0; i < streamSize / 8; i++)
            {
                inputStream.Read(xorValue, 0, 8);
                var value_64 = BitConverter.ToUInt64(xorValue, 0);
                value_64 ^= xorPrimes_64;
                outputStream.Write(BitConverter.GetBytes(value_64), 0, 8);
            }

            // Last few bytes (if input size is not a multiple of 8)
            for (int i = 0; i < streamSize % 8; i++)
            {
                var value_8 = (byte)inputStream.ReadByte();
                value_8 ^= EncPrimes[nextRand];
                outputStream.WriteByte(value_8);
            }



            outputStream.Flush();
            inputStream.Position = 0;
            outputStream.Position = 0;
            outputStream.ReleaseUnused();
            return outputStream;
        }

        /// <summary>
        /// Reverses EncryptMemoryStreamOld. The first byte is the index, so the output is one byte
        /// shorter than the input.
        /// </summary>
        public static MemoryStream DecryptMemoryStreamOld(MemoryStream inputStream)
        {
            //Prepare the object pointers
            var outputStream = new MemoryStream((int)inputStream.Length - 1);
            inputStream.Position = 0;
            outputStream.Position = 0;

            //Read the first byte
            int xorValue = inputStream.ReadByte();

            // Starts at 1 because the index byte was already consumed.
            for (int i = 1; i < inputStream.Length; i++)
            {
                var value = (byte)inputStream.ReadByte();
                value ^= (EncPrimes[xorValue]);
                outputStream.WriteByte(value);
            }

            outputStream.Flush();
            inputStream.Position = 0;
            outputStream.Position = 0;
            return outputStream;
        }

        /// <summary>
        /// Same one-byte-header layout as EncryptMemoryStreamOld, but here the index can be any
        /// EncPrimes entry.
        /// </summary>
        private static byte[] EncryptBytes(byte[] inputStream)
        {

            //Prepare to xor with other 0-255 int
            var rnd = new Random((int)DateTime.Now.Ticks);
            var xorValue = rnd.Next(0, EncPrimes.Length);
            byte[] outputStream = new byte[inputStream.Length + 1];

            //Store the initial start value
            outputStream[0] = (byte)xorValue;

            for (int i = 0; i < inputStream.Length; i++)
            {
                var value = inputStream[i];
                value ^= (EncPrimes[xorValue]);
                outputStream[i + 1] = value;
            }
            return outputStream;
        }

        private static byte[] DecryptBytes(byte[] inputStream)
        {
            //Prepare the object pointers
            var outputStream = new byte[inputStream.Length - 1];
            // A first byte at or beyond EncPrimes.Length makes the lookup throw.
            int xorValue = inputStream[0];
            for (int i = 1; i < inputStream.Length; i++)
            {
                var value = inputStream[i];
                value ^= (EncPrimes[xorValue]);
                outputStream[i - 1] = value;
            }
            return outputStream;
        }

        public static string EncryptString(string secretMessage)
        {
            // Null or empty input throws, so every encrypted string has at least one payload byte
            // after the header.
            if (string.IsNullOrEmpty(secretMessage))
                throw new ArgumentException("Secret Message Required!", nameof(secretMessage));

            var encryptedBytes = EncryptBytes(Encoding.UTF8.GetBytes(secretMessage));
            return Convert.ToBase64String(encryptedBytes);
        }
        public static string DecryptString(string encryptedMessage)
        {
            // Whitespace-only input also throws. Text that is not Base64 makes FromBase64String
            // throw.
            if (string.IsNullOrWhiteSpace(encryptedMessage))
                throw new ArgumentException("Encrypted Message Required!", nameof(encryptedMessage));


            var decryptedBytes = DecryptBytes(Convert.FromBase64String(encryptedMessage));
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
