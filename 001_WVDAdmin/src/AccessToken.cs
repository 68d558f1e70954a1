/*
 * Maps an OAuth-style token JSON response onto typed fields, keeping lifetimes and timestamps as
 * raw long numbers instead of converting them as AuthObj does.
 */
using Newtonsoft.Json;
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AccessToken
        {
            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            [JsonProperty("expires_in")]
            public long ExpiresIn { get; set; }

            [JsonProperty("ext_expires_in")]
            public long ExtExpiresIn { get; set; }

            /// <summary>
            /// Same expires_on key that AuthObj reads through SecondEpochConverter; compare against
            /// Unix time before reusing Token.
            /// </summary>
            [JsonProperty("expires_on")]
            public long ExpiresOn { get; set; }

            [JsonProperty("not_before")]
            public long NotBefore { get; set; }

            [JsonProperty("resource")]
            public Uri Resource { get; set; }

            [JsonProperty("access_token")]
            public string Token { get; set; }
        }
    }
}
