/*
 * Declares the enumerations nested in the partial WVD class: remote-app command-line handling,
 * application group kind, session host status, load balancing, assignment type, upgrade state and
 * a large numeric error-code table. A member with no explicit value takes the previous value plus
 * one, and the first member of an enum is 0 unless set. So the declaration order fixes the
 * numbers, and reordering or inserting members changes the integers for any code that stores or
 * compares them.
 */
using System.Windows.Controls;
using System.Windows;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using System.Web.UI;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.Identity;
using Azure.ResourceManager;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Win32;
using System.Security.Policy;
using Azure.ResourceManager.Resources;
using Microsoft.Azure.Management.Storage.Fluent;
using System.Net.Http;
using System.Management.Automation;
using System.Security.Principal;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using WVDAdmin;
using System.Net.Http.Headers;
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using Azure;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Values are 0, 1 and 2 in this order, so default(CommandLineSetting) is DoNotAllow.
        /// </summary>
        public enum CommandLineSetting
        {
            DoNotAllow,
            Allow,
            Require,
        }

        /// <summary>
        /// RemoteApp is 0 and Desktop is 1, so an uninitialised field of this type reads as
        /// RemoteApp.
        /// </summary>
        public enum AppGroupResource
        {
            RemoteApp,
            Desktop
        }

        /// <summary>
        /// Codes are grouped by thousands: 1000 tenant, 2000 host pool, 3000 registration token,
        /// 4000 diagnostics, 5000 session host, 6000 application group, 7000 naming, 8000
        /// authorization and directory, 9000 logs, 10000 workspace, and 0 to 13 for general errors.
        /// No two members share a value, so each number converts back to exactly one name.
        /// </summary>
        public enum RdsErrorCode
        {
            /// <summary>
            /// Only this member carries a DescriptionAttribute, so reading that attribute for any
            /// other member finds none.
            /// </summary>
            [Description("Tenant cannot be found.  Not Found.")]
            TenantNotFound = 1000,
            TenantCannotBeCreated = 1001,
            TenantAlreadyExists = 1002,
            TenantAadTenantIdNotValid = 1003,
            TenantAdfsDomainNotValid = 1004,
            TenantListIsEmpty = 1005,
            TenantCannotBeRemovedHasSessionHostPools = 1006,
            TenantCannotBeRemoved = 1007,
            TenantCannotUpdate= 1008,
            TenantAadTenantIsNotConsented = 1009,
            TenantIncorrectSortField = 1010,
            TenantGroupIncorrectSortField = 1011,
            TenantGroupNotFound = 1012,
            TenantGroupCannotBeCreated = 1013,
            TenantGroupAlreadyExists = 1014,
            TenantGroupCannotBeRemoved = 1015,
            TenantGroupCannotBeUpdate = 1016,
            SubscriptionIdNotGuid = 1017,
            LogAnalyticsWorkspaceIdNotGuid = 1018,
            LogAnalyticsMustSpecifyBothWorkspaceIdAndKey = 1019,
            TenantCreationWithServicePrincipalsNotSupported = 1020,

            /// <summary>
            /// The host pool block runs from 2000 to 2031, with the last value set implicitly.
            /// </summary>
            HostPoolNotFound = 2000,
            HostPoolCannotBeCreated = 2001,
            HostPoolAlreadyExists =2002,
            HostPoolListIsEmpty = 2003,
            HostPoolCannotBeRemovedHasSessionHosts = 2004,
            HostPoolCannotBeRemovedHasApplicationGroups = 2005,
            HostPoolCannotBeRemoved = 2006,
            HostPoolCannotBeUpdated = 2007,
            HostPoolRingUpdateNotAdmin = 2008,
            HostPoolValidationEnvUpdateNotAdmin = 2009,
            StartMenuAppListIsEmpty = 2010,
            StartMenuAppListIsNotAvailable = 2011,
            StartMenuAppListTooManyForAlias = 2012,
            StartMenuAppListNoMatchingAppForAlias = 2013,
            UserPrincipalNamesIsEmpty = 2014,
            HostPoolNoSessionHosts = 2015,
            HostPoolIncorrectFormatCustomRdpProperties = 2016,
            HostPoolActiveSessionLimitMinNotValid = 2017,
            HostPoolBrokerActionConnectionNotValid = 2018,
            HostPoolClientDeviceRedirectionOptionsNotValid = 2019,
            HostPoolClientDeviceRedirectionOptionsHexValueNotValid = 2020,
            HostPoolDisconnectedSessionLimitNotValid = 2021,
            HostPoolEncryptionLevelNotValid = 2022,
            HostPoolIdleSessionLimitNotValid = 2023,
            HostPoolMaxRedirectionMonitorsNotValid = 2024,
            HostPoolSecurityLayerNotValid = 2025,
            HostPoolMaxUserProfileDiskGB = 2026,
            HostPoolIncorrectSortField = 2027,
            MaxSessionLimitCannotBeChangedForPersonalDesktopHostPool = 2028,
            LoadBalancerCannotBeChangedForPersonalDesktoptHostPool= 2029,
            UnsupportedCombinationOfLoadBalancerAndPoolType = 2030,
            /// <summary>
            /// Has no explicit value, so it becomes 2031, one past
            /// UnsupportedCombinationOfLoadBalancerAndPoolType.
            /// </summary>
            UnsupportedUpdateForHostPoolType,

            /// <summary>
            /// The token block has eight codes, 3000 to 3007.
            /// </summary>
            TokenCountIsZero = 3000,
            TokenOutOfRange = 3001,
            TokenExistsForHostPool = 3002,
            TokenDoesNotExist = 3003,
            TokenUnableToCreate = 3004,
            ExpirationUTCTimeOnObjectPrecedesCurrentTime = 3005,
            ExpirationUTCTimeIsMoreThan60DaysFromNow = 3006,
            SigningCertExpiresBeforeExpirationUTCTime = 3007,

            ActivitiesNotFound = 4000,
            ActivitiesNotValid = 4001,
            ActivityIdNotFound = 4002,
            ActivityIdNotValid = 4003,
            DiagnosticsIncorrectSortField = 4004,

            /// <summary>
            /// The session host block runs from 5000 to 5024 without gaps.
            /// </summary>
            SessionHostListIsEmpty = 5000,
            SessionHostNotFound = 5001,
            SessionHostMaxSessionZero =5002,
            SessionHostCannotBeRemoved = 5003,
            SessionHostNotActive = 5004,
            SessionHostCannotBeUpdated = 5005,
            SessionHostIsWindows10Client = 5006,
            SessionHostUnreachable = 5007,
            SessionHostUserSessionsExist = 5008,
            SessionHostFailedToSendMessage = 5009,
            SessionHostFailedToSendMessageUnreachable = 5010,
            SessionHostFailedToSendMessageSessionHostNotExist= 5011,
            SessionHostFailedToSendMessageSessionIdNotExist= 5012,
            SessionHostDisconnectUnreachable = 5013,
            SessionHostDisconnectSessionHostFailed = 5014,
            SessionHostDisconnectSessionHostNotExist = 5015,
            SessionHostDisconnectSessionIdNotExist = 5016,
            SessionHostLogoffUnreachable = 5017,
            SessionHostLogoffSessionHostFailed = 5018,
            SessionHostLogoffSessionHostNotExist = 5019,
            SessionHostLogoffSessionIdNotExist = 5020,
            SessionHostIncorrectSortField = 5021,
            SessionHostManagementOperationFailure = 5022,
            OperationFailedTimeout = 5023,
            SessionNotFound = 5024,

            AppGroupNotFound = 6000,
            AppGroupIdNotFound = 6001,
            AppGroupListNotFound = 6002,
            AppGroupCannotBeCreated = 6003,
            AppGroupCannotBeCreatedForPersonalDesktopHostPool = 6004,
            AppGroupCannotBeRemoved = 6005,
            AppGroupCannotBeUpdated = 6006,
            AppGroupAlreadyExists = 6007,
            AppGroupIsDesktop = 6008,
            AppGroupNotValid = 6009,

            /// <summary>
            /// Published-item, remote-app and UPN codes continue the 6000 block from 6010 instead
            /// of opening a new thousand.
            /// </summary>
            PublishedItemsExist = 6010,
            PublishedItemsCannotBeFound=6011,
            PublishedItemCountIsZero = 6012,
            PublishedItemCannotBeRemoved = 6013,
            PublishedItemCannotBeUpdated = 6014,
            PublishedItemCannotBeCreated = 6015,
            RemoteAppFilePathDoesNotExistOnSessionHost = 6016,
            RemoteAppCannotFindIconPathOnSessionHost = 6017,
            RemoteAppIconIndexIconPathNotExist = 6018,
            RemoteAppCommandLineSettingIsNotValid = 6019,
            RemoteAppNoSessionHostsAvailable = 6020,
            RemoteAppAlreadyExists = 6021,
            RemoteAppNotFound = 6022,
            RemoteAppCannotBeFound = 6023,
            RemoteAppCannotBeCreated = 6024,
            RemoteAppCannotBeUpdated = 6025,
            RemoteAppCannotBeRemoved = 6026,
            RemoteAppIncorrectSortField = 6027,
            DesktopAppGroupAlreadyExists= 6028,
            RemoteAppInvalidFilePath = 6029,
            RemoteAppInvalidIconPath = 6030,
            UpnNotInAad = 6031,
            UpnDoesNotMatchAdfsDomin = 6032,
            UpnAlreadyHasDesktopRights = 6033,
            UpnAlreadyHasRemoteAppAssignment = 6034,
            UpnIsNotAssignedToAppGroup = 6035,
            AppGroupUserIncorrectSortField = 6036,
            StartMenuAppIncorrectSortField = 6037,
            DesktopDoesNotExist= 6038,
            ApplicationGroupIncorrectSortField = 6039,
            RemoteAppNotAllowedOnDesktopAppGroup = 6040,
            StartMenuAppNotFoundForGivenAlias = 6041,

            /// <summary>
            /// The naming and validation codes run from 7000 to 7011.
            /// </summary>
            NameNotValidLength = 7000,
            NameNotValidCharacters = 7001,
            NameNotValidWhiteSpace = 7002,
            FriendlyNameNotValidLength = 7003,
            FriendlyNameNotValidWhiteSpace = 7004,
            DescriptionNameNotValidLength = 7005,
            DescriptionNotValidWhiteSpace = 7006,
            ContextNotFound = 7007,
            MustSpecifyDeploymentScope = 7008,
            NameDoesNotMatchObject = 7009,
            FilePathNotValidWhiteSpace = 7010,
            IconPathNotValidWhiteSpace = 7011,

            InvalidAuthorizationRoleScope = 8000,
            UserNotFound = 8001,
            RoleNotFound = 8002,
            /// <summary>
            /// This member and the next have no explicit values, so they become 8003 and 8004 and
            /// fill the gap before the explicit 8005.
            /// </summary>
            RoleAssignmentFailed,
            RoleRemovalFailed,
            UserNotFoundInAAD = 8005,
            GroupNotFound = 8006,
            GroupNotFoundInAAD = 8007,
            TenantConsentRequired = 8008,
            TenantNewConsentRequired = 8009,
            AADParameterCausesBadRequest = 8010,
            AADTenantDisabled = 8011,
            RequestThrottled = 8012,
            AADInternalServerError = 8013,

            /// <summary>
            /// Each of these blocks holds a single code so far.
            /// </summary>
            InvalidLogsConfiguration =9000,

            WorkspaceNotFound = 10000,
            WorkspaceCannotBeUpdated = 10001,

            /// <summary>
            /// Declared last but valued 0, so default(RdsErrorCode) and a cast of 0 both give
            /// DefaultNoRdsError. Explicit values do not depend on where a member is declared.
            /// </summary>
            DefaultNoRdsError=0,
            UnknownError=1,
            Cancelled=2,
            UnauthorizedAccess=3,
            NotImplemented =4,
            MSWaraIsIncorrect = 5,
            DeploymentNotFound = 6,
            DeploymentUriNotWellFormed =7,
            DeploymentUriNotHttps = 8,
            DeploymentUriNotCorrect = 9,
            ContextDoesNotExist = 10,
            AccessTokenIsNull = 11,
            CertificateNotFound = 12,
            MinimumApiVersionNeeded=13

        }

        /// <summary>
        /// Values run from 0 for Available to 10 for SxSStackListenerNotReady in declaration order,
        /// so a new status inserted in the middle shifts every later number.
        /// </summary>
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
            NeedsAssistance,
            DomainTrustRelationshipLost,
            SxSStackListenerNotReady
        }

        /// <summary>
        /// BreadthFirst is 0, DepthFirst is 1 and Persistent is 2, so an uninitialised value reads
        /// as BreadthFirst.
        /// </summary>
        public enum SessionHostLoadBalancingAlgorithm
        {
            BreadthFirst,
            DepthFirst,
            Persistent
        }

        /// <summary>
        /// Numbering starts at 1, so default(SessionHostAssignmentType) is 0, which names no
        /// member, and its ToString returns "0".
        /// </summary>
        public enum SessionHostAssignmentType
        {
            Automatic = 1,
            Direct = 2
        }

        /// <summary>
        /// Values run from Initial as 0 to Failed as 4, so an uninitialised value reads as Initial.
        /// </summary>
        public enum UpgradeState
        {
            Initial,
            Pending,
            Started,
            Succeeded,
            Failed
        }

    }
}
