/*
 * Two app group kinds; RemoteApp is 0, so default(AppGroupResource) is RemoteApp.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum AppGroupResource  {  RemoteApp, Desktop }
        }
    }
}
