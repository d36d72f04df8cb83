/*
 * Types for users, roles, permissions and estimate-list rows read from the API. Of these, only
 * SearchResultModel raises PropertyChanged, and only for Sow.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JobEstimation.ApiClient
{
    public class User
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Starts empty, so a User built in code has a collection to add roles to.
        /// </summary>
        public ObservableCollection<Role> Roles { get; set; } = new ObservableCollection<Role>();
    }

    public class Role
    {
        public int Id { get; set; }
        public string RoleName { get; set; }
    }

    public class UserPermissions
    {
        public bool ManageUsers { get; set; }
        public bool SetSow { get; set; }
    }

    /// <summary>
    /// One row of an estimate list. SeApproval and SvcApproval name who approved the "SE" and
    /// "SVC" stages, and are empty while a stage is not approved.
    /// </summary>
    public class SearchResultModel : INotifyPropertyChanged
    {
        private bool _sow;

        public int Id { get; set; }
        public string ProjectName { get; set; }
        public string CompanyName { get; set; }
        public string JobType { get; set; }
        public string SeApproval { get; set; }
        public string SvcApproval { get; set; }

        public bool Sow
        {
            get => _sow;
            set
            {
                // Setting the same value raises no event, so a binding writing back an unchanged
                // value fires no handlers.
                if (_sow == value) return;
                _sow = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name, so a call from the Sow setter reports "Sow".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
