/*
 * Wraps a gallery image version with string properties for display, each turning a null from
 * Helper into an empty string. LogAnalyticsKeys is a plain holder for a primary and a secondary
 * shared key.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;

namespace WVDAdmin
{
    public class CustomGalleryImageVersion
    {
        /// <summary>
        /// Must be set before any property is read, because ImageName and GalleryName read its Id
        /// directly.
        /// </summary>
        public IGalleryImageVersion GalleryImageVersion;
        

        public string DisplayName
        {
            get
            {
                return (Helper.GetDisplayNameOfGalleryImageVersion(GalleryImageVersion) ?? "");
            }
        }

        public string ImageName
        {
            get
            {
                // Takes segment 10 of the resource Id through Helper.GetPartOfId, while
                // GalleryName takes segment 8.
                return Helper.GetPartOfId(GalleryImageVersion.Id, 10) ?? "";
            }
        }
        public string GalleryName
        {
            get
            {
                return Helper.GetPartOfId(GalleryImageVersion.Id, 8) ?? "";
            }
        }

    }

    public class LogAnalyticsKeys
    {
        
        public string primarySharedKey { get; set; }
        public string secondarySharedKey { get; set; }
    }
    
    
}
