using System;
using System.Security.Cryptography;

namespace Blocks
{
    /// <summary>
    /// Checks signed files with an RSA public key (PEM text, "-----BEGIN PUBLIC KEY-----").
    /// Signed file layout: [int32 little-endian signature length][signature][payload]; the signature
    /// is RSA PKCS#1 v1.5 with SHA-256 over the payload (for scripts: the encrypted script bytes).
    /// A key that cannot be read makes every verification fail; nothing here throws on bad input.
    /// </summary>
    public class Signature
    {
        private readonly RSA rsa;

        public Signature(string publicKey)
        {
            RSA key = RSA.Create();
            try
            {
                key.ImportFromPem(publicKey);
                rsa = key;
            }
            catch (Exception)
            {
                key.Dispose();
            }
        }

        /// <summary>
        /// Returns the payload when the signature verifies, else null. skipVerify = true returns the
        /// payload of a well-formed file without checking the signature (the loader passes false).
        /// </summary>
        public byte[] LoadAndVerify(byte[] data, bool skipVerify)
        {
            if (data == null || data.Length < 4)
            {
                return null;
            }
            int sigLength = BitConverter.ToInt32(data, 0);
            if (sigLength <= 0 || sigLength > data.Length - 4)
            {
                return null;
            }
            byte[] payload = new byte[data.Length - 4 - sigLength];
            Buffer.BlockCopy(data, 4 + sigLength, payload, 0, payload.Length);
            if (skipVerify)
            {
                return payload;
            }
            if (rsa == null)
            {
                return null;
            }
            try
            {
                bool ok = rsa.VerifyData(payload, new ReadOnlySpan<byte>(data, 4, sigLength), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return ok ? payload : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
