/*
 * Deserializes the token response keys but converts expires_on and not_before to DateTime via
 * SecondEpochConverter, keeping the lifetime fields as strings that need parsing.
 */
using Newtonsoft.Json;
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AuthObj
        {
            public string token_type { get; set; }
            public string expires_in { get; set; }
            public string ext_expires_in { get; set; }
            [JsonConverter(typeof(SecondEpochConverter))]
            public DateTime expires_on { get; set; }
            [JsonConverter(typeof(SecondEpochConverter))]
            public DateTime not_before { get; set; }
            public string resource { get; set; }
            public string access_token { get; set; }
        }
    }
}
