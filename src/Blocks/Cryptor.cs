using System;

namespace Blocks
{
    /// <summary>
    /// XXTEA (corrected Block TEA) over little-endian 32-bit words (Buffer.BlockCopy: little-endian hosts). Output layout: the data words
    /// followed by one word holding the original byte length, at least 2 words in all, encrypted
    /// together; Decrypt checks that length and returns null when it does not fit.
    /// </summary>
    public class Cryptor
    {
        private const uint Delta = 0x9E3779B9;
        private CryptAlgo algo = CryptAlgo.XXTea;

        public void SetUp(CryptAlgo algo)
        {
            this.algo = algo;
        }

        public byte[] Encrypt(byte[] data, byte[] key)
        {
            if (data == null)
            {
                return null;
            }
            int n = Math.Max(2, (data.Length + 3) / 4 + 1);
            uint[] v = new uint[n];
            Buffer.BlockCopy(data, 0, v, 0, data.Length);
            v[n - 1] = (uint)data.Length;
            Encode(v, FoldKey(key));
            return ToBytes(v, n * 4);
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            if (data == null || data.Length < 8 || data.Length % 4 != 0)
            {
                return null;
            }
            int n = data.Length / 4;
            uint[] v = new uint[n];
            Buffer.BlockCopy(data, 0, v, 0, data.Length);
            Decode(v, FoldKey(key));
            uint len = v[n - 1];
            if (len > (uint)(n - 1) * 4 || Math.Max(2, ((int)len + 3) / 4 + 1) != n)
            {
                return null;
            }
            return ToBytes(v, (int)len);
        }

        // The key bytes are folded by XOR into 16 bytes (byte i goes to i % 16), so every byte of the 128-byte key counts.
        private static uint[] FoldKey(byte[] key)
        {
            byte[] k = new byte[16];
            if (key != null)
            {
                for (int i = 0; i < key.Length; i++) { k[i % 16] ^= key[i]; }
            }
            uint[] w = new uint[4];
            for (int i = 0; i < 4; i++) { w[i] = BitConverter.ToUInt32(k, i * 4); }
            return w;
        }

        private static byte[] ToBytes(uint[] v, int length)
        {
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(v, 0, bytes, 0, length);
            return bytes;
        }

        private static uint Mx(uint sum, uint y, uint z, int p, uint e, uint[] k)
        {
            return (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(p & 3) ^ e] ^ z));
        }

        private static void Encode(uint[] v, uint[] k)
        {
            int n = v.Length;
            int rounds = 6 + 52 / n;
            uint sum = 0, z = v[n - 1], y;
            while (rounds-- > 0)
            {
                sum += Delta;
                uint e = (sum >> 2) & 3;
                int p;
                for (p = 0; p < n - 1; p++)
                {
                    y = v[p + 1];
                    z = v[p] += Mx(sum, y, z, p, e, k);
                }
                y = v[0];
                z = v[n - 1] += Mx(sum, y, z, p, e, k);
            }
        }

        private static void Decode(uint[] v, uint[] k)
        {
            int n = v.Length;
            int rounds = 6 + 52 / n;
            uint sum = (uint)rounds * Delta, y = v[0], z;
            while (rounds-- > 0)
            {
                uint e = (sum >> 2) & 3;
                int p;
                for (p = n - 1; p > 0; p--)
                {
                    z = v[p - 1];
                    y = v[p] -= Mx(sum, y, z, p, e, k);
                }
                z = v[n - 1];
                y = v[0] -= Mx(sum, y, z, p, e, k);
                sum -= Delta;
            }
        }
    }
}
