using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;


namespace Quabelix.Util
{

    public static class SecureStringUtil
    {

        /// <summary>
        /// Marks the start of the key-based export format; the remainder is Base64 of UTF-16 text
        /// "2|iv|data".
        /// </summary>
        private const string SecureStringExportHeader = @"76492d1116743f0423413b16050a5345";


        /// <summary>
        /// Decrypts a hex string produced with per-user or machine system encryption into a
        /// read-only SecureString.
        /// </summary>
        public static SecureString ConvertToSecureString(string protectedString, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            byte[] data;
            byte[] plaintextData;
            SecureString secureString;

            if (protectedString == null) {
                throw new ArgumentNullException(nameof(protectedString));
            }

            try {
                // Each byte is two hex digits, so an odd length or a non-hex pair is reported as
                // an invalid protected string.
                data = BinHexStringToByteArray(protectedString);
            }
            catch (FormatException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }


            try {
                // No extra entropy is used, so the other side must also protect with null entropy.
                plaintextData = ProtectedData.Unprotect(data, (byte[])null, scope);
            }
            catch (CryptographicException ex) {
                throw new InvalidOperationException("Failed to decrypt data", ex);
            }


            secureString = SecureStringFromUnicodeByteArray(plaintextData);
            secureString.MakeReadOnly();
            return secureString;
        }


        /// <summary>
        /// Reads the key-based export format: header, Base64 of UTF-16 "2|Base64 IV|hex
        /// ciphertext", with AES-CBC under the given key.
        /// </summary>
        public static SecureString ConvertToSecureString(string protectedString, byte[] key)
        {
            if (protectedString == null) {
                throw new ArgumentNullException(nameof(protectedString));
            }

            if (key == null) {
                throw new ArgumentNullException(nameof(key));
            }

            // AES accepts only these key sizes, e.g. a 32-byte key is 256 bits.
            var keyBitLength = key.Length * 8;
            if (keyBitLength != 128 &&
                keyBitLength != 192 &&
                keyBitLength != 256) {
                throw new ArgumentException("Key must be either 128 bits, 192 bits, or 256 bits.", nameof(key));
            }

            // The header must start the string; letter case is ignored.
            if (protectedString.IndexOf(SecureStringExportHeader, StringComparison.OrdinalIgnoreCase) != 0) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString));
            }

            var printableBytesString = protectedString.Substring(SecureStringExportHeader.Length);

            // Unprint and decode data
            string versionedDataString;
            try {
                // Throwing on invalid bytes turns malformed UTF-16 into an invalid-string error
                // rather than replacement characters.
                versionedDataString = new UnicodeEncoding(false, false, true).GetString(Convert.FromBase64String(printableBytesString));
            }
            catch (FormatException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }


            // Split data
            var versionedDataStrings = versionedDataString.Split('|');
            // Only version 2 with exactly an IV and data part is accepted.
            if (versionedDataStrings.Length != 3 ||
                versionedDataStrings[0] != "2") {
                throw new ArgumentException("Invalid protected string", nameof(protectedString));
            }

            var encryptedData = versionedDataStrings[2];
            var iv = versionedDataStrings[1];

            // Parse data
            byte[] ivData;
            byte[] data;
            try {
                ivData = Convert.FromBase64String(iv);
                data = BinHexStringToByteArray(encryptedData);
            }
            catch (FormatException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex) {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }


            // Decrypt data
            byte[] plaintextData;
            try {
                plaintextData = Decrypt(data, key, ivData);
            }
            catch (CryptographicException ex) {
                throw new InvalidOperationException("Failed to decrypt data", ex);
            }


            // Return SecureString
            var secureString = SecureStringFromUnicodeByteArray(plaintextData);
            secureString.MakeReadOnly();
            return secureString;
        }


        /// <summary>
        /// The key bytes come from the SecureString's UTF-16 characters, so e.g. 16 characters give
        /// a 256-bit key; the copy is cleared afterwards.
        /// </summary>
        public static SecureString ConvertToSecureString(string protectedString, SecureString secureKey)
        {
            if (secureKey == null) {
                throw new ArgumentNullException(nameof(secureKey));
            }

            var keyData = SecureStringToByteArray(secureKey);
            try {
                return ConvertToSecureString(protectedString, keyData);
            }
            finally {
                Array.Clear(keyData, 0, keyData.Length);
            }
        }


        /// <summary>
        /// Output is lowercase hex of the system-encrypted UTF-16 bytes, readable by the matching
        /// ConvertToSecureString.
        /// </summary>
        public static string ConvertFromSecureString(SecureString secureString, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (secureString == null) {
                throw new ArgumentNullException(nameof(secureString));
            }

            var plaintextData = SecureStringToByteArray(secureString);
            byte[] encryptedData;

            try {
                try {
                    encryptedData = ProtectedData.Protect(plaintextData, (byte[])null, scope);
                }
                catch (CryptographicException ex) {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to encrypt {0}", nameof(SecureString)), ex);
                }
            }
            finally {
                // Clears the plaintext copy whether encryption succeeds or fails.
                Array.Clear(plaintextData, 0, plaintextData.Length);
            }

            return ByteArrayToBinHexString(encryptedData);
        }


        public static string ConvertFromSecureString(SecureString secureString, byte[] key)
        {
            if (secureString == null) {
                throw new ArgumentNullException(nameof(secureString));
            }

            if (key == null) {
                throw new ArgumentNullException(nameof(key));
            }

            var keyBitLength = key.Length * 8;
            if (keyBitLength != 128 &&
                keyBitLength != 192 &&
                keyBitLength != 256) {
                throw new ArgumentException("Key must be either 128 bits, 192 bits, or 256 bits.", nameof(key));
            }

            var plaintextData = SecureStringToByteArray(secureString);
            byte[] encryptedData, iv;
            try {
                try {
                    (encryptedData, iv) = Encrypt(plaintextData, key);
                }
                catch (CryptographicException ex) {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to encrypt {0}", nameof(SecureString)), ex);
                }
            }
            finally {
                Array.Clear(plaintextData, 0, plaintextData.Length);
            }

            // Create key-encrypted data
            var ivString = Convert.ToBase64String(iv);
            var encryptedDataString = ByteArrayToBinHexString(encryptedData);
            var versionedDataString = string.Format(CultureInfo.InvariantCulture, @"2|{0}|{1}", ivString, encryptedDataString);
            // Produces the same layout that the key-based ConvertToSecureString parses.
            return SecureStringExportHeader + Convert.ToBase64String(Encoding.Unicode.GetBytes(versionedDataString));
        }


        public static string ConvertFromSecureString(SecureString secureString, SecureString secureKey)
        {
            if (secureString == null) {
                throw new ArgumentNullException(nameof(secureString));
            }

            if (secureKey == null) {
                throw new ArgumentNullException(nameof(secureKey));
            }

            var keyData = SecureStringToByteArray(secureKey);
            try {
                return ConvertFromSecureString(secureString, keyData);
            }
            finally {
                Array.Clear(keyData, 0, keyData.Length);
            }
        }


        /// <summary>
        /// Returns UTF-16 bytes, two per character; the caller owns the array and should clear it.
        /// </summary>
        public static byte[] SecureStringToByteArray(SecureString secureString)
        {
            // 2 bytes per unicode char
            var data = new byte[secureString.Length * 2];
            var intPtr = IntPtr.Zero;
            try {
                intPtr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                Marshal.Copy(intPtr, data, 0, data.Length);
                return data;
            }
            finally {
                // The following also zeros the memory block
                Marshal.ZeroFreeCoTaskMemUnicode(intPtr);
            }
        }


        /// <summary>
        /// Places the secret in an ordinary managed string that cannot be cleared.
        /// </summary>
        public static string DangerousSecureStringToString(SecureString secureString)
        {
            var intPtr = IntPtr.Zero;
            try {
                intPtr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                return Marshal.PtrToStringUni(intPtr);
            }
            finally {
                Marshal.ZeroFreeCoTaskMemUnicode(intPtr);
            }
        }


        public static SecureString DangerousSecureStringFromString(string plaintext)
        {
            var secureString = new SecureString();

            // Copy the characters outside the string so they can be overwritten without unsafe code
            var chars = plaintext.ToCharArray();
            foreach (var c in chars) {
                secureString.AppendChar(c);
            }

            secureString.MakeReadOnly();
            return secureString;
        }


        /// <summary>
        /// Parses two hex digits per byte, e.g. "0aff" becomes 0x0A, 0xFF.
        /// </summary>
        private static byte[] BinHexStringToByteArray(string binHexString)
        {
            if (binHexString.Length % 2 != 0) {
                throw new ArgumentException("Invalid bin-hex string", nameof(binHexString));
            }

            var data = new byte[binHexString.Length / 2];
            for (var i = 0; i < data.Length; i++) {
                data[i] = byte.Parse(binHexString.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }

            return data;
        }


        /// <summary>
        /// Writes each byte as two lowercase hex digits.
        /// </summary>
        private static string ByteArrayToBinHexString(IReadOnlyCollection<byte> data)
        {
            var sb = new StringBuilder(data.Count * 2);
            foreach (var b in data) {
                sb.Append(string.Format(CultureInfo.InvariantCulture, @"{0:x2}", b));
            }

            return sb.ToString();
        }


        // Fills the byte array with zeros
        private static SecureString SecureStringFromUnicodeByteArray(byte[] data)
        {
            var secureString = new SecureString();
            var charCount = Encoding.Unicode.GetCharCount(data);

            System.Diagnostics.Debug.Assert(charCount == 0 || data.Length / charCount == 2, "data.Length / charCount == sizeof(char)");

            // Each character is decoded from its own byte pair and that pair is zeroed at once,
            // leaving the input cleared.
            for (var i = 0; i < charCount; ++i) {
                // Get and secret the two bytes of the current unicode char
                var pc = new[] { (char)(data[i * 2] | (data[i * 2 + 1] << 8)) };
                data[i * 2] = 0;
                data[i * 2 + 1] = 0;

                secureString.AppendChar(pc[0]);

                // Clear the string storage
                pc[0] = '\0';
            }

            return secureString;
        }


        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = @"Not a real issue")]
        private static (byte[] encrypted, byte[] iv) Encrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create()) {
                System.Diagnostics.Debug.Assert(aes != null, "aes != null");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // Aes.Create supplies a random IV, which is returned for storage.
                var iv = aes.IV;

                using (var transform = aes.CreateEncryptor(key, iv)) {
                    using (var ms = new MemoryStream()) {
                        using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write)) {
                            cs.Write(data, 0, data.Length);
                            cs.FlushFinalBlock();

                            var encryptedData = ms.ToArray();
                            return (encryptedData, iv);
                        }
                    }
                }
            }
        }


        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = @"Not a real issue")]
        private static byte[] Decrypt(byte[] encryptedData, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create()) {
                System.Diagnostics.Debug.Assert(aes != null, "aes != null");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var transform = aes.CreateDecryptor(key, iv)) {
                    using (var ms = new MemoryStream(encryptedData)) {
                        using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Read)) {
                            // Plaintext can be no longer than the ciphertext under PKCS7, so this
                            // buffer is large enough; the intermediate copy is cleared.
                            var data = new byte[encryptedData.Length];
                            var count = 0;
                            int read;
                            while (count < data.Length && (read = cs.Read(data, count, data.Length - count)) > 0) {
                                count += read;
                            }
                            var plainTextData = new byte[count];
                            Array.Copy(data, plainTextData, count);
                            Array.Clear(data, 0, data.Length);
                            return plainTextData;
                        }
                    }
                }
            }
        }

    }

}
