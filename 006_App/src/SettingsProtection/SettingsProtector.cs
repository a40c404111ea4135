/*
 * Keeps account credentials encrypted with Windows DPAPI (ProtectedData) in the settings'
 * ProtectedCredentials string as Base64. Every read goes through PrivateData, which decodes and
 * decrypts the whole record. Every store reads that record, changes one field and re-encrypts it
 * all through Serialize. The entropy comes from the settings' Username, so it must match between
 * storing and loading. A record that only opens with the token-plus-username entropy is rewritten
 * with the current entropy. Both directions try the current-user scope before the machine scope.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Credentials;
using Calmedor.Common;
using Calmedor.Configuration;

namespace SettingsProtection
{
    internal class SettingsProtector
    {
        private readonly Settings _settings;

        public SettingsProtector(Settings settings)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
        }

        public void StoreUsername(string username)
        {
            var privateData = PrivateData();

            privateData.Username = username;

            Serialize(privateData);
        }

        public AccountCredentials LoadCredentials()
        {
            return PrivateData();
        }

        public void Protect(AccountCredentials privateData)
        {
            Serialize(privateData);
        }

        public string ReadUsername()
        {
            return PrivateData().Username;
        }

        public string ReadStoredPassword()
        {
            return PrivateData().Password;
        }

        public void StorePassword(string password)
        {
            var privateData = PrivateData();

            privateData.Password = password;

            Serialize(privateData);
        }

        private void Serialize(AccountCredentials privateData)
        {
            var inBytes = JsonHelper.SerializeToBytes(privateData);
            var entropy = Entropy();
            Exception lastError = null;

            // The first scope that succeeds writes the settings and returns, so the machine scope
            // is used only when current-user protection throws.
            var scopes = new[] { DataProtectionScope.CurrentUser, DataProtectionScope.LocalMachine };

            foreach (var scope in scopes)
            {
                try
                {
                    var outBytes = ProtectedData.Protect(inBytes, entropy, scope);
                    _settings.ProtectedCredentials = Convert.ToBase64String(outBytes);
                    return;
                }
                catch (Exception ex)
                {
                    // unsupported, try next scope
                    lastError = ex;
                }
            }

            // this should never happen
            throw new Exception("Failed to back-encrypt privateData." + lastError.Message);
        }

        private AccountCredentials PrivateData()
        {
            byte[] outBytes;
            try
            {
                outBytes = Convert.FromBase64String(_settings.ProtectedCredentials);
            }
            catch (Exception)
            {
                // Missing or non-Base64 settings, including null, which makes FromBase64String
                // throw, yield empty credentials rather than an error.
                return new AccountCredentials();
            }

            var migrated = false;
            var passwordHash = Unprotect(outBytes, Entropy());
            if (passwordHash == null)
            {
                passwordHash = Unprotect(outBytes, LegacyEntropy());
                if (passwordHash == null)
                {
                    return new AccountCredentials();
                }
                migrated = true;
            }

            // If the decrypted bytes do not deserialize as credentials, the whole payload is read
            // as an ASCII username.
            var privateData = Try.Catch<AccountCredentials>(() =>
                JsonHelper.DeserializeFromBytes<AccountCredentials>(passwordHash), null);
            if (privateData == null)
            {
                privateData = new AccountCredentials();
                privateData.Username = Try.Catch<string>(() =>
                    Encoding.ASCII.GetString(passwordHash), null);
            }

            // A record opened only with the legacy entropy is re-encrypted under the current
            // entropy, so later reads succeed on the first attempt.
            if (migrated)
            {
                Serialize(privateData);
            }
            return privateData;
        }

        private static byte[] Unprotect(byte[] data, byte[] entropy)
        {
            var scopes = new[] { DataProtectionScope.CurrentUser, DataProtectionScope.LocalMachine };

            foreach (var scope in scopes)
            {
                try
                {
                    return ProtectedData.Unprotect(data, entropy, scope);
                }
                catch (Exception)
                {
                    // try next scope
                }
            }

            // Null tells PrivateData that neither scope could decrypt with this entropy, so it
            // tries the legacy entropy or gives up.
            return null;
        }

        private byte[] Entropy()
        {
            // With no settings Username, DPAPI gets no entropy. If Username changes, PrivateData
            // can no longer decrypt the stored record and returns empty credentials.
            return _settings.Username == null ? null : Encoding.ASCII.GetBytes(_settings.Username);
        }

        private byte[] LegacyEntropy()
        {
            return Encoding.ASCII.GetBytes(_settings.AccessToken + _settings.Username);
        }
    }
}
