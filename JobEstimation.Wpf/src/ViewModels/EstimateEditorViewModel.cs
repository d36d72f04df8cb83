/*
 * Drives the estimate editor page. On navigation it loads job types, companies and the estimate
 * named by the EstimateId parameter (or a blank one), and wraps it in an EstimateModel that the
 * view binds to. Selections in the three item lists flow through the model's PropertyChanged into
 * CurrentItem, which rebuilds LinkedVisits, the per-visit hours of that item; ApplyVisitHours
 * writes those rows back. Save posts the whole estimate, announces it with EstimateUpdateEvent and
 * reloads it by the returned id. Every API call takes the current token from AuthenticationService
 * and sends its failures to ProcessException.
 */
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Framework;
using JobEstimation.Wpf.Helpers;
using JobEstimation.Wpf.Interfaces;
using JobEstimation.Wpf.Models;
using JobEstimation.Wpf.Services;
using JobEstimation.Wpf.SowGeneration;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JobEstimation.Wpf.ViewModels
{
    /// <summary>
    /// Edits one estimate through EstimateModel: header, items, site visits and the hours of the
    /// current item on each visit; saves, prints, writes the SOW and asks before the window closes.
    /// </summary>
    public class EstimateEditorViewModel : ViewModelBase, INavigationAware, IHandleWindowClose
    {
        /// <summary>
        /// Created once per view model from the ApiEndpoint setting. Its Token is set from
        /// AuthenticationService before each call, so a renewed sign-in is picked up.
        /// </summary>
        private readonly EstimateClient _client = new EstimateClient(ConfigurationManager.AppSettings["ApiEndpoint"]);
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialogService;
        private readonly AuthenticationService _authenticationService;
        private readonly ISowDocument _sowDocument;

        private EstimateModel _model;
        private ObservableCollection<Company> _companies;
        private ObservableCollection<string> _jobTypes;
        private int _opportunityNumber;
        private EstimateItemModel _currentItem;
        private ObservableCollection<LinkedVisitModel> _linkedVisits;

        public EstimateEditorViewModel(IRegionManager regionManager, IEventAggregator eventAggregator,
            IDialogService dialogService, AuthenticationService authenticationService, ISowDocument sowDocument)
        {
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _authenticationService = authenticationService;
            _sowDocument = sowDocument;

            SaveCommand = new DelegateCommand(OnSave);
            PrintCommand = new DelegateCommand(OnPrint);
            SowCommand = new DelegateCommand(OnSow);
            BackCommand = new DelegateCommand(OnBack);
            LookupOpportunityCommand = new DelegateCommand(OnLookupOpportunity);
            AddItemCommand = new DelegateCommand<string>(OnAddItem);
            // Removes the selected item of the named list. With nothing selected the argument is
            // null, nothing matches, and the list stays as it is.
            RemoveItemCommand = new DelegateCommand<string>(kind => Items(kind).Remove(
                kind == "Job" ? Model.CurrentJobItem : kind == "Prep" ? Model.CurrentPrepItem : Model.CurrentDocItem));
            AddVisitCommand = new DelegateCommand(OnAddVisit);
            RemoveVisitCommand = new DelegateCommand(OnRemoveVisit);
            // Enabled only while an item is selected; the CurrentItem setter re-queries it.
            ApplyVisitHoursCommand = new DelegateCommand(OnApplyVisitHours, () => CurrentItem != null);
        }

        public EstimateModel Model
        {
            get => _model;
            set => SetProperty(ref _model, value);
        }

        public ObservableCollection<Company> Companies
        {
            get => _companies;
            set => SetProperty(ref _companies, value);
        }

        public ObservableCollection<string> JobTypes
        {
            get => _jobTypes;
            set => SetProperty(ref _jobTypes, value);
        }

        public int OpportunityNumber
        {
            get => _opportunityNumber;
            set => SetProperty(ref _opportunityNumber, value);
        }

        /// <summary>
        /// The item whose list selection changed last; its visit hours are shown in LinkedVisits.
        /// </summary>
        public EstimateItemModel CurrentItem
        {
            get => _currentItem;
            set
            {
                // The field is set before LoadLinkedVisits, which reads CurrentItem to build the
                // rows for the new item; null clears LinkedVisits.
                SetProperty(ref _currentItem, value);
                ApplyVisitHoursCommand.RaiseCanExecuteChanged();
                LoadLinkedVisits();
            }
        }

        public ObservableCollection<LinkedVisitModel> LinkedVisits
        {
            get => _linkedVisits;
            set => SetProperty(ref _linkedVisits, value);
        }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand PrintCommand { get; }
        public DelegateCommand SowCommand { get; }
        public DelegateCommand BackCommand { get; }
        public DelegateCommand LookupOpportunityCommand { get; }
        /// <summary>Parameter "Job", "Prep" or "Doc" names the item list.</summary>
        public DelegateCommand<string> AddItemCommand { get; }
        public DelegateCommand<string> RemoveItemCommand { get; }
        public DelegateCommand AddVisitCommand { get; }
        public DelegateCommand RemoveVisitCommand { get; }
        public DelegateCommand ApplyVisitHoursCommand { get; }

        #region Navigation

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            try
            {
                // Both lists load before the estimate, so LoadEstimate can match the estimate's
                // company against Companies.
                _client.Token = _authenticationService.CurrentToken;
                JobTypes = await _client.GetJobTypesAsync();
                Companies = await new CompanyClient(ConfigurationManager.AppSettings["ApiEndpoint"])
                    { Token = _authenticationService.CurrentToken }.GetAllAsync();
            }
            catch (Exception e)
            {
                // A failed list load is reported but does not stop the estimate from loading.
                // Companies may then be null, which LoadEstimate allows for.
                _authenticationService.ProcessException(e);
            }

            var parameters = navigationContext.Parameters;
            // Without an EstimateId parameter the editor opens a new, unsaved estimate.
            await LoadEstimate(parameters.ContainsKey("EstimateId") ? parameters.GetValue<int>("EstimateId") : (int?)null);
        }

        // A new view model for every navigation, so each opened estimate gets a fresh editor.
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        #endregion

        /// <summary>
        /// Loads the estimate (a new one without id) into a fresh EstimateModel.
        /// </summary>
        private async Task LoadEstimate(int? id)
        {
            try
            {
                _client.Token = _authenticationService.CurrentToken;
                var estimate = id == null ? new Estimate() : await _client.GetEstimateAsync(id.Value);
                var model = new EstimateModel(estimate);
                // This is a lifted comparison: a null OpportunityId is not above 0, so no lookup
                // is made and OpportunityNumber shows 0.
                if (estimate.OpportunityId > 0)
                    model.Opportunity = await _client.GetOpportunityAsync(estimate.OpportunityId.Value);
                // The combo box shows the company only when it is the instance from its list.
                model.Company = Companies?.FirstOrDefault(c => c.Id == estimate.CompanyId) ?? estimate.Company;
                // Subscribed before the model is published, so the first selection in any item
                // list already reaches CurrentItem.
                model.PropertyChanged += OnModelPropertyChanged;
                OpportunityNumber = estimate.OpportunityId ?? 0;
                Model = model;
                // Clears any item and visit rows left from the previous model, as after a save.
                CurrentItem = null;
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        /// <summary>
        /// Whichever of the three lists changed its selection last becomes CurrentItem; other model
        /// changes are ignored here.
        /// </summary>
        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(EstimateModel.CurrentJobItem): CurrentItem = Model.CurrentJobItem; break;
                case nameof(EstimateModel.CurrentPrepItem): CurrentItem = Model.CurrentPrepItem; break;
                case nameof(EstimateModel.CurrentDocItem): CurrentItem = Model.CurrentDocItem; break;
            }
        }

        /// <summary>
        /// One row per live site visit, holding the current item's hours on it (0 without a link).
        /// </summary>
        private void LoadLinkedVisits()
        {
            var item = CurrentItem?.EstimateItem;
            // Rows are rebuilt from scratch, so edits that were not applied are discarded. Links
            // marked deleted are skipped, and a visit is matched to a link whose NewVisitId equals
            // its VisitId. For example, a 3-hour link to visit A and no link to visit B give rows
            // A 3 and B 0.
            LinkedVisits = item == null ? null : new ObservableCollection<LinkedVisitModel>(Model.SiteVisits
                .Where(v => !v.SiteVisit.IsDeleted)
                .Select(v => new LinkedVisitModel
                {
                    Visit = v.SiteVisit,
                    VisitLink = new VisitLinkModel
                    {
                        Visit = v.SiteVisit,
                        EstimateItem = item,
                        Hours = item.VisitLinks.FirstOrDefault(l => !l.IsDeleted && l.NewVisitId == v.SiteVisit.VisitId)?.Hours ?? 0
                    }
                }));
        }

        /// <summary>
        /// Any kind other than "Job" or "Prep" selects the documentation list.
        /// </summary>
        private ObservableCollection<EstimateItemModel> Items(string kind) =>
            kind == "Job" ? Model.JobItems : kind == "Prep" ? Model.PrepItems : Model.DocItems;

        // EstimateModel adds the new item to the estimate; removing one is handled there too.
        private void OnAddItem(string kind)
        {
            var items = Items(kind);
            // The same rule picks the item type, so an unknown kind adds a DocumentationItem.
            EstimateItem item = kind == "Job" ? new JobItem() : kind == "Prep" ? new PreparationItem() : (EstimateItem)new DocumentationItem();
            // Gives the next order number: orders 1, 2 and 5 give 6, and an empty list gives the
            // default 0, so the first item gets 1.
            item.Order = items.Select(i => i.Order).DefaultIfEmpty().Max() + 1;
            items.Add(new EstimateItemModel(item));
        }

        private void OnAddVisit()
        {
            // The visit gets its Guid now, and the rows are reloaded so the current item shows the
            // new visit with 0 hours.
            Model.SiteVisits.Add(new SiteVisitModel(new SiteVisit { VisitId = Guid.NewGuid() }));
            LoadLinkedVisits();
        }

        private void OnRemoveVisit()
        {
            // Reloaded after the removal; visits marked deleted are left out of the rows.
            Model.SiteVisits.Remove(Model.CurrentSiteVisit);
            LoadLinkedVisits();
        }

        private void OnApplyVisitHours()
        {
            // Commit leaves a visit the item has no link to unlinked while its hours are 0.
            foreach (var linked in LinkedVisits)
                linked.VisitLink.Commit();
            // Runs after all rows are committed, so it sees every change to the item's links.
            CurrentItem.UpdateVisitCountAndHours();
        }

        private async void OnLookupOpportunity()
        {
            try
            {
                _client.Token = _authenticationService.CurrentToken;
                // Looks up whatever number is typed; on failure Model.Opportunity keeps its
                // previous value.
                Model.Opportunity = await _client.GetOpportunityAsync(OpportunityNumber);
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        private async void OnSave()
        {
            FocusHelper.Flush();
            int id;
            try
            {
                _client.Token = _authenticationService.CurrentToken;
                // On failure nothing is published and the editor keeps the unsaved model.
                id = await _client.SaveEstimateAsync(Model.Estimate);
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
                return;
            }

            // Lists showing estimates reload. The editor then reloads the estimate by the id the
            // save returned, so a new estimate continues as the saved one.
            _eventAggregator.GetEvent<EstimateUpdateEvent>().Publish(true);
            await LoadEstimate(id);
        }

        private void OnPrint()
        {
            // Shows the estimate in the ReportViewer dialog, titled with its project name; the
            // dialog's result is ignored.
            _dialogService.ShowDialog("ReportViewer", new DialogParameters
                { { "Estimate", Model.Estimate }, { "Title", $"Estimate: {Model.Estimate.ProjectName}" } }, r => { });
        }

        private void OnSow()
        {
            var dialog = new SaveFileDialog { DefaultExt = ".docx", Filter = "Word document|*.docx" };
            // Cancelling the save dialog generates nothing.
            if (dialog.ShowDialog() != true) return;
            // The document stream and the file are both disposed after the copy; File.Create
            // replaces any existing file of that name.
            using (var s = _sowDocument.Generate(Model.Estimate))
            using (var f = File.Create(dialog.FileName))
                s.CopyTo(f);
        }

        private void OnBack()
        {
            // Leaves the editor without saving; unsaved changes are not checked here.
            _regionManager.RequestNavigate("MainRegion", new Uri("StartPageView", UriKind.Relative));
        }

        /// <summary>
        /// Asks what to do with unsaved changes; only "Close" lets the window close. A dialog
        /// closed by its window button reports no "Action" and counts as Cancel.
        /// </summary>
        public void OnCloseRequested(Action<bool> closeCallback)
        {
            _dialogService.ShowDialog("WindowClosingView", new DialogParameters { { "Title", "Unsaved changes" } }, r =>
            {
                var action = r.Parameters.ContainsKey("Action")
                    ? r.Parameters.GetValue<CloseOrSaveAction>("Action") : CloseOrSaveAction.Cancel;
                // ReturnToStartPage leaves the editor for the start page but still answers false,
                // so the window stays open.
                if (action == CloseOrSaveAction.ReturnToStartPage) OnBack();
                closeCallback(action == CloseOrSaveAction.Close);
            });
        }
    }
}
