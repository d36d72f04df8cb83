/*
 * Reads users, roles and the caller's permissions from the API, and posts a user to save its
 * roles, all through ApiClientBase.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;

namespace JobEstimation.ApiClient
{
    public class UsersClient : ApiClientBase
    {
        /// <summary>
        /// With no Token set, requests use the shared AuthConfig token.
        /// </summary>
        public UsersClient(string baseUrl) : base(baseUrl) { }

        /// <summary>What the signed-in caller may do.</summary>
        public Task<UserPermissions> GetPermissionsAsync() => GetAsync<UserPermissions>("api/users/permissions");

        public Task<ObservableCollection<User>> GetUsersAsync() => GetAsync<ObservableCollection<User>>("api/users");

        public Task<ObservableCollection<Role>> GetRolesAsync() => GetAsync<ObservableCollection<Role>>("api/roles");

        /// <summary>Replaces the user's roles with user.Roles.</summary>
        public Task SaveUserRolesAsync(User user) => SendAsync<object>(HttpMethod.Post, $"api/users/{user.Id}/roles", user);
    }
}
