/*
 * Serializes to a JSON body holding an "ids" string array and a "types" string array; a null array
 * is written as null.
 */
using Newtonsoft.Json;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AadObjectsGetQuery
        {
            [JsonProperty("ids")]
            public string[] Ids { get; set; }

            [JsonProperty("types")]
            public string[] Types { get; set; }
        }
    }
}
