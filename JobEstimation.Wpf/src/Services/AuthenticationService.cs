/*
 * Keeps shared, MEF-exported authentication state, a flag and a token string, and publishes an
 * UnauthorizedEvent through Prism's event aggregator when ProcessException is called. The
 * aggregator arrives through the constructor or a MEF property import, and its setter caches both
 * event objects, so one of these must happen before ProcessException runs. A static helper copies
 * a SecureString into an ordinary string.
 */
using JobEstimation.Wpf.Events;
using Microsoft.Identity.Client;
using log4net;
using Prism.Events;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace JobEstimation.Wpf.Services
{
    [System.ComponentModel.Composition.Export]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public class AuthenticationService
    {
        //Store the instance of IEventAggregator being exported
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Resolved once in the EventAggregator setter and null until then.
        /// </summary>
        AuthorizedEvent _authEvent;
        UnauthorizedEvent _unAuthEvent;

        //We'll use this property to import the instance that's being exported
        [System.ComponentModel.Composition.Import]
        public IEventAggregator EventAggregator { 
            // The aggregator must be non-null, since GetEvent is called on it right away.
            set
            {
                _eventAggregator = value;
                _authEvent = _eventAggregator.GetEvent<AuthorizedEvent>();
                _unAuthEvent = _eventAggregator.GetEvent<UnauthorizedEvent>();
            }
        }

        public bool IsAuthenticated { get; set; }
        public string CurrentToken { get; set; }

        /// <summary>
        /// Routes through the property setter so both ways of supplying the aggregator cache the
        /// events alike.
        /// </summary>
        public AuthenticationService(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
        }

        /// <summary>
        /// Leaves the events null until MEF sets the imported property.
        /// </summary>
        public AuthenticationService() { }

        /// <summary>
        /// Ignores ex itself, sets the token to empty rather than null, and publishes "Revoked" as
        /// the event payload.
        /// </summary>
        public void ProcessException(Exception ex)
        {
            CurrentToken = "";
            IsAuthenticated = false;
            _unAuthEvent.Publish("Revoked");
        }



        /// <summary>
        /// Convert secure string to standard string (not secure)
        /// </summary>
        /// <param name="securePassword">Secure string to convert</param>
        public static string ConvertToUnsecureString(System.Security.SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException("securePassword");

            // Starts at zero so the finally block has a defined value even when the copy fails.
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // Copies the secret into an unmanaged Unicode buffer, then reads it into a managed
                // string up to the null terminator.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Zeroes and frees the unmanaged copy on every path, so the plaintext is left only
                // in the returned string.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

    }
}
