/*
 * Static helpers that convert between strings, byte arrays and Base64 text, and that format bytes
 * as hex.
 */
using System;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WVDAdmin
{
    public static class Tools
    {
        public static string EncodeTo64(byte[] toEncode)
        {
            return Convert.ToBase64String(toEncode);
        }

        public static string EncodeTo64(string toEncode)
        {
            // A null string is encoded as if it were empty, so the result is "" and no exception
            // is thrown.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(toEncode ?? ""));
        }

        // DecodeFrom64 decodes a Base64 string
        public static string DecodeFrom64(string encodedData)
        {
            // Throws FormatException when the input is not valid Base64.
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        // DecodeFrom64ToByteArray decodes a Base64 string to bytes
        public static byte[] DecodeFrom64ToByteArray(string encodedData)
        {
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return encodedDataAsBytes;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // BitConverter produces hyphen-separated hex pairs, so the bytes {10, 27} become
            // "0A-1B" and then "0A,1B".
            return hex.Replace("-","," );
        }
    }
}
