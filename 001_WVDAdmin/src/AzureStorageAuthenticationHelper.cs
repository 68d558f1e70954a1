using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace WVDAdmin
{
    /// <summary>
    /// Shared Key authorization of Azure Storage REST requests (service version 2015-02-21 and
    /// later).
    /// </summary>
    public static class AzureStorageAuthenticationHelper
    {
        /// <summary>
        /// Signs the request as it stands, so every x-ms- header must already be set. The date is
        /// signed through the x-ms-date header, which the caller sets from now.
        /// </summary>
        public static AuthenticationHeaderValue GetAuthorizationHeader(string storageAccountName, string storageAccountKey, DateTime now, HttpRequestMessage httpRequestMessage)
        {
            long? contentLength = httpRequestMessage.Content?.Headers.ContentLength;
            string stringToSign = httpRequestMessage.Method.Method + "\n"
                + GetHeader(httpRequestMessage, "Content-Encoding") + "\n"
                + GetHeader(httpRequestMessage, "Content-Language") + "\n"
                + (contentLength > 0 ? contentLength.ToString() : "") + "\n"
                + GetHeader(httpRequestMessage, "Content-MD5") + "\n"
                + GetHeader(httpRequestMessage, "Content-Type") + "\n"
                + (httpRequestMessage.Headers.Contains("x-ms-date") ? "" : GetHeader(httpRequestMessage, "Date")) + "\n"
                + GetHeader(httpRequestMessage, "If-Modified-Since") + "\n"
                + GetHeader(httpRequestMessage, "If-Match") + "\n"
                + GetHeader(httpRequestMessage, "If-None-Match") + "\n"
                + GetHeader(httpRequestMessage, "If-Unmodified-Since") + "\n"
                + GetHeader(httpRequestMessage, "Range") + "\n"
                + GetCanonicalizedHeaders(httpRequestMessage)
                + GetCanonicalizedResource(httpRequestMessage.RequestUri, storageAccountName);

            using (HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(storageAccountKey)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                return new AuthenticationHeaderValue("SharedKey", storageAccountName + ":" + signature);
            }
        }

        private static string GetHeader(HttpRequestMessage httpRequestMessage, string name)
        {
            IEnumerable<string> values;
            if (httpRequestMessage.Headers.TryGetValues(name, out values)
                || (httpRequestMessage.Content != null && httpRequestMessage.Content.Headers.TryGetValues(name, out values)))
                return string.Join(",", values);
            return "";
        }

        /// <summary>
        /// Each x-ms- header as "name:value\n", names in lower case and sorted, whitespace in the
        /// value folded to one space.
        /// </summary>
        private static string GetCanonicalizedHeaders(HttpRequestMessage httpRequestMessage)
        {
            StringBuilder headers = new StringBuilder();
            foreach (var header in httpRequestMessage.Headers
                         .Where(h => h.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(h => h.Key.ToLowerInvariant(), StringComparer.Ordinal))
            {
                headers.Append(header.Key.ToLowerInvariant()).Append(':')
                    .Append(Regex.Replace(string.Join(",", header.Value), @"\s+", " ").Trim()).Append('\n');
            }
            return headers.ToString();
        }

        /// <summary>
        /// "/account/path", then "\nname:value" for each query parameter: names in lower case and
        /// sorted, values decoded, several values sorted and joined by commas.
        /// </summary>
        private static string GetCanonicalizedResource(Uri uri, string storageAccountName)
        {
            StringBuilder resource = new StringBuilder("/" + storageAccountName + uri.AbsolutePath);
            var query = HttpUtility.ParseQueryString(uri.Query);
            foreach (string name in query.AllKeys.Where(k => k != null).OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal))
            {
                var values = query.GetValues(name).OrderBy(v => v, StringComparer.Ordinal);
                resource.Append('\n').Append(name.ToLowerInvariant()).Append(':').Append(string.Join(",", values));
            }
            return resource.ToString();
        }
    }
}
