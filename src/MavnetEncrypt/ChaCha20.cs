// Stands in for the maker's MavnetEncrypt.ChaCha20 (used by mavnetSatComm to encrypt satellite messages):
// ChaCha20 from libsodium (Sodium.Core); key = SHA-256 of the key string; output = 8-byte nonce + ciphertext.
using System.Security.Cryptography;
using System.Text;
using Sodium;

namespace MavnetEncrypt
{
    public class ChaCha20
    {
        readonly byte[] key;

        public ChaCha20(string key)
        {
            this.key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        public byte[] Encrypt(byte[] message)
        {
            byte[] nonce = StreamEncryption.GenerateNonceChaCha20();
            byte[] cipher = StreamEncryption.EncryptChaCha20(message, nonce, key);
            return nonce.Concat(cipher).ToArray();
        }
    }
}
