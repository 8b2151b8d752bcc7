/*
 * Decrypts by handing the byte-key and word-key overloads to GOSTEncoder.Process with
 * forEncryption false, so decryption shares the encoder's 8-byte block loop and key packing. The
 * isParallel flag is ignored, and the string-key overloads throw NotSupportedException.
 */
using System;

namespace Ralnono.Security.Cryptography
{
    /// <summary>
    /// Reverses GOSTEncoder: GOST 28147-89 simple replacement over 8-byte blocks.
    /// </summary>
    public class GOSTDecoder : IDecryptable
    {
        public byte[] Decode(byte[] data, byte[] key, bool isParallel = false)
        {
            return GOSTEncoder.Process(false, data, key);
        }

        public byte[] Decode(byte[] data, uint[] keys, bool isParallel = false)
        {
            // Each key word becomes four bytes, so eight words give the 32-byte key the cipher
            // takes.
            return GOSTEncoder.Process(false, data, GOSTEncoder.KeyBytes(keys));
        }

        public string Decode(string data, string key, bool isParallel = false)
        {
            throw new NotSupportedException();
        }

        public byte[] Decode(byte[] data, string key, bool isParallel = false)
        {
            throw new NotSupportedException();
        }
    }
}
