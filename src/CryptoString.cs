using System;
using System.Security.Cryptography;
using System.Text;

namespace Rendario.Mail
{
    /// <summary>Reads passwords stored with ProtectedData for the current user, as Base64 text.</summary>
    public static class CryptoString
    {
        /// <summary>Decodes a stored password.</summary>
        public static string Decode(string encoded)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
