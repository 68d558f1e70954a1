/*
 * Deserializes one user session whose fields sit under a "properties" object, plus an IsChecked
 * flag that JSON never reads or writes.
 */
using Newtonsoft.Json;
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public partial class UserSession
            {
                [JsonIgnore]
                public bool IsChecked { get; set; }

                [JsonProperty("properties")]
                public UserSessionProperties Properties { get; set; }

                public class UserSessionProperties
                {
                    [JsonProperty("userPrincipalName")]
                    public string UserPrincipalName { get; set; }

                    /// <summary>
                    /// Parsed from the service's string by member name; an unknown name throws, and
                    /// a missing key leaves Unknown.
                    /// </summary>
                    [JsonProperty("sessionState")]
                    public SessionState SessionState { get; set; }

                    [JsonProperty("applicationType")]
                    public string ApplicationType { get; set; }

                    [JsonProperty("activeDirectoryUserName")]
                    public string ActiveDirectoryUserName { get; set; }

                    /// <summary>
                    /// Non-nullable: a missing createTime leaves default(DateTimeOffset), and a
                    /// JSON null makes deserialization throw.
                    /// </summary>
                    [JsonProperty("createTime")]
                    public DateTimeOffset CreateTime { get; set; }
                }
            }
        }
    }
}
