/*
 * Loads the roles and users on navigation. Selecting a user wraps that user and the role list in a
 * new EditedUserModel, and the Save and Cancel commands act on that model. Save commits the
 * model's changes and then sends its user to the API's role-saving call; Cancel calls
 * CancelChanges. Both commands are enabled only while an edit model exists. API exceptions are
 * passed to AuthenticationService.ProcessException.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Threading.Tasks;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Models;
using JobEstimation.Wpf.Services;
using Prism.Commands;
using Prism.Regions;

namespace JobEstimation.Wpf.ViewModels
{
    /// <summary>
    /// Lists the users and edits the roles of the selected one through EditedUserModel.
    /// </summary>
    public class UserManagerViewModel : ViewModelBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly AuthenticationService _authenticationService;
        /// <summary>
        /// Has no change notification and is filled by LoadAsync before Users; each new
        /// EditedUserModel is given this collection when a user is selected.
        /// </summary>
        private ObservableCollection<Role> _roles;
        private ObservableCollection<User> _users;
        private User _selectedUser;
        private EditedUserModel _editedUser;

        public UserManagerViewModel(IRegionManager regionManager, AuthenticationService authenticationService)
        {
            _regionManager = regionManager;
            _authenticationService = authenticationService;
            SaveCommand = new DelegateCommand(async () => await SaveAsync(), () => EditedUser != null);
            CancelCommand = new DelegateCommand(() => EditedUser.CancelChanges(), () => EditedUser != null);
            BackCommand = new DelegateCommand(() =>
                _regionManager.RequestNavigate("MainRegion", new Uri("StartPageView", UriKind.Relative)));
        }

        /// <summary>
        /// Builds a new client with the current token on each read; LoadAsync keeps one client in a
        /// local for its two calls.
        /// </summary>
        private UsersClient Client => new UsersClient(ConfigurationManager.AppSettings["ApiEndpoint"])
            { Token = _authenticationService.CurrentToken };

        public ObservableCollection<User> Users
        {
            get => _users;
            set => SetProperty(ref _users, value);
        }

        public User SelectedUser
        {
            get => _selectedUser;
            set
            {
                // Clearing the selection also clears the edit model, which disables Save and
                // Cancel; selecting another user discards the previous edit model and creates a
                // new one.
                if (SetProperty(ref _selectedUser, value))
                    EditedUser = value == null ? null : new EditedUserModel(_roles, value);
            }
        }

        public EditedUserModel EditedUser
        {
            get => _editedUser;
            set
            {
                // Raising CanExecuteChanged only when the value actually changes keeps both
                // buttons in step with whether an edit model exists.
                if (SetProperty(ref _editedUser, value))
                {
                    SaveCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand BackCommand { get; }

        // Roles first, so no user can be selected before they are known.
        public async Task LoadAsync()
        {
            try
            {
                var client = Client;
                // If the roles call throws, the users call is skipped and both collections keep
                // their previous values.
                _roles = await client.GetRolesAsync();
                Users = await client.GetUsersAsync();
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        public async Task SaveAsync()
        {
            // Committed before the request and outside the try: a failed save is reported through
            // ProcessException, but nothing here reverses the commit.
            EditedUser.CommitChanges();
            try
            {
                await Client.SaveUserRolesAsync(EditedUser.EditedUser);
            }
            catch (Exception e)
            {
                _authenticationService.ProcessException(e);
            }
        }

        /// <summary>
        /// async void for the same reason as in the other view models; LoadAsync catches exceptions
        /// from its own API calls.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext) => await LoadAsync();
        /// <summary>
        /// Returning false means each navigation creates a new view, which then reloads its roles
        /// and users.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
