namespace WVDAdmin
{
    /// <summary>
    /// A user or group listed in the AadBrowser dialog.
    /// </summary>
    public class UserGroupSelector
    {
        public string DisplayName { get; set; }
        public string Upn { get; set; }
        public string ObjectId { get; set; }
        public bool IsGroup { get; set; }
        public bool IsGuest { get; set; }
        public bool IsNewAdded { get; set; }
    }
}
