using System.Security.Cryptography;
using System.Text;

namespace TordaTo.Crypto
{
    /// <summary>
    /// Topic and key derivation for channels and inboxes, and AES-GCM envelopes for their payloads.
    /// Both peers derive the same topic and key from the channel name and passphrase alone.
    /// </summary>
    public static class ChannelCrypto
    {
        private const string TopicPrefix = "briredex/p2p/v1/";
        private const int NonceSize = 12;
        private const int TagSize = 16;

        // A binary envelope starts with this byte; a text envelope is Base64, which never does.
        private const byte BinaryMarker = 1;

        public static string DeriveTopic(string channel, string passphrase)
        {
            byte[] hash = SHA256.HashData(Secret(channel, passphrase));
            return TopicPrefix + Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
        }

        public static byte[] DeriveKey(string channel, string passphrase)
        {
            // HKDF keeps the key unrelated to the hash that is published as the topic.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret(channel, passphrase), 32, info: Encoding.UTF8.GetBytes("channel-key"));
        }

        /// <summary>Base64 of nonce, ciphertext and tag; the result is sent as UTF-8 text.</summary>
        public static string Encrypt(string plaintext, byte[] key)
        {
            return Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(plaintext), key, 0));
        }

        /// <summary>The plaintext, or an empty string for anything that can't be decrypted.</summary>
        public static string Decrypt(string envelope, byte[] key)
        {
            try
            {
                byte[]? plain = Open(Convert.FromBase64String(envelope), key);
                return plain == null ? "" : Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>The marker byte 1, then nonce, ciphertext and tag.</summary>
        public static byte[] EncryptBinary(byte[] data, byte[] key)
        {
            byte[] envelope = Seal(data, key, 1);
            envelope[0] = BinaryMarker;
            return envelope;
        }

        /// <summary>The data, or null for anything that can't be decrypted.</summary>
        public static byte[]? DecryptBinary(ReadOnlySpan<byte> payload, byte[] key)
        {
            if (payload.Length == 0 || payload[0] != BinaryMarker) return null;
            return Open(payload[1..], key);
        }

        private static byte[] Secret(string channel, string passphrase) =>
            Encoding.UTF8.GetBytes(channel + "\n" + passphrase);

        // Leaves `offset` bytes free at the start of the result for the caller's header.
        private static byte[] Seal(byte[] plain, byte[] key, int offset)
        {
            byte[] output = new byte[offset + NonceSize + plain.Length + TagSize];
            var nonce = output.AsSpan(offset, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plain, output.AsSpan(offset + NonceSize, plain.Length), output.AsSpan(output.Length - TagSize));
            return output;
        }

        private static byte[]? Open(ReadOnlySpan<byte> sealedData, byte[] key)
        {
            if (sealedData.Length < NonceSize + TagSize) return null;
            var cipher = sealedData[NonceSize..^TagSize];
            byte[] plain = new byte[cipher.Length];
            try
            {
                using var aes = new AesGcm(key, TagSize);
                aes.Decrypt(sealedData[..NonceSize], cipher, sealedData[^TagSize..], plain);
                return plain;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
