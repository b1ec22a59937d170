/*
 * Turns objects into indented JSON with Newtonsoft and AES-encrypts them, and reverses the
 * process. Encrypt puts the new random IV in plain form at the start of a MemoryStream, followed
 * by the ciphertext. Decrypt reads that many bytes back as the IV and decrypts the rest, so the
 * Decrypt methods only accept data laid out by Encrypt with the same key. The public methods
 * differ only in the form they take or return: a byte array, a stream or a Base64 string. The key
 * is the ASCII bytes of the key string, so it must be 16, 24 or 32 characters long or AES rejects
 * it.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace Application.Utilities
{
    public class Security
    {
        public static T? DecryptFromArray<T>(
            string encryptionKey,
            byte[] encryptedObject)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (encryptedObject == null)
            {
                throw new ArgumentNullException(nameof(encryptedObject));
            }

            using (var stream = new MemoryStream(encryptedObject))
            {
                return JsonConvert.DeserializeObject<T>(Decrypt(encryptionKey, stream) ?? "");
            }
        }

        public static T? DecryptFromStream<T>(
            string encryptionKey,
            Stream encryptedObject)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (encryptedObject == null)
            {
                throw new ArgumentNullException(nameof(encryptedObject));
            }

            // Decrypt builds its CryptoStream without leaveOpen, so disposing it also closes the
            // caller's stream. The stream must be positioned at the start of the IV.
            return JsonConvert.DeserializeObject<T>(Decrypt(encryptionKey, encryptedObject) ?? "");
        }

        public static T? DecryptFromString<T>(
            string encryptionKey,
            string encryptedObject)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (string.IsNullOrEmpty(encryptedObject))
            {
                throw new ArgumentNullException(nameof(encryptedObject));
            }

            // Input that is not valid Base64 makes FromBase64String throw a FormatException before
            // any decryption happens.
            using (var stream =
                new MemoryStream(Convert.FromBase64String(encryptedObject)))
            {
                return JsonConvert.DeserializeObject<T>(Decrypt(encryptionKey, stream) ?? "");
            }
        }

        private static string Decrypt(string encryptionKey, Stream stream)
        {
            using (Aes aesAlg = Aes.Create())
            {
                byte[] key = Encoding.ASCII.GetBytes(encryptionKey);
                // The IV is one AES block, 16 bytes, and comes from the front of the stream, not
                // from aesAlg.
                byte[] iv = new byte[aesAlg.IV.Length];
                int numBytesToRead = aesAlg.IV.Length;
                int numBytesRead = 0;
                // Read may return fewer bytes than asked for, so the loop keeps reading until the
                // whole IV is filled. If the stream ends early, any unread IV bytes stay zero.
                while (numBytesToRead > 0)
                {
                    int n = stream.Read(iv, numBytesRead, numBytesToRead);
                    if (n == 0) break;

                    numBytesRead += n;
                    numBytesToRead -= n;
                }

                // Decryption starts at the stream position just after the IV. The default PKCS7
                // padding is removed as ReadToEnd reaches the end.
                using (CryptoStream csDecrypt = new CryptoStream(stream, aesAlg.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }

        public static byte[] EncryptToArray<T>(string encryptionKey, T? obj)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            string jsonObject = JsonConvert.SerializeObject(obj, Formatting.Indented);

            // Encrypt always returns a MemoryStream, so the cast succeeds. ToArray copies the
            // whole buffer no matter where Position is.
            return (Encrypt(encryptionKey, jsonObject) as MemoryStream)?.ToArray() ?? Array.Empty<byte>();
        }

        public static Stream EncryptToStream<T>(string encryptionKey, T? obj)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            string jsonObject = JsonConvert.SerializeObject(obj, Formatting.Indented);
            // The caller owns the returned stream. It is rewound to 0 so it starts with the IV.
            return Encrypt(encryptionKey, jsonObject);
        }

        public static string EncryptToString<T>(string encryptionKey, T? obj)
            where T : class
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new ArgumentNullException(nameof(encryptionKey));
            }

            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            string jsonObject = JsonConvert.SerializeObject(obj, Formatting.Indented);

            var ms = (Encrypt(encryptionKey, jsonObject) as MemoryStream)!;
            var byteArray = ms?.ToArray() ?? Array.Empty<byte>();

            return Convert.ToBase64String(byteArray);
        }

        private static Stream Encrypt(string encryptionKey, string jsonObject)
        {
            // This is not in a using block because the stream is the return value.
            MemoryStream memoryStream = new MemoryStream();
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.ASCII.GetBytes(encryptionKey);
                // Each Aes.Create produces a fresh random IV, so encrypting the same object twice
                // gives different output.
                var IV = aesAlg.IV;
                memoryStream.Write(IV, 0, IV.Length);
                // leaveOpen keeps memoryStream usable after disposal. Disposing the StreamWriter
                // flushes UTF-8 text into csEncrypt, and disposing csEncrypt then writes the final
                // padded block. For example, 20 bytes of JSON become 32 bytes of ciphertext, and
                // with the 16-byte IV the total is 48 bytes.
                using (CryptoStream csEncrypt = new CryptoStream(
                    memoryStream,
                    aesAlg.CreateEncryptor(),
                    CryptoStreamMode.Write,
                    leaveOpen: true))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(jsonObject);
                    }
                }
            }
            // The stream is rewound so readers such as Decrypt see the IV first.
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
