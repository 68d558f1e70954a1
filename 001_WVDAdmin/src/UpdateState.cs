/*
 * Six update states numbered 0 to 5; an unset field reads as Initial.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum UpdateState
            {
                Initial,
                Pending,
                Started,
                Succeeded,
                Failed,
                FailedHostRename,
            }

        }
    }
}
