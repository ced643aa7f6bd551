using System;
using System.Linq;
using System.Security.Cryptography;

namespace LanraVia.Live.Azure
{
    /// <summary>
    /// Keys of the sharing service: letters and digits, at least 4 of them.
    /// </summary>
    public static class HelperAzure
    {
        const string KeyChars = "abcdefghijkmnpqrstuvwxyz23456789";

        /// <summary>
        /// Keys separated by commas, semicolons or spaces; an empty list is proper (shares with
        /// nobody).
        /// </summary>
        public static bool IsProperKeyList(string keys)
        {
            if (string.IsNullOrWhiteSpace(keys)) return true;
            return keys.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(k => k.Length >= 4 && k.All(char.IsLetterOrDigit));
        }

        /// <summary>A new key of 8 random characters.</summary>
        public static string CreateRandomKey()
        {
            return new string(Enumerable.Range(0, 8).Select(i => KeyChars[RandomNumberGenerator.GetInt32(KeyChars.Length)]).ToArray());
        }
    }
}
