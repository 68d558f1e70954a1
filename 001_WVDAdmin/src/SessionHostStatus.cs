/*
 * Session host states numbered 0 (Available) to 11 (FSLogixNotHealthy) in declaration order;
 * reordering members changes the numbers any stored or compared value relies on.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum SessionHostStatus
            {
                Available,
                Unavailable,
                Shutdown,
                Disconnected,
                Upgrading,
                UpgradeFailed,
                NoHeartbeat,
                NotJoinedToDomain,
                DomainTrustRelationshipLost,
                NeedsAssistance,
                SxSStackListenerNotReady,
                FSLogixNotHealthy,
            }
        }
    }
}
