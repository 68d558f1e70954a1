using System.Collections.Generic;
using System.Linq;
using IAuthenticated = Microsoft.Azure.Management.Fluent.Azure.IAuthenticated;

namespace WVDAdmin
{
    /// <summary>
    /// Looks up the users and groups that AadBrowser's search box offers to add.
    /// </summary>
    public class UserGroupSuggestionProvider
    {
        /// <summary>
        /// The lookups go through WVD's own Graph token, so the directory connection is not kept.
        /// </summary>
        public UserGroupSuggestionProvider(IAuthenticated aad)
        {
        }

        /// <summary>
        /// Users and groups whose display name starts with filter, as new dialog entries. Users and
        /// groups are two lookups, because the directory's answers do not say which kind an object
        /// is. An empty filter gives no lookup.
        /// </summary>
        public IEnumerable<UserGroupSelector> GetSuggestions(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return new List<UserGroupSelector>();

            return ToSelectors(WVD.GetGraphUsersStartingWith(filter, false, 20), false)
                .Concat(ToSelectors(WVD.GetGraphUsersStartingWith(filter, true, 20), true)).ToList();
        }

        private static IEnumerable<UserGroupSelector> ToSelectors(WVD.AadObjectsResponse response, bool group)
        {
            return (response.Values ?? new WVD.AadObjectsResponse.Value[0]).Select(n => new UserGroupSelector
            {
                DisplayName = n.DisplayName + (group ? " (G)" : ""),
                Upn = n.UserPrincipalName,
                ObjectId = n.Id.ToString(),
                IsGroup = group,
                IsNewAdded = true
            });
        }
    }
}
