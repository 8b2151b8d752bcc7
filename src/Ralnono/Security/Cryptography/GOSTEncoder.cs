using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Ralnono.Security.Cryptography
{
    /// <summary>
    /// GOST 28147-89 in simple replacement mode: every 8-byte block is enciphered on its own with
    /// a 32-byte key. The data length must be a multiple of 8.
    /// </summary>
    public class GOSTEncoder : IEncryptable
    {
        public byte[] Encode(byte[] data, byte[] key, bool isParallel = false)
        {
            return Process(true, data, key);
        }

        public byte[] Encode(byte[] data, uint[] keys, bool isParallel = false)
        {
            return Process(true, data, KeyBytes(keys));
        }

        public string Encode(string data, string key, bool isParallel = false)
        {
            throw new NotSupportedException();
        }

        public byte[] Encode(byte[] data, string key, bool isParallel = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the block cipher over every 8-byte block of data.
        /// </summary>
        internal static byte[] Process(bool forEncryption, byte[] data, byte[] key)
        {
            var engine = new Gost28147Engine();
            engine.Init(forEncryption, new KeyParameter(key));
            byte[] result = new byte[data.Length];
            for (int offset = 0; offset < data.Length; offset += 8)
            {
                engine.ProcessBlock(data, offset, result, offset);
            }
            return result;
        }

        /// <summary>
        /// The eight 32-bit key words, each little-endian.
        /// </summary>
        internal static byte[] KeyBytes(uint[] keys)
        {
            byte[] key = new byte[keys.Length * 4];
            Buffer.BlockCopy(keys, 0, key, 0, key.Length);
            return key;
        }
    }
}
