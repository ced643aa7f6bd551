using System;
using System.Text;

namespace LanraVia.User
{
    /// <summary>
    /// User name and password of a map/package server account. Stored combined as UserPassword64:
    /// base64 of "user:password", as in HTTP basic authentication.
    /// </summary>
    public class Authentification
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>Both user name and password are given.</summary>
        public bool IsOk => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

        public string UserPassword64
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)); }
            set
            {
                Username = string.Empty;
                Password = string.Empty;
                if (string.IsNullOrEmpty(value)) return;
                try
                {
                    var text = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                    var i = text.IndexOf(':');
                    if (i < 0) return;
                    Username = text.Substring(0, i);
                    Password = text.Substring(i + 1);
                }
                catch (FormatException) { }
            }
        }
    }
}
