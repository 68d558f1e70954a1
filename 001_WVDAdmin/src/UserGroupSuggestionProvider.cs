using IAuthenticated = Microsoft.Azure.Management.Fluent.Azure.IAuthenticated;

namespace WVDAdmin
{
    /// <summary>
    /// Created by AadBrowser with the directory connection; nothing else uses it yet.
    /// </summary>
    public class UserGroupSuggestionProvider
    {
        private IAuthenticated Aad;

        public UserGroupSuggestionProvider(IAuthenticated aad)
        {
            Aad = aad;
        }
    }
}
