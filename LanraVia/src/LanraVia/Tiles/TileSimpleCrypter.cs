using System;
using System.Security.Cryptography;
using System.Text;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Scrambles the tiles of a QMZ package with a key stream made from a serial, and restores
    /// them with the same serial. CheckSum gives the value stored with the map (MapItem.Params)
    /// that tells whether a serial is the right one.
    /// </summary>
    public class TileSimpleCrypter
    {
        private readonly byte[] _key;

        public TileSimpleCrypter(string serial, int version)
        {
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(version + ":" + (serial ?? "")));
        }

        public static string CheckSum(string serial)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("check:" + (serial ?? "")));
            return Convert.ToHexString(hash, 0, 8);
        }

        /// <summary>
        /// Scrambles bytes in place.
        /// </summary>
        public void ScrambleImage(byte[] bytes)
        {
            Xor(bytes);
        }

        /// <summary>
        /// Restores bytes scrambled with the same serial, in place.
        /// </summary>
        public void RestoreImage(byte[] bytes)
        {
            Xor(bytes);
        }

        private void Xor(byte[] bytes)
        {
            if (bytes == null)
                return;
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= (byte)(_key[i % _key.Length] + i / _key.Length);
        }
    }
}
