/*
 * Three host pool kinds; Personal is 0 and thus the default value.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum HostPoolType  {  Personal, Shared, Pooled }
        }
    }
}
