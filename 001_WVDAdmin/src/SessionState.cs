/*
 * States read from UserSession's sessionState key, where Newtonsoft matches strings by member
 * name; Unknown is 0.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum SessionState
            {
                Unknown,
                Active,
                Disconnected,
                Pending,
                LogOff,
                UserProfileDiskMounted,
            }
        }
    }
}
