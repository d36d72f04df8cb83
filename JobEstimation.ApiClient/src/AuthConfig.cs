using System;

namespace JobEstimation.ApiClient
{
    /// <summary>
    /// The signed-in token shared by every client, and the method that renews it after a 401.
    /// </summary>
    public class AuthConfig
    {
        public static AuthConfig CurrentConfig { get; } = new AuthConfig();

        public string Token { get; set; }

        public Action RefreshMethod { get; set; }
    }
}
