using System.Collections.Generic;
using System.Xml.Serialization;

namespace WVDAdmin
{
    /// <summary>
    /// Response of the Azure Files "List Handles" call (root EnumerationResults).
    /// </summary>
    public class AzureFilesHandler
    {
        [XmlElement("HandleList")]
        public HandleList Entries { get; set; } = new HandleList();

        public string NextMarker { get; set; }

        public class HandleList
        {
            [XmlElement("Handle")]
            public List<Handle> Handle { get; set; } = new List<Handle>();
        }

        public class Handle
        {
            public string HandleId { get; set; }
            public string Path { get; set; }
            public string ClientIp { get; set; }

            /// <summary>
            /// Not in the response: set from the share that was listed.
            /// </summary>
            [XmlIgnore]
            public string ShareName { get; set; }

            [XmlIgnore]
            public bool IsChecked { get; set; }
        }
    }
}
