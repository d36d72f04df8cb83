/*
 * The main window signs the user in once it has loaded. It gives the authenticator the shared
 * event aggregator, subscribes a message box to AuthenticationFailedEvent, and then awaits
 * Authenticate. When a result comes back, it stores the access token and the signed-in flag in
 * AuthenticationService, where the view models read the token for their API clients, and only then
 * navigates MainRegion to StartPageView.
 */
using System;
using System.Windows;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Services;
using Prism.Events;
using Prism.Regions;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// The main window. It signs the user in when it is loaded and only then shows the start page
    /// in MainRegion.
    /// </summary>
    public partial class Shell : Window
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly Authenticator _authenticator;
        private readonly AuthenticationService _authenticationService;

        public Shell(IRegionManager regionManager, IEventAggregator eventAggregator,
            Authenticator authenticator, AuthenticationService authenticationService)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _authenticator = authenticator;
            _authenticationService = authenticationService;
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Assigned before Authenticate runs, so the authenticator already holds the aggregator
            // during that call.
            _authenticator.EventAggregator = _eventAggregator;
            // Subscribed before signing in, so failure messages published during Authenticate are
            // shown in a message box.
            _eventAggregator.GetEvent<AuthenticationFailedEvent>().Subscribe(message => MessageBox.Show(message));

            var result = await _authenticator.Authenticate();
            // On a null result nothing is stored and MainRegion stays empty, so no screen that
            // loads data is ever reached.
            if (result == null)
                return;

            // Stored before the navigation below, so the clients that view models build after that
            // point carry this token.
            _authenticationService.CurrentToken = result.AccessToken;
            _authenticationService.IsAuthenticated = true;
            _regionManager.RequestNavigate("MainRegion", new Uri("StartPageView", UriKind.Relative));
        }
    }
}
