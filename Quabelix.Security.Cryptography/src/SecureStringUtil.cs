using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Quabelix.Security.Cryptography
{
    public static class SecureStringUtil
    {
        private const string SecureStringExportHeader = "76492d1116743f0423413b16050a5345";

        /// <summary>
        ///  Converts a string that was exported using <see cref="ConvertFromSecureString(SecureString, DataProtectionScope)" />
        ///  back to a secure string
        /// </summary>
        /// <param name="protectedString">The protected string that was exported using <see cref="ConvertFromSecureString(SecureString, DataProtectionScope)" />. Cannot be null.</param>
        /// <param name="scope">
        /// One if the <see cref="DataProtectionScope" /> enumeration values
        /// that specifies the scope of encryption used to protect data.
        /// </param>
        /// <returns>A <see cref="SecureString" /> created from <paramref name="protectedString" /></returns>
        public static SecureString ConvertToSecureString(string protectedString, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (protectedString == null)
                throw new ArgumentNullException(nameof(protectedString));

            byte[] encryptedData;
            try
            {
                encryptedData = BinHexStringToByteArray(protectedString);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }

            byte[] plainTextData;
            try
            {
                plainTextData = ProtectedData.Unprotect(encryptedData, null, scope);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException("Failed to decrypt data", ex);
            }

            SecureString result = SecureStringFromUnicodeByteArray(plainTextData);
            result.MakeReadOnly();
            return result;
        }

        /// <summary>
        ///  Exports the contents of the <paramref name="secureString" /> as a protected encrypted string
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to export. Cannot be null.</param>
        /// <param name="scope">
        /// One if the <see cref="DataProtectionScope" /> enumeration values
        /// that specifies the scope of encryption used to protect data.
        /// </param>
        /// <returns>The encrypted string that can be imported using <see cref="ConvertToSecureString(string, DataProtectionScope)" />.</returns>
        public static string ConvertFromSecureString(SecureString secureString, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            byte[] plainTextData = SecureStringToByteArray(secureString);
            byte[] encryptedData;
            try
            {
                try
                {
                    encryptedData = ProtectedData.Protect(plainTextData, null, scope);
                }
                catch (CryptographicException ex)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to encrypt {0}", nameof(SecureString)), ex);
                }
            }
            finally
            {
                Array.Clear(plainTextData, 0, plainTextData.Length);
            }

            return ByteArrayToBinHexString(encryptedData);
        }

        /// <summary>
        ///  Converts a string that was exported using <see cref="ConvertFromSecureString(SecureString, byte[])" />
        ///  back to a secure string
        /// </summary>
        /// <param name="protectedString">The protected string that was exported using <see cref="ConvertFromSecureString(SecureString, byte[])" />. Cannot be null.</param>
        /// <param name="key">
        /// The key that was used to export the string. Must have length 128, 192 or 256 bits.
        /// </param>
        /// <returns>A <see cref="SecureString" /> created from <paramref name="protectedString" /></returns>
        public static SecureString ConvertToSecureString(string protectedString, byte[] key)
        {
            if (protectedString == null)
                throw new ArgumentNullException(nameof(protectedString));
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (key.Length != 128 / 8 && key.Length != 192 / 8 && key.Length != 256 / 8)
                throw new ArgumentException("Key must be either 128 bits, 192 bits, or 256 bits.", nameof(key));

            // Strip header
            if (protectedString.IndexOf(SecureStringExportHeader, StringComparison.OrdinalIgnoreCase) != 0)
                throw new ArgumentException("Invalid protected string", nameof(protectedString));
            string protectedString2 = protectedString.Substring(SecureStringExportHeader.Length);

            // Unwrap from base64
            string encryptedString;
            try
            {
                encryptedString = new UnicodeEncoding(false, false, true).GetString(Convert.FromBase64String(protectedString2));
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }

            // Split to IV and data
            string[] splitString = encryptedString.Split('|');
            if (splitString.Length != 3 || splitString[0] != "2")
                throw new ArgumentException("Invalid protected string", nameof(protectedString));

            byte[] iv;
            byte[] encryptedData;
            try
            {
                iv = Convert.FromBase64String(splitString[1]);
                encryptedData = BinHexStringToByteArray(splitString[2]);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("Invalid protected string", nameof(protectedString), ex);
            }

            // Decrypt
            byte[] plainTextData;
            try
            {
                plainTextData = Decrypt(encryptedData, key, iv);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException("Failed to decrypt data", ex);
            }

            // Convert to a SecureString
            SecureString result = SecureStringFromUnicodeByteArray(plainTextData);
            result.MakeReadOnly();
            return result;
        }

        /// <summary>
        ///  Converts a string that was exported using <see cref="ConvertFromSecureString(SecureString, SecureString)" />
        ///  back to a secure string
        /// </summary>
        /// <param name="protectedString">The protected string that was exported using <see cref="ConvertFromSecureString(SecureString, SecureString)" />. Cannot be null.</param>
        /// <param name="secureKey">
        /// The key that was used to export the string.
        /// </param>
        /// <returns>A <see cref="SecureString" /> created from <paramref name="protectedString" /></returns>
        public static SecureString ConvertToSecureString(string protectedString, SecureString secureKey)
        {
            if (secureKey == null)
                throw new ArgumentNullException(nameof(secureKey));

            byte[] keyBytes = SecureStringToByteArray(secureKey);
            try
            {
                return ConvertToSecureString(protectedString, keyBytes);
            }
            finally
            {
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }
        }

        /// <summary>
        ///  Exports the contents of the <paramref name="secureString" /> as a protected encrypted string
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to export. Cannot be null.</param>
        /// <param name="key">
        /// The key that was used to export the string. Must have length 128, 192 or 256 bits.
        /// </param>
        /// <returns>The encrypted string that can be imported using <see cref="ConvertToSecureString(string, byte[])" />.</returns>
        public static string ConvertFromSecureString(SecureString secureString, byte[] key)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (key.Length != 128 / 8 && key.Length != 192 / 8 && key.Length != 256 / 8)
                throw new ArgumentException("Key must be either 128 bits, 192 bits, or 256 bits.", nameof(key));

            byte[] plainTextData = SecureStringToByteArray(secureString);
            byte[] encryptedData, iv;
            try
            {
                try
                {
                    (encryptedData, iv) = Encrypt(plainTextData, key);
                }
                catch (CryptographicException ex)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to encrypt {0}", nameof(SecureString)), ex);
                }
            }
            finally
            {
                Array.Clear(plainTextData, 0, plainTextData.Length);
            }

            string string1 = string.Format(CultureInfo.InvariantCulture, "2|{0}|{1}",
                Convert.ToBase64String(iv),
                ByteArrayToBinHexString(encryptedData));

            return SecureStringExportHeader + Convert.ToBase64String(Encoding.Unicode.GetBytes(string1));
        }

        /// <summary>
        ///  Exports the contents of the <paramref name="secureString" /> as a protected encrypted string
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to export. Cannot be null.</param>
        /// <param name="secureKey">The key that was used to export the string.</param>
        /// <returns>The encrypted string that can be imported using <see cref="ConvertToSecureString(string, SecureString)" />.</returns>
        public static string ConvertFromSecureString(SecureString secureString, SecureString secureKey)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));
            if (secureKey == null)
                throw new ArgumentNullException(nameof(secureKey));

            byte[] keyBytes = SecureStringToByteArray(secureKey);
            try
            {
                return ConvertFromSecureString(secureString, keyBytes);
            }
            finally
            {
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }
        }

        /// <summary>
        ///  Encodes a secure string as an UTF-16 byte-array
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to encode. Cannot be null.</param>
        /// <returns>The byte array.</returns>
        public static byte[] SecureStringToByteArray(SecureString secureString)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            byte[] result = new byte[secureString.Length * 2];
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                Marshal.Copy(ptr, result, 0, result.Length);
                return result;
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(ptr);
            }
        }

        /// <summary>
        ///  Encodes a secure string as a char array
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to encode. Cannot be null.</param>
        /// <returns>The char array</returns>
        public static char[] SecureStringToCharArray(SecureString secureString)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            char[] result = new char[secureString.Length];
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                Marshal.Copy(ptr, result, 0, secureString.Length * Marshal.SizeOf<char>());
                return result;
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(ptr);
            }
        }

        /// <summary>
        ///  Converts an array of chars to a read-only secure string
        /// </summary>
        /// <param name="plaintext">The array of chars. Cannot be null.</param>
        /// <returns>The <see cref="SecureString" /> created from <paramref name="plaintext" /></returns>
        public static SecureString SecureStringFromCharArray(char[] plaintext)
        {
            if (plaintext == null)
                throw new ArgumentNullException(nameof(plaintext));

            SecureString secureString = new SecureString();
            foreach (char ch in plaintext)
                secureString.AppendChar(ch);
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Converts a secure string to a regular string. Think carefully about whether you really want to do this!
        /// Any string you create in your code will stay in memory until the garbage collector happens to remove it.
        /// There is no way of forcing the garbage collector to run.
        /// </summary>
        /// <param name="secureString">The <see cref="SecureString" /> to convert. Cannot be null.</param>
        /// <returns>The string created from <paramref name="secureString" />.</returns>
        public static string DangerousSecureStringToString(SecureString secureString)
        {
            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(ptr);
            }
        }

        /// <summary>
        ///  Converts a regular string to a secure string. Think carefully about whether you really want to do this!
        ///  Any string you create in your code will stay in memory until the garbage collector happens to remove it.
        ///  There is no way of forcing the garbage collector to run.
        /// </summary>
        /// <param name="plaintext">The string. Cannot be null.</param>
        /// <returns>The secure string.</returns>
        public static SecureString DangerousSecureStringFromString(string plaintext)
        {
            if (plaintext == null)
                throw new ArgumentNullException(nameof(plaintext));

            SecureString secureString = new SecureString();
            foreach (char ch in plaintext)
                secureString.AppendChar(ch);
            secureString.MakeReadOnly();
            return secureString;
        }

        private static byte[] BinHexStringToByteArray(string binHexString)
        {
            if (binHexString.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid bin-hex string", nameof(binHexString));
            }

            var result = new byte[binHexString.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = byte.Parse(
                    binHexString.Substring(i * 2, 2),
                    NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture);
            }

            return result;
        }

        private static string ByteArrayToBinHexString(IReadOnlyCollection<byte> data)
        {
            var result = new StringBuilder(data.Count * 2);
            foreach (byte b in data)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", b);
            }

            return result.ToString();
        }

        private static SecureString SecureStringFromUnicodeByteArray(byte[] data)
        {
            // NOTE: Do not use Encoding.Unicode.GetString() since this would stick the string in memory potentially
            // until the garbage collector decides to remove it

            SecureString secureString = new SecureString();
            int charCount = Encoding.Unicode.GetCharCount(data);
            for (int i = 0; i < charCount; i++)
            {
                var chars = new[] { (char)(data[i * 2] | (data[i * 2 + 1] << 8)) };

                // Clear out the bytes we copied to the SecureString
                data[i * 2] = 0;
                data[i * 2 + 1] = 0;

                secureString.AppendChar(chars[0]);
                chars[0] = '\0';
            }

            return secureString;
        }

        private static (byte[] EncryptedData, byte[] IV) Encrypt(byte[] data, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = aes.IV;
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
                    using (var memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(data, 0, data.Length);
                            cryptoStream.FlushFinalBlock();
                            byte[] newEncryptedData = memoryStream.ToArray();

                            return (newEncryptedData, iv);
                        }
                    }
            }
        }

        private static byte[] Decrypt(byte[] encryptedData, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                    using (var memoryStream = new MemoryStream(encryptedData))
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            byte[] buffer = new byte[encryptedData.Length];
                            int bytesRead = 0, n;
                            while ((n = cryptoStream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0)
                                bytesRead += n;
                            var result = new byte[bytesRead];
                            Array.Copy(buffer, result, bytesRead);
                            Array.Clear(buffer, 0, buffer.Length);
                            return result;
                        }
            }
        }
    }
}
