using Microsoft.Azure.Management.Compute.Fluent;

namespace WVDAdmin
{
    public static class Helper
    {
        /// <summary>
        /// Segment index of the resource id split on '/' (2 = subscription, 4 = resource group, 8 =
        /// name); null for a null id or an index past the end.
        /// </summary>
        public static string GetPartOfId(string id, int index)
        {
            string[] parts = id?.Split('/');
            return (parts != null && index >= 0 && index < parts.Length) ? parts[index] : null;
        }

        public static string GetResourceGroupFromId(string id)
        {
            return GetPartOfId(id, 4);
        }

        /// <summary>
        /// Image definition and version, e.g. "WVDBase - 1.0.0"; null without a version.
        /// </summary>
        public static string GetDisplayNameOfGalleryImageVersion(IGalleryImageVersion galleryImageVersion)
        {
            if (galleryImageVersion == null)
                return null;
            return GetPartOfId(galleryImageVersion.Id, 10) + " - " + galleryImageVersion.Name;
        }
    }
}
