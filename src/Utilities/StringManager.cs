using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// Event log writing and the password cipher. A ciphered password is one header character naming
    /// its scheme, followed by the scheme's text; a value without a known header is a password stored
    /// before encryption, in plain text.
    /// </summary>
    public class StringManager
    {
        #region Constants
        /// <summary>
        /// AES-256 in CBC mode, with a random IV per password and a key derived by PBKDF2 from the
        /// application secret: header, then Base64 of IV followed by cipher text.
        /// </summary>
        private const char ENCRYPTION_HEADER_AES256 = '\u00A7';
        private const string APPLICATION_SECRET = "BPAS_EXEC user password cipher";
        private static readonly byte[] KEY_SALT = Encoding.UTF8.GetBytes("BelveNex.Utilities.v11.StringManager");
        private const int KEY_ITERATIONS = 10000;
        #endregion

        #region Fields
        private static byte[] m_Key = null;
        #endregion

        #region Event Log
        /// <summary>
        /// Writes one entry to the Application log under the given source, creating the source if
        /// needed. Never throws: a failed write is dropped. Under Mono entries are written only when
        /// MONO_EVENTLOG_TYPE names a store (e.g. local:/some/dir).
        /// </summary>
        public static void GuardedWriteToEventLog(string EventLogSourceName, string Message, EventLogEntryType EntryType)
        {
            try
            {
                if (string.IsNullOrEmpty(EventLogSourceName))
                    EventLogSourceName = ExceptionManager.DEFAULT_EVENT_LOG_SOURCE;

                if (!EventLog.SourceExists(EventLogSourceName))
                    EventLog.CreateEventSource(EventLogSourceName, "Application");

                EventLog.WriteEntry(EventLogSourceName, Message ?? string.Empty, EntryType);
            }
            catch
            {
            }
        }
        #endregion

        #region Password Cipher
        public static string GetEncryptionHeaderOfMostAdvanced()
        {
            return ENCRYPTION_HEADER_AES256.ToString();
        }

        /// <summary>
        /// Ciphers a plain text password under the most advanced scheme.
        /// </summary>
        public static string EncryptPassword(string PlainText)
        {
            using (Aes theAes = CreateAes())
            {
                theAes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(PlainText ?? string.Empty);
                byte[] cipher;
                using (ICryptoTransform theEncryptor = theAes.CreateEncryptor())
                {
                    cipher = theEncryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                byte[] result = new byte[theAes.IV.Length + cipher.Length];
                Buffer.BlockCopy(theAes.IV, 0, result, 0, theAes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, theAes.IV.Length, cipher.Length);

                return ENCRYPTION_HEADER_AES256 + Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Returns the plain text of a ciphered password; a value without a known header is returned
        /// as it is. Throws on a damaged cipher text.
        /// </summary>
        public static string DecryptPassword(string CipherText)
        {
            if (string.IsNullOrEmpty(CipherText) || CipherText[0] != ENCRYPTION_HEADER_AES256)
                return CipherText ?? string.Empty;

            byte[] data = Convert.FromBase64String(CipherText.Substring(1));
            using (Aes theAes = CreateAes())
            {
                byte[] iv = new byte[theAes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                theAes.IV = iv;
                using (ICryptoTransform theDecryptor = theAes.CreateDecryptor())
                {
                    byte[] plain = theDecryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// True when the plain text password is the one the stored (ciphered or plain) value holds.
        /// </summary>
        public static bool ValidatePassword(string StoredPassword, string PlainText)
        {
            try
            {
                return DecryptPassword(StoredPassword) == (PlainText ?? string.Empty);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Private Methods
        private static Aes CreateAes()
        {
            if (m_Key == null)
            {
                using (Rfc2898DeriveBytes theDerivation = new Rfc2898DeriveBytes(APPLICATION_SECRET, KEY_SALT, KEY_ITERATIONS))
                {
                    m_Key = theDerivation.GetBytes(32);
                }
            }

            Aes theAes = Aes.Create();
            theAes.KeySize = 256;
            theAes.Mode = CipherMode.CBC;
            theAes.Padding = PaddingMode.PKCS7;
            theAes.Key = m_Key;
            return theAes;
        }
        #endregion
    }
}
