/*
 * Wraps a gallery image version for list display; with _ShowSubscription set, ListName for Name
 * "img" and subscription "Sub1" is "img (Sub1)".
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public class CustomGalleryImageVersionDetail
        {
            public string Name { get; set; }
            public string SubscriptionName => GetSubscriptionNameFromResourceId(CustomGalleryImageVersionObj?.GalleryImageVersion?.Id);
            public string ListName => _ShowSubscription ? $"{Name} ({SubscriptionName})" : Name ?? "";
            public CustomGalleryImageVersion CustomGalleryImageVersionObj { get; set; }
        }
    }
}
