/*
 * Loads the companies and the estimates that have no company from the API each time the view is
 * navigated to, and lets the user pick one of each and assign that company to that estimate. Every
 * call builds its client from the ApiEndpoint app setting and the token held in
 * AuthenticationService at that moment, so the token must be stored before this view is shown.
 * Mapping fetches the whole estimate, sets its company, saves it, publishes EstimateUpdateEvent
 * and then fetches the unmapped list again. Exceptions from these calls are passed to
 * AuthenticationService.ProcessException instead of being rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Threading.Tasks;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;

namespace JobEstimation.Wpf.ViewModels
{
    /// <summary>
    /// Lists the estimates that have no company and maps the selected one to a chosen company.
    /// </summary>
    public class UnmappedEstimateViewModel : ViewModelBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly AuthenticationService _authenticationService;
        /// <summary>
        /// Replaced as a whole on each load rather than edited in place, so the change notification
        /// from SetProperty is what refreshes the bound list.
        /// </summary>
        private ObservableCollection<Estimate> _estimates;
        private ObservableCollection<Company> _companies;
        private Estimate _selectedEstimate;
        private Company _selectedCompany;

        public UnmappedEstimateViewModel(IRegionManager regionManager, IEventAggregator eventAggregator,
            AuthenticationService authenticationService)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _authenticationService = authenticationService;
            // Enabled only while both an estimate and a company are selected; the two selection
            // setters raise CanExecuteChanged so that a bound button checks this again.
            MapCommand = new DelegateCommand(async () => await MapAsync(),
                () => SelectedEstimate != null && SelectedCompany != null);
            BackCommand = new DelegateCommand(() =>
                _regionManager.RequestNavigate("MainRegion", new Uri("StartPageView", UriKind.Relative)));
        }

        private string Endpoint => ConfigurationManager.AppSettings["ApiEndpoint"];
        /// <summary>
        /// Builds a new client on each read, using the token as it is at that moment; MapAsync
        /// reads it once into a local so that its three calls share one client.
        /// </summary>
        private EstimateClient Client => new EstimateClient(Endpoint) { Token = _authenticationService.CurrentToken };

        public ObservableCollection<Estimate> Estimates
        {
            get => _estimates;
            set => SetProperty(ref _estimates, value);
        }

        public ObservableCollection<Company> Companies
        {
            get => _companies;
            set => SetProperty(ref _companies, value);
        }

        public Estimate SelectedEstimate
        {
            get => _selectedEstimate;
            set
            {
                // SetProperty returns false when the value is unchanged, so selecting the same
                // estimate again does not raise CanExecuteChanged.
                if (SetProperty(ref _selectedEstimate, value))
                    MapCommand.RaiseCanExecuteChanged();
            }
        }

        public Company SelectedCompany
        {
            get => _selectedCompany;
            set
            {
                if (SetProperty(ref _selectedCompany, value))
                    MapCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand MapCommand { get; }
        public DelegateCommand BackCommand { get; }

        public async Task LoadAsync()
        {
            try
            {
                // Companies are fetched first; if that call throws, the estimates call never runs
                // and Estimates keeps its previous collection.
                Companies = await new CompanyClient(Endpoint) { Token = _authenticationService.CurrentToken }.GetAllAsync();
                Estimates = await Client.GetUnmappedAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        // Saves the full estimate with the company set, then reloads the unmapped list.
        public async Task MapAsync()
        {
            try
            {
                var client = Client;
                // The estimate is fetched again by id, and that fetched copy is saved, not the row
                // shown in the list.
                var estimate = await client.GetEstimateAsync(SelectedEstimate.Id);
                estimate.CompanyId = SelectedCompany.Id;
                estimate.Company = SelectedCompany;
                await client.SaveEstimateAsync(estimate);
                // Published only after the save returns; if the save throws, control jumps to the
                // catch, so no event is published and the list is not reloaded.
                _eventAggregator.GetEvent<EstimateUpdateEvent>().Publish(true);
                // Reloaded after the save, so the list shows the estimates the server now reports
                // as having no company.
                Estimates = await client.GetUnmappedAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        /// <summary>
        /// async void because Prism calls OnNavigatedTo synchronously; LoadAsync catches the
        /// exceptions from its API calls, so they do not escape this method.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext) => await LoadAsync();
        /// <summary>
        /// Returning false makes Prism create a new view for each navigation instead of reusing
        /// this one, so every visit starts with a fresh load.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
