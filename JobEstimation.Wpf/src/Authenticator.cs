/*
 * Obtains access tokens with MSAL for a public client application. The constructor reads tenant,
 * client ID, authority template and scope from app settings, validates them and builds the client
 * with a serialized user token cache. Any failure there shows a message and shuts the application
 * down. Authenticate tries silent acquisition for a cached account and falls back to interactive
 * sign-in, both through AcquireTokenWithRetry. It then checks the token, stores it in
 * AuthConfig.CurrentConfig and installs a refresh delegate that reruns Authenticate. Every failure
 * path publishes AuthenticationFailedEvent, requests shutdown and returns null.
 */
using log4net;
using Microsoft.Identity.Client;
using JobEstimation.ApiClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Prism.Events;
using JobEstimation.Wpf.Caching;
using JobEstimation.Wpf.Events;
using System.Windows;
using System.Globalization;

namespace JobEstimation.Wpf
{
    /// <summary>
    /// MEF marks this as a shared export. EventAggregator arrives by property import, so it stays
    /// null until a container sets it, which is why every use goes through ?.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class Authenticator
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Authenticator));
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _redirectUri = "https://JobEstimator";
        private readonly string _authority;
        private readonly string[] _scopes;
        private IPublicClientApplication app;
        private HttpClient httpClient = new HttpClient();
        [Import]
        public IEventAggregator EventAggregator { private get; set; }

        public Authenticator()
        {
            try
            {
                // Load and validate app settings
                _tenantId = ConfigurationManager.AppSettings["ida:Tenant"];
                _clientId = ConfigurationManager.AppSettings["ida:ClientId"];
                var aadInstance = ConfigurationManager.AppSettings["ida:AADInstance"];
                var testClientResourceId = ConfigurationManager.AppSettings["test:TestClientResourceId"];

                // Set authority
                if (string.IsNullOrWhiteSpace(aadInstance))
                {
                    // Fallback authority template. The {0} placeholder receives the tenant ID
                    // through the invariant-culture Format call below.
                    aadInstance = "https://login.microsoftonline.com/{0}";
                }
                _authority = string.Format(CultureInfo.InvariantCulture, aadInstance, _tenantId);

                // Determine scope
                var scopeFromConfig = ConfigurationManager.AppSettings["ida:Scope"];
                // Scope precedence is ida:Scope, then test:TestClientResourceId with "/.default"
                // appended, then the management default. For example, a resource ID "R" yields the
                // scope "R/.default".
                if (!string.IsNullOrWhiteSpace(scopeFromConfig))
                {
                    _scopes = new string[] { scopeFromConfig };
                }
                else if (!string.IsNullOrWhiteSpace(testClientResourceId))
                {
                    _scopes = new string[] { $"{testClientResourceId}/.default" };
                }
                else
                {
                    _scopes = new string[] { "https://management.azure.com/.default" };
                }

                // Runs before the client is built, so a missing tenant or client ID throws into
                // the catch below instead of reaching the builder.
                ValidateAuthenticationSettings();
                InitializeClientApplication();
                
                log.Info("Authenticator initialized successfully");
            }
            catch (Exception ex)
            {
                log.Error("Failed to initialize authenticator", ex);
                MessageBox.Show($"Authentication initialization error: {ex.Message}");
                // Shutdown only requests application exit. The constructor still returns normally
                // with whichever fields were already set.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Collects every missing name before throwing, so one message can read "Missing required
        /// authentication settings: ida:Tenant, ida:ClientId".
        /// </summary>
        private void ValidateAuthenticationSettings()
        {
            var missingSettings = new List<string>();

            if (string.IsNullOrWhiteSpace(_tenantId)) missingSettings.Add("ida:Tenant");
            if (string.IsNullOrWhiteSpace(_clientId)) missingSettings.Add("ida:ClientId");

            if (missingSettings.Any())
            {
                var errorMsg = $"Missing required authentication settings: {string.Join(", ", missingSettings)}";
                log.Error(errorMsg);
                throw new ConfigurationErrorsException(errorMsg);
            }
        }

        private void InitializeClientApplication()
        {
            app = PublicClientApplicationBuilder.Create(_clientId)
                .WithRedirectUri(_redirectUri)
                .WithAuthority(_authority)
                .WithLogging((level, message, pii) =>
                {
                    var logMessage = $"[MSAL:{level}] {message}";
                    // Maps MSAL levels to log4net levels. Verbose, the level passed to the
                    // builder, and anything else not listed go to Debug.
                    switch (level)
                    {
                        case LogLevel.Error: log.Error(logMessage); break;
                        case LogLevel.Warning: log.Warn(logMessage); break;
                        case LogLevel.Info: log.Info(logMessage); break;
                        default: log.Debug(logMessage); break;
                    }
                }, LogLevel.Verbose, enablePiiLogging: false)  // Set PII logging to false in production
                .Build();

            // Enable token serialization
            TokenCacheHelper.EnableSerialization(app.UserTokenCache, true);
        }

        /// <summary>
        /// Accepts only a non-empty token with more than five minutes left. A token expiring three
        /// minutes from now is rejected, while one expiring in ten minutes passes.
        /// </summary>
        private bool IsTokenValid(AuthenticationResult result)
        {
            return result?.AccessToken != null &&
                   !string.IsNullOrEmpty(result.AccessToken) &&
                   result.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5);
        }

        /// <summary>
        /// Called at sign-in and again by the refresh delegate it installs, which replaces the
        /// previous delegate on each success. A null return means failure was already reported and
        /// shutdown requested.
        /// </summary>
        public async Task<AuthenticationResult> Authenticate()
        {
            AuthenticationResult result = null;
            var correlationId = Guid.NewGuid().ToString();

            log.Info($"[{correlationId}] Starting authentication process");

            try
            {
                var accounts = await app.GetAccountsAsync();
                if (accounts.Any())
                {
                    log.Info($"[{correlationId}] Found {accounts.Count()} cached account(s), attempting silent token acquisition");

                    try
                    {
                        result = await AcquireTokenWithRetry(async () =>
                        {
                            // When several accounts are cached, only the first is tried.
                            return await app.AcquireTokenSilent(_scopes, accounts.FirstOrDefault())
                                          .WithForceRefresh(false)
                                          .ExecuteAsync();
                        });

                        log.Info($"[{correlationId}] Silent token acquisition successful");
                    }
                    catch (MsalUiRequiredException ex)
                    {
                        log.Info($"[{correlationId}] Silent token acquisition failed: {ex.ErrorCode}. Falling back to interactive authentication", ex);
                    }
                }
                else
                {
                    log.Info($"[{correlationId}] No cached accounts found, interactive authentication required");
                }

                if (result == null)
                {
                    log.Info($"[{correlationId}] Initiating interactive authentication");
                    result = await AcquireTokenWithRetry(async () =>
                    {
                        // Uses MSAL's embedded browser window instead of the system browser for
                        // sign-in.
                        return await app.AcquireTokenInteractive(_scopes).WithUseEmbeddedWebView(true).ExecuteAsync();
                    });
                    log.Info($"[{correlationId}] Interactive authentication completed successfully");
                }

                // Validate token
                if (!IsTokenValid(result))
                {
                    log.Warn($"[{correlationId}] Authentication produced an invalid or expired token");
                    EventAggregator?.GetEvent<AuthenticationFailedEvent>().Publish("Authentication failed: Invalid or expired token received");
                    // An unusable token ends the application instead of prompting again.
                    Application.Current.Shutdown();
                    return null;
                }

                AuthConfig.CurrentConfig.Token = result.AccessToken;
                log.Info($"[{correlationId}] Token stored with expiration: {result.ExpiresOn.DateTime}");
                
                // Every successful Authenticate replaces this delegate. The refresh runs on the UI
                // thread, which the sign-in window and Shutdown need, and the caller does not wait
                // for it.
                AuthConfig.CurrentConfig.RefreshMethod = () =>
                {
                    var refreshCorrelationId = Guid.NewGuid().ToString();
                    log.Info($"[{refreshCorrelationId}] Token refresh requested");
                    
                    // InvokeAsync returns immediately, so whoever calls RefreshMethod continues
                    // before the new token is stored. Authenticate reports its own failures, so
                    // this catch sees only what escapes it.
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            // ConfigureAwait(false) affects only this continuation, so the success
                            // log line may run off the UI thread.
                            await Authenticate().ConfigureAwait(false);
                            log.Info($"[{refreshCorrelationId}] Token refresh completed successfully");
                        }
                        catch (Exception ex)
                        {
                            log.Error($"[{refreshCorrelationId}] Token refresh failed", ex);
                        }
                    });
                };

                return result;
            }
            catch (MsalException msalEx)
            {
                log.Error($"[{correlationId}] MSAL authentication error: {msalEx.ErrorCode} - {msalEx.Message}", msalEx);
                
                string eventMsg;
                // Maps the two recognised MSAL error codes to user-facing messages. Any other code
                // shows the raw MSAL message.
                if (msalEx.ErrorCode == "access_denied")
                {
                    eventMsg = "Sign-in was cancelled";
                }
                else if (msalEx.ErrorCode == "invalid_grant")
                {
                    eventMsg = "Your sign-in credentials have expired. Please sign in again.";
                }
                else
                {
                    eventMsg = $"Failed to log in: {msalEx.Message}";
                }
                
                EventAggregator?.GetEvent<AuthenticationFailedEvent>().Publish(eventMsg);
                Application.Current.Shutdown();
                return null;
            }
            catch (Exception ex)
            {
                log.Error($"[{correlationId}] Unexpected authentication error: {ex.Message}", ex);
                var eventMsg = $"Error: {ex.Message}";
                
                EventAggregator?.GetEvent<AuthenticationFailedEvent>().Publish(eventMsg);
                Application.Current.Shutdown();
                return null;
            }
        }

        /// <summary>
        /// Makes at most four attempts. A failure counts as transient when it reports
        /// temporarily_unavailable, HTTP 429 or a 5xx status, and it is retried only while
        /// retryCount is under 3. The fourth transient failure fails the filter and is rethrown by
        /// the general catch, as is any non-transient error, such as a MsalUiRequiredException from
        /// the silent path.
        /// </summary>
        private async Task<AuthenticationResult> AcquireTokenWithRetry(Func<Task<AuthenticationResult>> tokenOperation)
        {
            var retryCount = 0;
            var maxRetries = 3;
            var delay = TimeSpan.FromSeconds(2);
            var operationId = Guid.NewGuid().ToString();

            log.Debug($"[{operationId}] Starting token acquisition with retry (max attempts: {maxRetries + 1})");

            while (true)
            {
                try
                {
                    var result = await tokenOperation();
                    log.Debug($"[{operationId}] Token acquisition successful on attempt {retryCount + 1}");
                    return result;
                }
                catch (MsalServiceException ex) when ((ex.ErrorCode == "temporarily_unavailable" || 
                                                      ex.StatusCode == 429 ||
                                                      ex.StatusCode >= 500) && retryCount < maxRetries)
                {
                    retryCount++;
                    log.Warn($"[{operationId}] Transient auth error on attempt {retryCount}/{maxRetries + 1}: " +
                             $"ErrorCode={ex.ErrorCode}, StatusCode={ex.StatusCode}. Retrying in {delay.TotalMilliseconds}ms", ex);
                    
                    await Task.Delay(delay);
                    // Doubles the wait after each transient failure, giving delays of 2, 4 and 8
                    // seconds before attempts two, three and four.
                    delay = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * 2); // Exponential backoff
                }
                catch (Exception ex)
                {
                    log.Error($"[{operationId}] Non-retriable exception during token acquisition on attempt {retryCount + 1}", ex);
                    throw; // Rethrow if it's not a transient error or we've exceeded retries
                }
            }
        }
    }
}
