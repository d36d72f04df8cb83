/*
 * Backs the job type management page. On each navigation it loads the job type list, and its Add
 * and Delete commands send one change to the API and show the list that comes back. Each command
 * is enabled only while its input is present, and the property setters re-query the commands when
 * the input changes. A failure of any call goes to AuthenticationService.ProcessException and
 * leaves the shown list as it was.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Threading.Tasks;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Services;
using Prism.Commands;
using Prism.Regions;

namespace JobEstimation.Wpf.ViewModels
{
    /// <summary>
    /// Lists the job types; adds a new one by name and deletes the selected one.
    /// </summary>
    public class JobTypeManagerViewModel : ViewModelBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly AuthenticationService _authenticationService;
        private ObservableCollection<string> _jobTypes;
        private string _selectedJobType;
        private string _newJobType;

        public JobTypeManagerViewModel(IRegionManager regionManager, AuthenticationService authenticationService)
        {
            _regionManager = regionManager;
            _authenticationService = authenticationService;
            // Add needs a name with at least one non-space character. Delete needs a selection,
            // and an empty string still counts as one.
            AddCommand = new DelegateCommand(async () => await AddAsync(), () => !string.IsNullOrWhiteSpace(NewJobType));
            DeleteCommand = new DelegateCommand(async () => await DeleteAsync(), () => SelectedJobType != null);
            BackCommand = new DelegateCommand(() =>
                _regionManager.RequestNavigate("MainRegion", new Uri("StartPageView", UriKind.Relative)));
        }

        /// <summary>
        /// Builds a new client on each access, carrying the token current at that moment.
        /// </summary>
        private EstimateClient Client => new EstimateClient(ConfigurationManager.AppSettings["ApiEndpoint"])
            { Token = _authenticationService.CurrentToken };

        public ObservableCollection<string> JobTypes
        {
            get => _jobTypes;
            set => SetProperty(ref _jobTypes, value);
        }

        public string SelectedJobType
        {
            get => _selectedJobType;
            set
            {
                // CanExecute is re-queried only when SetProperty reports an actual change.
                if (SetProperty(ref _selectedJobType, value))
                    DeleteCommand.RaiseCanExecuteChanged();
            }
        }

        public string NewJobType
        {
            get => _newJobType;
            set
            {
                if (SetProperty(ref _newJobType, value))
                    AddCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand AddCommand { get; }
        public DelegateCommand DeleteCommand { get; }
        public DelegateCommand BackCommand { get; }

        public async Task LoadAsync()
        {
            try
            {
                JobTypes = await Client.GetJobTypesAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        // Add and delete answer the list after the change.
        public async Task AddAsync()
        {
            try
            {
                // The name is trimmed, so " Pump " is sent as "Pump", and Escape then keeps it as
                // one path segment.
                JobTypes = await Client.AddJobTypeAsync(NewJobType.Trim());
                // Cleared only after a success, which disables Add again; on failure the typed
                // name stays for another try.
                NewJobType = "";
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        public async Task DeleteAsync()
        {
            try
            {
                // The selection is sent as it is, without trimming.
                JobTypes = await Client.DeleteJobTypeAsync(SelectedJobType);
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        /// <summary>
        /// Reloads the list every time the page is shown.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext) => await LoadAsync();
        /// <summary>
        /// A new view model for each navigation, so no list or typed name carries over between
        /// visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
