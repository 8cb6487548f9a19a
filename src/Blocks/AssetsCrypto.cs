/*
 * Encrypts and decrypts asset bytes with a key derived from the asset's file name. The key maps
 * each character of the name onto a fixed 32-character table, and a shared Cryptor set up once for
 * XXTea does the work, so Encrypt and Decrypt must get the same file name.
 */
using System.Text;
using UnityEngine;

namespace Blocks
{
    public static class AssetsCrypto
    {
        private static Cryptor cryptor;
        static AssetsCrypto()
        {
            cryptor = new Cryptor();
            cryptor.SetUp(CryptAlgo.XXTea);
        }
        private static char[] m_CryptKey;
        private static char[] cryptKey
        {
            get
            {
                if (m_CryptKey == null)
                {
                    m_CryptKey = ("OFB64LVKGHQXZTDNCS72J5W3AEYIRPMU").ToCharArray();
                }
                return m_CryptKey;
            }
        }

        /// <summary>
        /// Each character's code modulo the table length selects a table character. Example: code
        /// 65 with 32 entries selects index 1. The key keeps the name's length and is encoded as
        /// UTF-32, four bytes per character.
        /// </summary>
        private static byte[] GetKey(string input)
        {
            char[] chars = input.ToCharArray();
            char[] target = new char[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                int num = System.Convert.ToInt32(chars[i]);
                num = num % cryptKey.Length;
                target[i] = cryptKey[num];
            }
            var str = new string(target);
            return Encoding.UTF32.GetBytes(str);
        }


        public static byte[] Encrypt(string fileName,byte[] data)
        {
            var key = GetKey(fileName);
            return cryptor.Encrypt(data, key);
        }

        public static byte[] Decrypt(string fileName,byte[] data)
        {
            var key = GetKey(fileName);
            return cryptor.Decrypt(data, key);
        }
    }
}
