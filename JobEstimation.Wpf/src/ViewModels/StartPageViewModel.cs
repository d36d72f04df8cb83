/*
 * Drives an estimate start page: it loads paged recent estimates, templates, estimates for a
 * chosen company, estimates by job type and a filtered search from the API clients, and exposes
 * Prism commands that navigate the main region to editor and manager views. Nothing loads until an
 * AuthenticationService is assigned, which starts four background loads once. Fetches are started
 * with Task.Run and post their results through Dispatcher, so the bound collections change on the
 * dispatcher's thread. Property setters chain work: choosing a job type, company or page starts a
 * fetch, and each selection re-evaluates the commands that read it. An EstimateUpdateEvent reloads
 * the recent, template and company lists, and edits to the search fields are debounced by a
 * one-shot timer.
 */
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Models;
using JobEstimation.Wpf.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Unity;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using log4net;
using Syncfusion.Licensing;

namespace JobEstimation.Wpf.ViewModels
{
    [Export]
    public class StartPageViewModel : ViewModelBase
    {
        #region Properties and Fields

        private static readonly ILog Log = LogManager.GetLogger(typeof(StartPageViewModel));

        /// <summary>
        /// One EstimateClient is shared by every loader and command. Several callers assign its
        /// Token just before calling, so with tasks running at once it sends whichever token was
        /// assigned last.
        /// </summary>
        private EstimateClient _client = new EstimateClient(ConfigurationManager.AppSettings["ApiEndpoint"]);

        /// <summary>
        /// Set by TryInitializeViewModel so the startup loads run once, however many times the
        /// service is assigned.
        /// </summary>
        private bool _initialized;
        private IRegionManager _regionManager;
        private IEventAggregator _eventAggregator;
        private AuthenticationService _authenticationService;

        private ObservableCollection<string> _jobTypes;
        private ObservableCollection<string> _searchJobTypes;
        private string _selectedJobType;
        private ObservableCollection<SearchResultModel> _jobTypeEstimates;
        private SearchResultModel _selectedJobTypeEstimate;
        private UserPermissions _permissions;
        private int _tabIndex;

        private SearchResultModel _selectedTemplate;

        private SearchResultModel _selectedCompanyEstimate;
        private bool _companyHasNoResults;
        private Company _selectedCompany;
        private List<Company> _companies;

        private SearchResultModel _selectedRecentEstimate;
        private int _totalEstimates;
        private int _recentPages;
        /// <summary>
        /// Items per recent page. CalculateRecentPages divides by it and SetRecentPage multiplies
        /// by it to get the skip.
        /// </summary>
        private int _recentPageSize = 25;
        /// <summary>
        /// Page numbers start at 1. A value of 0 means no page is chosen yet, and SetRecentPage
        /// ignores it.
        /// </summary>
        private int _currentRecentPage;

        private bool _canMap;
        private bool _canManageUsers;

        private ObservableCollection<SearchCompanyModel> _searchCompanies;
        private int? _searchCompany;
        private string _searchJobType;
        private string _searchText;
        private ObservableCollection<SearchResultModel> _searchEstimates;
        private SearchResultModel _selectedSearchEstimate;
        /// <summary>
        /// Non-null only while a debounced search is pending. LoadSearchEstimates creates it and
        /// SearchTimerOnTick clears it.
        /// </summary>
        private Timer _searchTimer;

        private IEventAggregator EventAggregator
        {
            get { return _eventAggregator; }
            set
            {
                _eventAggregator = value;
                if (_eventAggregator != null)
                {
                    // The event's payload is ignored. Any estimate update reloads the recent,
                    // template and company lists.
                    _eventAggregator.GetEvent<EstimateUpdateEvent>()
                        .Subscribe(b => RefreshLists());
                }
            }
        }

        /// <summary>
        /// Write-only. Assigning it calls TryInitializeViewModel, so injecting the service is what
        /// starts the startup loads.
        /// </summary>
        public AuthenticationService AuthenticationService
        {
            set
            {
                _authenticationService = value;
                TryInitializeViewModel();
            }
        }

        #endregion

        /// <summary>
        /// Chaining to the parameterless constructor creates the commands first. This matters
        /// because the loads that the AuthenticationService assignment starts later call
        /// RaiseCanExecuteChanged on them.
        /// </summary>
        public StartPageViewModel(IRegionManager regionManager, IEventAggregator eventAggregator,
            AuthenticationService authenticationService)
            :this()
        {
            // Starts the background loads before the aggregator and region manager are assigned.
            // The loaders use neither of them.
            AuthenticationService = authenticationService;
            EventAggregator = eventAggregator;
            _regionManager = regionManager;
        }

        public ObservableCollection<SearchResultModel> Templates { get; set; }
            = new ObservableCollection<SearchResultModel>();

        public ObservableCollection<SearchResultModel> CompanyEstimates { get; set; }
            = new ObservableCollection<SearchResultModel>();

        public ObservableCollection<SearchResultModel> RecentEstimates { get; set; }
            = new ObservableCollection<SearchResultModel>();

        /// <summary>
        /// Enables map and user management and marks the company panel empty, then builds the
        /// commands. No data is fetched here.
        /// </summary>
        public StartPageViewModel()
        {
            CanMap = true;
            CanManageUsers = true;
            CompanyHasNoResults = true;

            SetupCommands();
        }

        public ObservableCollection<string> JobTypes
        {
            get => _jobTypes;
            set => SetProperty(ref _jobTypes, value);
        }

        public ObservableCollection<string> SearchJobTypes
        {
            get => _searchJobTypes;
            set => SetProperty(ref _searchJobTypes, value);
        }

        public string SelectedJobType
        {
            get => _selectedJobType;
            set
            {
                if (SetProperty(ref _selectedJobType, value))
                {
                    // The loader reads SelectedJobType when it runs rather than capturing this
                    // value. Fetches are not cancelled, so each change issues its own request.
                    Task.Run(LoadSelectedJobTypeEstimates);
                }
            }
        }
        
        public ObservableCollection<SearchResultModel> JobTypeEstimates
        {
            get => _jobTypeEstimates;
            set => SetProperty(ref _jobTypeEstimates, value);
        }

        public SearchResultModel SelectedJobTypeEstimate
        {
            get => _selectedJobTypeEstimate;
            set
            {
                // Both the copy and the open commands depend on this selection.
                if (SetProperty(ref _selectedJobTypeEstimate, value))
                {
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                    JobTypeItemClickCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public UserPermissions Permissions
        {
            get => _permissions;
            set
            {
                if (SetProperty(ref _permissions, value))
                {
                    // Job-type management is gated on the ManageUsers flag, so new permissions
                    // re-evaluate it. ToggleSowCommand is refreshed separately in
                    // GetUserPermissions.
                    ManageJobTypesCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public int TabIndex
        {
            get => _tabIndex;
            set
            {
                if (SetProperty(ref _tabIndex, value))
                {
                    // GetSelectedEstimate picks the selection that matches the tab, so a tab
                    // change can enable or disable Copy.
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public SearchResultModel SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                if (SetProperty(ref _selectedTemplate, value))
                {
                    EditTemplateCommand.RaiseCanExecuteChanged();
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public SearchResultModel SelectedCompanyEstimate
        {
            get => _selectedCompanyEstimate;
            set
            {
                if (SetProperty(ref _selectedCompanyEstimate, value))
                {
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                    EditCompanyEstimateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool CompanyHasNoResults
        {
            get => _companyHasNoResults;
            set => SetProperty(ref _companyHasNoResults, value);
        }
        
        public Company SelectedCompany
        {
            get => _selectedCompany;
            set
            {
                if (SetProperty(ref _selectedCompany, value))
                {
                    // Clearing the company empties its list and marks it empty without any fetch.
                    if (_selectedCompany == null)
                    {
                        CompanyEstimates.Clear();
                        UpdateCompanyHasResults();
                        return;
                    }
                    Task.Run(async () =>
                    {
                        await LoadCompany(_selectedCompany.Id);
                        
                    });

                    // This is evaluated against the list as it stands when the load is queued.
                    // LoadCompany evaluates it again after adding the fetched rows.
                    UpdateCompanyHasResults();
                }
            }
        }

        public List<Company> Companies
        {
            get => _companies;
            set => SetProperty(ref _companies, value);
        }

        public SearchResultModel SelectedRecentEstimate
        {
            get => _selectedRecentEstimate;
            set
            {
                if (SetProperty(ref _selectedRecentEstimate, value))
                {
                    RecentItemClickCommand.RaiseCanExecuteChanged();
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public int TotalEstimates
        {
            get => _totalEstimates;
            set => SetProperty(ref _totalEstimates, value);
        }

        public int RecentPages
        {
            get => _recentPages;
            set => SetProperty(ref _recentPages, value);
        }

        public int CurrentRecentPage
        {
            get => _currentRecentPage;
            set
            {
                if (SetProperty(ref _currentRecentPage, value))
                {
                    // Any change, including one to 0, reaches SetRecentPage, which ignores 0.
                    // OnRefreshRecentEstimates relies on this.
                    SetRecentPage(_currentRecentPage);
                    PrevRecentPageCommand.RaiseCanExecuteChanged();
                    NextRecentPageCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool CanMap
        {
            get => _canMap;
            set => SetProperty(ref _canMap, value);
        }

        public bool CanManageUsers
        {
            get => _canManageUsers;
            set => SetProperty(ref _canManageUsers, value);
        }

        public ObservableCollection<SearchCompanyModel> SearchCompanies
        {
            get => _searchCompanies;
            set => SetProperty(ref _searchCompanies, value);
        }

        /// <summary>
        /// Null means no company filter. It matches the blank first entry that LoadCompanies puts
        /// in SearchCompanies.
        /// </summary>
        public int? SearchCompany
        {
            get => _searchCompany;
            set
            {
                if (SetProperty(ref _searchCompany, value))
                {
                    // Each change to a search field restarts the 500 ms debounce instead of
                    // searching at once.
                    LoadSearchEstimates();
                }
            }
        }

        public string SearchJobType
        {
            get => _searchJobType;
            set
            {
                if (SetProperty(ref _searchJobType, value))
                {
                    LoadSearchEstimates();
                }
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    LoadSearchEstimates();
                }
            }
        }

        public ObservableCollection<SearchResultModel> SearchEstimates
        {
            get => _searchEstimates;
            set => SetProperty(ref _searchEstimates, value);
        }

        public SearchResultModel SelectedSearchEstimate
        {
            get => _selectedSearchEstimate;
            set
            {
                if (SetProperty(ref _selectedSearchEstimate, value))
                {
                    CopyEstimateCommand.RaiseCanExecuteChanged();
                    SearchItemClickCommand.RaiseCanExecuteChanged();
                }
            }
        }


        /// <summary>
        /// Creates every command. The setters and loaders call RaiseCanExecuteChanged on these, so
        /// this must run before any of them.
        /// </summary>
        private void SetupCommands()
        {
            RecentItemClickCommand = new DelegateCommand(OnRecentItemClickCommand, CanRecentItemClickCommand);
            NextRecentPageCommand = new DelegateCommand(OnNextRecentPageCommand, CanNextRecentPageCommand);
            PrevRecentPageCommand = new DelegateCommand(OnPrevRecentPageCommand, CanPrevRecentPageCommand);
            ManageUsersClickCommand = new DelegateCommand(OnManageUsersClickCommand, CanManageUsersClickCommand);
            MapCustomersCommand = new DelegateCommand(OnMapCustomers, CanMapCustomers);
            EditTemplateCommand = new DelegateCommand(OnEditTemplate, CanEditTemplate);
            EditCompanyEstimateCommand = new DelegateCommand(OnEditCompanyEstimate, CanEditCompanyEstimate);
            NewEstimateCommand = new DelegateCommand(OnNewEstimate, CanNewEstimate);
            CopyEstimateCommand = new DelegateCommand(OnCopyEstimate, CanCopyEstimate);
            ToggleSowCommand = new DelegateCommand<SearchResultModel>(OnToggleSow, CanToggleSow);
            JobTypeItemClickCommand = new DelegateCommand(OnJobTypeItemClick, CanJobTypeItemClick);
            SearchItemClickCommand = new DelegateCommand(OnSearchItemClick, CanSearchItemClick);
            RefreshJobTypeEstimatesCommand = new DelegateCommand(OnRefreshJobTypeEstimates, CanRefreshJobTypeEstimates);
            RefreshCompanyEstimatesCommand = new DelegateCommand(OnRefreshCompanyEstimates, CanRefreshCompanyEstimates);
            RefreshRecentEstimatesCommand = new DelegateCommand(OnRefreshRecentEstimates, CanRefreshRecentEstimates);
            ManageJobTypesCommand = new DelegateCommand(OnManageJobTypes, CanManageJobTypes);
        }

        #region Commands

        public DelegateCommand NewEstimateCommand { get; set; }
        private bool CanNewEstimate() => true;

        /// <summary>
        /// Navigates to the editor with no EstimateId parameter.
        /// </summary>
        private void OnNewEstimate()
        {
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative));
        }

        public DelegateCommand RecentItemClickCommand { get; set; }
        private bool CanRecentItemClickCommand() => SelectedRecentEstimate != null;
        /// <summary>
        /// Opens the editor with the selected row's Id passed as EstimateId. The other open and
        /// edit commands below follow the same pattern for their own selections.
        /// </summary>
        private void OnRecentItemClickCommand()
        {
            var navParameters = new NavigationParameters
            {
                { "EstimateId", SelectedRecentEstimate.Id }
            };
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative), navParameters);
        }

        public DelegateCommand EditTemplateCommand { get; set; }
        private bool CanEditTemplate() => SelectedTemplate != null;
        private void OnEditTemplate()
        {
            var navParameters = new NavigationParameters
            {
                { "EstimateId", SelectedTemplate.Id }
            };
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative), navParameters);
        }

        public DelegateCommand EditCompanyEstimateCommand { get; set; }
        private bool CanEditCompanyEstimate() => SelectedCompanyEstimate != null;
        private void OnEditCompanyEstimate()
        {
            var navParameters = new NavigationParameters
            {
                { "EstimateId", SelectedCompanyEstimate.Id }
            };
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative), navParameters);
        }

        public DelegateCommand JobTypeItemClickCommand { get; set; }
        private bool CanJobTypeItemClick() => SelectedJobTypeEstimate != null;
        private void OnJobTypeItemClick()
        {
            var navParameters = new NavigationParameters
            {
                { "EstimateId", SelectedJobTypeEstimate.Id }
            };
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative), navParameters);
        }

        public DelegateCommand ManageJobTypesCommand { get; set; }
        /// <summary>
        /// Stays false until GetUserPermissions has set Permissions.
        /// </summary>
        private bool CanManageJobTypes() => Permissions != null && Permissions.ManageUsers;
        private void OnManageJobTypes()
        {
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("JobTypeManagerView", UriKind.Relative));
        }

        public DelegateCommand ManageUsersClickCommand { get; set; }
        /// <summary>
        /// Always enabled. The CanManageUsers property plays no part in it.
        /// </summary>
        private bool CanManageUsersClickCommand() => true;
        private void OnManageUsersClickCommand()
        {
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("UserManagerView", UriKind.Relative));
        }

        public DelegateCommand MapCustomersCommand { get; set; }
        private bool CanMapCustomers() => true;
        private void OnMapCustomers()
        {
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("UnmappedEstimateView", UriKind.Relative));
        }

        public DelegateCommand NextRecentPageCommand { get; set; }
        /// <summary>
        /// With 3 pages this is enabled on pages 1 and 2 and disabled on page 3. With 0 pages it is
        /// disabled.
        /// </summary>
        private bool CanNextRecentPageCommand() => CurrentRecentPage < RecentPages;
        private void OnNextRecentPageCommand()
        {
            CurrentRecentPage++;
        }

        public DelegateCommand PrevRecentPageCommand { get; set; }
        /// <summary>
        /// Enabled from page 2 upward, so the page never goes below 1 through this command.
        /// </summary>
        private bool CanPrevRecentPageCommand() => CurrentRecentPage > 1;
        private void OnPrevRecentPageCommand()
        {
            CurrentRecentPage--;
        }
        
        public DelegateCommand CopyEstimateCommand { get; set; }
        private bool CanCopyEstimate() => GetSelectedEstimate() != null;
        private void OnCopyEstimate()
        {
            // The selection is captured on the calling thread, so changing the selection while the
            // copy runs does not change which estimate is copied.
            var estimate = GetSelectedEstimate();
            Task.Run(async () =>
            {
                // 0 also serves as the failure marker. It stays 0 when the call throws, and it is
                // also 0 if the API returns 0.
                var newEstimateId = 0;
                try
                {
                    newEstimateId = await _client.CopyEstimateAsync(estimate.Id);
                }
                catch (Exception e)
                {
                    Log.Error("Error in OnCopyEstimate", e);
                }

                if (newEstimateId == 0)
                {
                    // The message is shown from the background task, not through Dispatcher.
                    MessageBox.Show(
                        "There was an error copying the estimate.  Check the estimate list to ensure that copy does not exist before attempting to copy again.");
                    // The lists are refreshed anyway, so a copy that was created despite the error
                    // shows up.
                    await Dispatcher.BeginInvoke((Action) (() => { RefreshLists(); }));
                }
                else
                {
                    var navParameters = new NavigationParameters
                    {
                        { "EstimateId", newEstimateId }
                    };
                    // The lists are refreshed and the editor is opened on the new copy's Id, both
                    // on the dispatcher.
                    await Dispatcher.BeginInvoke((Action) (() =>
                    {
                        RefreshLists();
                        _regionManager.RequestNavigate(
                            "MainRegion", new Uri("EstimateEditorView", UriKind.Relative),
                            navParameters);
                    }));
                }
            });
        }

        /// <summary>
        /// Tab order is 0 recent, 1 company, 2 templates, 3 job type, 4 search. Any other index
        /// returns null, which disables Copy.
        /// </summary>
        private SearchResultModel GetSelectedEstimate()
        {
            switch (TabIndex)
            {
                case 0:
                    return SelectedRecentEstimate;
                case 1:
                    return SelectedCompanyEstimate;
                case 2:
                    return SelectedTemplate;
                case 3:
                    return SelectedJobTypeEstimate;
                case 4:
                    return SelectedSearchEstimate;
            }

            return null;
        }

        public DelegateCommand<SearchResultModel> ToggleSowCommand { get; set; }
        /// <summary>
        /// A null argument returns true, so a control queried without a row stays enabled, and
        /// OnToggleSow ignores null. Otherwise both approvals must be non-empty and the SetSow
        /// permission granted. For example, SeApproval "a" with an empty SvcApproval gives false,
        /// and a null Permissions gives false.
        /// </summary>
        private bool CanToggleSow(SearchResultModel e)
        {
            if (e == null)
                return true;
            return !(String.IsNullOrEmpty(e.SeApproval) || String.IsNullOrEmpty(e.SvcApproval))
                && (Permissions?.SetSow ?? false);
        }
        private void OnToggleSow(SearchResultModel e)
        {
            if (e == null) return;
            Task.Run(async () =>
            {
                // The row's current flag is read before the call, so it can serve as the fallback
                // value.
                _client.Token = _authenticationService.CurrentToken;
                var sow = e.Sow;
                try
                {
                    sow = await _client.ToggleSowAsync(e.Id);
                }
                catch (Exception exception)
                {
                    // The exception goes to the authentication service and is not rethrown, so the
                    // flag write below still runs.
                    _authenticationService.ProcessException(exception);
                    
                }
                // The item's flag is overwritten with the result. If the call failed, the flag
                // keeps its value.
                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    e.Sow = sow;
                }));
                
            });
        }

        public DelegateCommand RefreshJobTypeEstimatesCommand { get; set; }
        private bool CanRefreshJobTypeEstimates() => true;
        private void OnRefreshJobTypeEstimates()
        {
            Task.Run(async () =>
            {
                await LoadSelectedJobTypeEstimates();
            });
        }

        public DelegateCommand RefreshCompanyEstimatesCommand { get; set; }
        private bool CanRefreshCompanyEstimates() => true;
        private void OnRefreshCompanyEstimates()
        {
            // Without a selected company there is nothing to reload.
            if (_selectedCompany == null)
                return;
            Task.Run(async () =>
            {
                await LoadCompany(_selectedCompany.Id);
            });
            // As in the SelectedCompany setter, this sees the list before the reload. LoadCompany
            // updates it again once the rows arrive.
            UpdateCompanyHasResults();
        }

        public DelegateCommand RefreshRecentEstimatesCommand { get; set; }
        private bool CanRefreshRecentEstimates() => true;
        private void OnRefreshRecentEstimates()
        {
            // The setter acts only on a change, so assigning the same page would do nothing.
            // Passing through 0, which SetRecentPage ignores, forces a fetch of curPage. If
            // curPage is already 0, neither assignment changes anything and nothing is fetched.
            var curPage = CurrentRecentPage;
            CurrentRecentPage = 0;
            CurrentRecentPage = curPage;
        }

        public DelegateCommand SearchItemClickCommand { get; set; }
        private bool CanSearchItemClick() => SelectedSearchEstimate != null;
        private void OnSearchItemClick()
        {
            var navParameters = new NavigationParameters
            {
                { "EstimateId", SelectedSearchEstimate.Id }
            };
            _regionManager.RequestNavigate(
                "MainRegion", new Uri("EstimateEditorView", UriKind.Relative), navParameters);
        }

        #endregion  // Commands

        #region Utility

        private void CalculateRecentPages()
        {
            // Rounds up. For example, 60 estimates give 60/25 = 2 with remainder 10, so 3 pages,
            // while 50 estimates give exactly 2. With 0 estimates the result is 0 pages, yet the
            // check below still moves to page 1.
            var pages = TotalEstimates / _recentPageSize;
            if (TotalEstimates % _recentPageSize > 0) pages++;
            RecentPages = pages;
            // With no page yet, or a page past the last, this jumps to the first page, which fires
            // the load through the CurrentRecentPage setter. If it is already 1, or the current
            // page still exists, no fetch happens from here.
            if (CurrentRecentPage == 0 || CurrentRecentPage > pages)
                CurrentRecentPage = 1;
        }

        private void SetRecentPage(int pageNum)
        {
            if (pageNum == 0)
                return;
            // Converts to a zero-based page to compute the offset. Page 3 skips 50 rows and takes
            // 25.
            pageNum--;
            var skip = pageNum * _recentPageSize;
            Task.Run(async () =>
            {
                _client.Token = _authenticationService.CurrentToken;
                var estimates = new ObservableCollection<SearchResultModel>();
                try
                {
                    estimates =
                        await _client.GetRecentAsync(_recentPageSize, skip);
                }
                catch (Exception e)
                {
                    // On failure the current rows are left in place.
                    _authenticationService.ProcessException(e);
                    return;
                }

                // Background priority lets pending UI work run before the list is rebuilt.
                await Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (() =>
                {
                    // The contents are replaced in place rather than swapping the collection,
                    // because RecentEstimates raises no property change of its own.
                    RecentEstimates.Clear();
                    foreach (var estimate in estimates)
                    {
                        RecentEstimates.Add(estimate);
                    }

                    // Queued as a separate operation so the per-row CanToggleSow checks run after
                    // the new rows are in the list.
                    Dispatcher.BeginInvoke((Action) (() =>
                    {
                        ToggleSowCommand.RaiseCanExecuteChanged();
                    }));
                }));
            });
        }

        private void UpdateCompanyHasResults()
        {
            // Empty when no company is chosen or the chosen company has no rows.
            CompanyHasNoResults = (SelectedCompany == null || CompanyEstimates.Count == 0);
        }

        private void RefreshLists()
        {
            // The page is fetched only after the count, because the count can change the page
            // total. SetRecentPage is called directly because CalculateRecentPages fetches only
            // when the page number changes.
            Task.Run(async () =>
            {
                await LoadEstimates();
                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    SetRecentPage(CurrentRecentPage);
                }));
            });
            // Templates also load again from LoadEstimates, so a refresh fetches them twice.
            Task.Run(LoadTemplates);
            if (SelectedCompany != null)
            {
                Task.Run(async () =>
                {
                    await LoadCompany(SelectedCompany.Id);
                });
            }
        }

        #endregion

        #region Loaders
        /// <summary>
        /// Gets the total count, then on the dispatcher updates TotalEstimates and the page total,
        /// which may fetch page 1, and starts a template load. Errors from GetCountAsync are not
        /// caught here, so the returned task ends faulted.
        /// </summary>
        public async Task LoadEstimates()
        {
            var estCount = await _client.GetCountAsync();
            await Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (() =>
            {
                TotalEstimates = estCount;
                CalculateRecentPages();
                Task.Run(LoadTemplates);
            }));
        }

        /// <summary>
        /// Clears first so the view empties while loading. The inner catch reports the error to the
        /// authentication service and rethrows to the empty outer catch, which ends the load and
        /// leaves Templates empty.
        /// </summary>
        public async Task LoadTemplates()
        {
            try
            {
                await Dispatcher.BeginInvoke((Action) (() => { Templates.Clear(); }));
                _client.Token = _authenticationService.CurrentToken;
                var estimates = new ObservableCollection<SearchResultModel>();
                try
                {
                    estimates =
                        await _client.GetTemplatesAsync();
                }
                catch (Exception e)
                {
                    _authenticationService.ProcessException(e);
                    throw;
                }

                // Cleared again beside the adds, so two loads at once don't both add their rows.
                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    Templates.Clear();
                    foreach (var estimate in estimates)
                    {
                        Templates.Add(estimate);
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates its own CompanyClient with the current token. After reporting it, an error is
        /// rethrown, so Companies is not set.
        /// </summary>
        public async Task LoadCompanies()
        {
            var client = new CompanyClient(ConfigurationManager.AppSettings["ApiEndpoint"]);
            client.Token = _authenticationService.CurrentToken;
            ObservableCollection<Company> comps = null;
            try
            {
                comps = await client.GetHavingEstimatesAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
                throw;
            }

            // Sorted by company name. The same sorted list feeds both Companies and the search
            // drop-down.
            var sortedCompanies = comps.OrderBy(c => c.CompanyName).ToList();
            await Dispatcher.BeginInvoke((Action) (() =>
            {
                Companies = sortedCompanies;
                var searchComps = new ObservableCollection<SearchCompanyModel>(sortedCompanies.Select(c =>
                    new SearchCompanyModel() {Id = c.Id, Name = c.CompanyName}));
                // The blank entry with a null Id comes first, so choosing it sets SearchCompany to
                // null and removes the company filter.
                searchComps.Insert(0, new SearchCompanyModel() {Id = null, Name = ""});
                SearchCompanies = searchComps;
            }));
        }

        /// <summary>
        /// Loads the user's permissions through a separate UsersClient. It then re-evaluates
        /// ToggleSowCommand, whose result depends on the SetSow flag.
        /// </summary>
        public async Task GetUserPermissions()
        {
            var client = new UsersClient(ConfigurationManager.AppSettings["ApiEndpoint"]);
            client.Token = _authenticationService.CurrentToken;
            UserPermissions perms = null;
            try
            {
                perms = await client.GetPermissionsAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
                throw;
            }

            await Dispatcher.BeginInvoke( (Action)(() =>
            {
                Permissions = perms;
                ToggleSowCommand.RaiseCanExecuteChanged();
            }));
            
        }

        /// <summary>
        /// Clears the list, asks for the company's estimate count, then fetches that many rows from
        /// offset 0, so every row arrives in one request. Any failure is reported, rethrown, then
        /// swallowed by the outer catch, which leaves the list empty.
        /// </summary>
        public async Task LoadCompany(int companyId)
        {
            try
            {

                await Dispatcher.BeginInvoke((Action) (() => { CompanyEstimates.Clear(); }));
                _client.Token = _authenticationService.CurrentToken;
                var estimates = new ObservableCollection<SearchResultModel>();
                try
                {
                    var count = await _client.GetByCustomerCountAsync(companyId);
                    // The token is assigned again between the two calls because another task may
                    // have changed the shared client's token meanwhile.
                    _client.Token = _authenticationService.CurrentToken;
                    estimates =
                        await _client.GetByCustomerAsync(companyId, count, 0);
                }
                catch (Exception e)
                {
                    _authenticationService.ProcessException(e);
                    throw;
                }

                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    CompanyEstimates.AddRange(estimates);
                    UpdateCompanyHasResults();
                }));
            }
            catch (Exception)
            {
            }
        }

        public async Task LoadJobTypes()
        {
            var jtypes = await _client.GetJobTypesAsync();
            await Dispatcher.BeginInvoke((Action) (() =>
            {
                // Sorted with the default string comparer, then copied into a search list with a
                // blank first entry that means no job-type filter.
                JobTypes = new ObservableCollection<string>(jtypes.OrderBy(j => j).ToList());
                SearchJobTypes = new ObservableCollection<string>(JobTypes);
                SearchJobTypes.Insert(0, "");
                // Selecting the first job type starts its estimate fetch through the setter.
                // First() throws if no job types come back.
                SelectedJobType = JobTypes.First();
            }));
        }

        /// <summary>
        /// Reads the count for the current job type, then fetches that many rows from offset 0 and
        /// orders them by descending Id. Errors are only logged, so the previous list stays.
        /// </summary>
        public async Task LoadSelectedJobTypeEstimates()
        {
            try
            {
                var count = await _client.GetByCategoryCountAsync(SelectedJobType);
                var results = await _client.GetByCategoryAsync(SelectedJobType, count, 0);
                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    JobTypeEstimates =
                        new ObservableCollection<SearchResultModel>(results.OrderByDescending(jte => jte.Id).ToList());
                }));
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Debounces the search. The first change creates a one-shot 500 ms timer, and later
        /// changes while it is pending stop and restart it. For example, keys typed 200 ms apart
        /// give one search 500 ms after the last key.
        /// </summary>
        public void LoadSearchEstimates()
        {
            if (_searchTimer == null)
            {
                _searchTimer = new Timer();
                _searchTimer.Interval = 500;
                _searchTimer.Elapsed += SearchTimerOnTick;
                _searchTimer.AutoReset = false;
                _searchTimer.Start();
                return;
            }

            // The timer fires on a pool thread, which may clear the field meanwhile.
            var timer = _searchTimer;
            timer?.Stop();
            timer?.Start();
        }

        /// <summary>
        /// Nulls the field so the next change creates a fresh timer. The search reads
        /// SearchCompany, SearchJobType and SearchText when it runs, so it uses their latest
        /// values. A failed search keeps the previous results.
        /// </summary>
        private void SearchTimerOnTick(object sender, EventArgs e)
        {
            ((Timer)sender).Stop();
            _searchTimer = null;
            Task.Run(async () =>
            {
                _client.Token = _authenticationService.CurrentToken;
                ObservableCollection<SearchResultModel> results;
                try
                {
                    results = await _client.GetSearchResultsAsync(SearchCompany, SearchJobType, SearchText);
                }
                catch (Exception exception)
                {
                    _authenticationService.ProcessException(exception);
                    return;
                }
                Dispatcher.BeginInvoke((Action) (() =>
                {
                    SearchEstimates = new ObservableCollection<SearchResultModel>(results);
                }));
            });
        }

        #endregion    
        /// <summary>
        /// Runs only once a service is present. The four loads start in parallel with no ordering
        /// between them, and each posts its own results when it finishes.
        /// </summary>
        private void TryInitializeViewModel()
        {
            if (_authenticationService != null && !_initialized)
            {
                _initialized = true;
                Task.Run(GetUserPermissions);
                Task.Run(LoadCompanies);
                Task.Run(LoadEstimates);
                Task.Run(LoadJobTypes);
            }
        }
    }
}
