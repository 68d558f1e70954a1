/*
 * Message with a title and body; JsonIgnore keeps Id out of the JSON in both directions, so it
 * exists only in memory.
 */
using Newtonsoft.Json;

namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public class UserMessage
            {
                [JsonIgnore]
                public string Id { get; set; }

                [JsonProperty("MessageTitle")]
                public string MessageTitle { get; set; }

                [JsonProperty("MessageBody")]
                public string MessageBody { get; set; }
            }
        }
    }
}
