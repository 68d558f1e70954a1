/*
 * Two personal desktop assignment modes; Automatic is 0, the default.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum PersonalDesktopAssignmentType  {  Automatic, Direct }
        }
    }
}
