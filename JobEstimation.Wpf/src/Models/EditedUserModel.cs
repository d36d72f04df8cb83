/*
 * Keeps a working copy of a user's roles, split into owned and available lists, that add and
 * remove commands edit without touching the user until CommitChanges writes the owned list back to
 * EditedUser.Roles. CancelChanges instead rebuilds both lists from the user. Roles are matched by
 * RoleName rather than by reference throughout. HasChanges is recomputed after every edit, commit
 * and cancel.
 */
using JobEstimation.ApiClient;
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace JobEstimation.Wpf.Models
{
	public class EditedUserModel : BindableBase
	{
		public EditedUserModel(IEnumerable<Role> allRoles, User editedUser)
		{
			// Commands are created first so the selection setters, which raise CanExecuteChanged
			// on them, have a command to notify.
			this.RegisterCommands();
			_allRoles = allRoles.ToList();
			EditedUser = editedUser;
			// A null Roles is replaced with an empty collection so the rebuild, commit and change
			// checks can enumerate it.
			if (editedUser.Roles == null)
				editedUser.Roles = new ObservableCollection<Role>();
			RebuildRoleCollections();
			// The views wrap the private collections, so adds and removes appear in bound lists,
			// kept sorted by RoleName.
			OwnedRoles = CollectionViewSource.GetDefaultView(_ownedRoles);
			AvailableRoles = CollectionViewSource.GetDefaultView(_availableRoles);
			OwnedRoles.SortDescriptions.Add(new SortDescription { PropertyName = nameof(Role.RoleName), Direction = ListSortDirection.Ascending });
			AvailableRoles.SortDescriptions.Add(new SortDescription { PropertyName = nameof(Role.RoleName), Direction = ListSortDirection.Ascending });
		}

		public ICollectionView AvailableRoles { get; set; }
		public ICollectionView OwnedRoles { get; set; }


		public User EditedUser
		{
			get => _editedUser;
			set => SetProperty(ref _editedUser, value);
		}

		public bool HasChanges
		{
			get => _hasChanges;
			set => SetProperty(ref _hasChanges, value);
		}

		public Role SelectedAvailableRole
		{
			get => _selectedAvailableRole;
			set
			{
				if (SetProperty(ref _selectedAvailableRole, value))
					AddRoleCommand.RaiseCanExecuteChanged();
			}
		}

		public Role SelectedOwnedRole
		{
			get => _selectedOwnedRole;
			set
			{
				if (SetProperty(ref _selectedOwnedRole, value))
					RemoveRoleCommand.RaiseCanExecuteChanged();
			}
		}

		private void RegisterCommands()
		{
			this.AddRoleCommand = new DelegateCommand(OnAddRoleCommand, CanAddRoleCommand);
			this.RemoveRoleCommand = new DelegateCommand(OnRemoveRoleCommand, CanRemoveRoleCommand);
		}

		public DelegateCommand AddRoleCommand { get; set; }

		private bool CanAddRoleCommand() => SelectedAvailableRole != null;

		private void OnAddRoleCommand()
		{
			_ownedRoles.Add(SelectedAvailableRole);
			_availableRoles.Remove(SelectedAvailableRole);
			// Clearing the selection disables the command again, so the same role cannot be moved
			// twice.
			SelectedAvailableRole = null;
			UpdateHasChanges();
		}

		public DelegateCommand RemoveRoleCommand { get; set; }

		private bool CanRemoveRoleCommand() => SelectedOwnedRole != null;

		private void OnRemoveRoleCommand()
		{
			_availableRoles.Add(SelectedOwnedRole);
			_ownedRoles.Remove(SelectedOwnedRole);
			SelectedOwnedRole = null;
			UpdateHasChanges();
		}

		public void CommitChanges()
		{
			// Additions are found by comparing against the user's current roles, before that
			// collection is changed.
			var addedRoles = _ownedRoles.Where(r => EditedUser.Roles.All(or => or.RoleName != r.RoleName)).ToList();
			// ToList snapshots the roles to drop, so EditedUser.Roles can be edited in place
			// inside the loop.
			foreach (var r in EditedUser.Roles.Where(or => _ownedRoles.All(r => r.RoleName != or.RoleName)).ToList())
				EditedUser.Roles.Remove(r);
			foreach (var r in addedRoles)
				EditedUser.Roles.Add(r);

			UpdateHasChanges();
		}

		public void CancelChanges()
		{
			SelectedAvailableRole = null;
			SelectedOwnedRole = null;

			RebuildRoleCollections();
			UpdateHasChanges();
		}

		private void RebuildRoleCollections()
		{
			_ownedRoles.Clear();
			_availableRoles.Clear();
			foreach (var r in EditedUser.Roles)
				_ownedRoles.Add(r);
			foreach(var r in _allRoles)
			{
				// A role from _allRoles whose name matches an owned role is skipped, so it never
				// appears in both lists.
				if (_ownedRoles.All(or => or.RoleName != r.RoleName))
					_availableRoles.Add(r);
			}
		}

		private void UpdateHasChanges()
		{
			// The count check catches duplicates that the name checks miss: owned {A, A} against
			// user {A} gives 2 != 1, so true. Owned {A, B} against user {A, C} has equal counts,
			// but C has no match in owned, so also true.
			HasChanges = _ownedRoles.Count != EditedUser.Roles.Count ||
				EditedUser.Roles.Any(or => _ownedRoles.All(r => r.RoleName != or.RoleName)) ||
				_ownedRoles.Any(r => EditedUser.Roles.All(or => r.RoleName != or.RoleName));
		}

		private List<Role> _allRoles;
		private ObservableCollection<Role> _ownedRoles = new ObservableCollection<Role>();
		private ObservableCollection<Role> _availableRoles = new ObservableCollection<Role>();
		User _editedUser;
		bool _hasChanges;
		Role _selectedAvailableRole;
		Role _selectedOwnedRole;
	}
}
