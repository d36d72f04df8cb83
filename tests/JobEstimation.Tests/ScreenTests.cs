/*
 * Drives the logic behind the user, job type and customer-mapping screens against the shared API
 * server. Role saving goes straight through UsersClient, while the job type and mapping tests use
 * view models that get their token from an AuthenticationService holding the admin email and
 * publish through this class's EventAggregator. Each test undoes its change, restoring roles,
 * deleting the added type or removing the mapping again, so the seeded data stays as the other
 * tests in the collection expect.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Services;
using JobEstimation.Wpf.ViewModels;
using Prism.Events;
using Xunit;
using static JobEstimation.Tests.ApiServerFixture;

namespace JobEstimation.Tests
{
    /// <summary>
    /// What the user, job type and customer-mapping screens call, against the stand-in API.
    /// </summary>
    [Collection("api")]
    public class ScreenTests
    {
        private readonly string _url;
        private readonly EventAggregator _events = new EventAggregator();
        private readonly AuthenticationService _auth;

        public ScreenTests(ApiServerFixture api)
        {
            _url = api.Url;
            // The view models take their token from this service.
            _auth = new AuthenticationService(_events) { CurrentToken = AdminEmail };
        }

        // EditedUserModel needs CollectionViewSource, which Mono lacks: save through the client.
        [Fact]
        public async Task UserRolesAreSavedAndReadBack()
        {
            var client = new UsersClient(_url) { Token = AdminEmail };
            var roles = await client.GetRolesAsync();
            var user = (await client.GetUsersAsync()).Single(u => u.Email == "manager@example.com");
            var before = user.Roles;
            user.Roles = new ObservableCollection<Role>(roles.Where(r => r.RoleName != "Administrator"));
            await client.SaveUserRolesAsync(user);
            var saved = (await client.GetUsersAsync()).Single(u => u.Id == user.Id);
            Assert.Equal(new[] { "Estimator", "Manager" }, saved.Roles.Select(r => r.RoleName).OrderBy(n => n));
            // Saving the old roles back leaves the user as seeded.
            user.Roles = before;
            await client.SaveUserRolesAsync(user);
            saved = (await client.GetUsersAsync()).Single(u => u.Id == user.Id);
            Assert.Equal(new[] { "Manager" }, saved.Roles.Select(r => r.RoleName));
        }

        [Fact]
        public async Task JobTypeIsAddedAndDeleted()
        {
            const string name = "Screen test type";
            var vm = new JobTypeManagerViewModel(null, _auth);
            await vm.LoadAsync();
            Assert.Contains("Controls", vm.JobTypes);
            // Add is disabled while no new name has been entered.
            Assert.False(vm.AddCommand.CanExecute());
            vm.NewJobType = name;
            await vm.AddAsync();
            Assert.Contains(name, vm.JobTypes);
            // A separate client confirms that the server stores the type, not only the view
            // model's list.
            Assert.Contains(name, await new EstimateClient(_url) { Token = AdminEmail }.GetJobTypesAsync());
            // Delete removes the selected type.
            vm.SelectedJobType = name;
            await vm.DeleteAsync();
            Assert.DoesNotContain(name, vm.JobTypes);
            Assert.DoesNotContain(name, await new EstimateClient(_url) { Token = AdminEmail }.GetJobTypesAsync());
        }

        [Fact]
        public async Task MappedEstimateLeavesTheUnmappedList()
        {
            var published = false;
            _events.GetEvent<EstimateUpdateEvent>().Subscribe(b => published = b);
            var vm = new UnmappedEstimateViewModel(null, _events, _auth);
            await vm.LoadAsync();
            // The list shows only estimates without a company.
            Assert.All(vm.Estimates, e => Assert.Null(e.CompanyId));
            vm.SelectedEstimate = vm.Estimates.First();
            // Mapping needs both an estimate and a company selected.
            Assert.False(vm.MapCommand.CanExecute());
            vm.SelectedCompany = vm.Companies.Last();
            Assert.True(vm.MapCommand.CanExecute());
            // The id is kept first because the mapped estimate leaves Estimates.
            var id = vm.SelectedEstimate.Id;
            await vm.MapAsync();
            Assert.True(published);
            Assert.DoesNotContain(vm.Estimates, e => e.Id == id);
            var client = new EstimateClient(_url) { Token = AdminEmail };
            var saved = await client.GetEstimateAsync(id);
            Assert.Equal(vm.SelectedCompany.Id, saved.CompanyId);
            // Unmap it again.
            saved.CompanyId = null;
            saved.Company = null;
            await client.SaveEstimateAsync(saved);
            Assert.Contains(await client.GetUnmappedAsync(), e => e.Id == id);
        }
    }
}
