using System.Collections.Generic;
using System.Xml.Serialization;

namespace WVDAdmin
{
    /// <summary>
    /// Response of the Azure Files "List Shares" call (root EnumerationResults).
    /// </summary>
    public class AzureFilesShares
    {
        public ShareList Shares { get; set; } = new ShareList();

        public string NextMarker { get; set; }

        public class ShareList
        {
            [XmlElement("Share")]
            public List<Share> Share { get; set; } = new List<Share>();
        }

        public class Share
        {
            public string Name { get; set; }
        }
    }
}
