/*
 * Tests the estimate, company and users clients over HTTP against the in-process API server that
 * the "api" collection fixture shares with the other test classes. Each client is built from the
 * fixture's URL and carries an email as its token, and the permissions test shows that this email
 * decides the caller's roles. Tests that copy, save or toggle estimates change the shared data for
 * later tests, so most assertions compare results with each other rather than with fixed seed
 * values. The token test changes the static AuthConfig.CurrentConfig and restores it in a finally
 * block.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using JobEstimation.ApiClient;
using Xunit;
using static JobEstimation.Tests.ApiServerFixture;

namespace JobEstimation.Tests
{
    /// <summary>
    /// xUnit runs classes of one collection one after another, so the shared server and the static
    /// AuthConfig are never used by two of these tests at once.
    /// </summary>
    [Collection("api")]
    public class ApiClientTests
    {
        private readonly string _url;
        private readonly EstimateClient _client;

        public ApiClientTests(ApiServerFixture api)
        {
            _url = api.Url;
            _client = new EstimateClient(api.Url) { Token = AdminEmail };
        }

        [Fact]
        public async Task CountAndRecentPages()
        {
            var count = await _client.GetCountAsync();
            Assert.True(count > 25);
            // Asking for ten more rows than exist checks that the first argument is only an upper
            // limit: with 30 estimates, a request for 40 returns exactly 30.
            var all = (await _client.GetRecentAsync(count + 10, 0)).Select(r => r.Id).ToList();
            Assert.Equal(count, all.Count);
            // Recent estimates come newest first, taken here as ids in descending order.
            Assert.Equal(all.OrderByDescending(id => id), all);
            Assert.Equal(all.Take(25), (await _client.GetRecentAsync(25, 0)).Select(r => r.Id));
            // Page two must continue page one exactly, with no row skipped or repeated.
            Assert.Equal(all.Skip(25).Take(25), (await _client.GetRecentAsync(25, 25)).Select(r => r.Id));
        }

        [Fact]
        public async Task CustomerAndCategoryListsMatchTheirCounts()
        {
            var companies = new CompanyClient(_url) { Token = AdminEmail };
            var having = (await companies.GetHavingEstimatesAsync()).Select(c => c.Id).ToList();
            Assert.True(having.Count > 1);
            foreach (var company in await companies.GetAllAsync())
            {
                var count = await _client.GetByCustomerCountAsync(company.Id);
                // A take of 100 assumes no company has more than 100 estimates, or the count and
                // row check would differ.
                var rows = await _client.GetByCustomerAsync(company.Id, 100, 0);
                Assert.Equal(count, rows.Count);
                Assert.All(rows, r => Assert.Equal(company.CompanyName, r.CompanyName));
                // A company is listed as having estimates exactly when its own count is above
                // zero.
                Assert.Equal(count > 0, having.Contains(company.Id));
            }
            foreach (var jobType in await _client.GetJobTypesAsync())
            {
                var count = await _client.GetByCategoryCountAsync(jobType);
                var rows = await _client.GetByCategoryAsync(jobType, 100, 0);
                Assert.Equal(count, rows.Count);
                Assert.All(rows, r => Assert.Equal(jobType, r.JobType));
            }
        }

        [Fact]
        public async Task SearchByCompanyJobTypeAndText()
        {
            // A null or empty argument means no filter, so this searches by company 1 alone and
            // must match the customer list in the same order.
            var byCompany = await _client.GetSearchResultsAsync(1, null, "");
            Assert.NotEmpty(byCompany);
            Assert.Equal((await _client.GetByCustomerAsync(1, 100, 0)).Select(r => r.Id), byCompany.Select(r => r.Id));
            var byType = await _client.GetSearchResultsAsync(null, "Fire Alarm", null);
            Assert.NotEmpty(byType);
            Assert.Equal((await _client.GetByCategoryAsync("Fire Alarm", 100, 0)).Select(r => r.Id), byType.Select(r => r.Id));
            // Text matches name or description, whatever the case.
            var byText = await _client.GetSearchResultsAsync(null, "", "BOILER");
            Assert.Contains(byText, r => r.ProjectName.Contains("Boiler"));
            // At least one hit lacks the word in its name, so it matched through the description.
            Assert.Contains(byText, r => !r.ProjectName.ToLower().Contains("boiler"));
            foreach (var row in byText)
            {
                var e = await _client.GetEstimateAsync(row.Id);
                Assert.Contains("boiler", (e.ProjectName + e.JobDescription).ToLower());
            }
            // With every filter null, the search returns all estimates.
            Assert.Equal(await _client.GetCountAsync(), (await _client.GetSearchResultsAsync(null, null, null)).Count);
        }

        [Fact]
        public async Task CopyGivesANewEstimateThatLoads()
        {
            var source = await _client.GetEstimateAsync(3);
            var id = await _client.CopyEstimateAsync(source.Id);
            Assert.NotEqual(source.Id, id);
            var copy = await _client.GetEstimateAsync(id);
            Assert.Equal(source.ProjectName, copy.ProjectName);
            Assert.Equal(source.JobItems.Count, copy.JobItems.Count);
            // The copy gets new ids for its items and visits, and every link is moved to the new
            // item and to one of the new visits.
            Assert.Empty(copy.JobItems.Select(i => i.Id).Intersect(source.JobItems.Select(i => i.Id)));
            var visits = copy.SiteVisits.Select(v => v.VisitId).ToList();
            Assert.Empty(visits.Intersect(source.SiteVisits.Select(v => v.VisitId)));
            var links = copy.JobItems.SelectMany(i => i.VisitLinks.Select(l => (item: i, link: l))).ToList();
            Assert.NotEmpty(links);
            Assert.All(links, x => Assert.Equal(x.item.Id, x.link.JobItemId));
            Assert.All(links, x => Assert.Contains(x.link.NewVisitId, visits));
            var template = (await _client.GetTemplatesAsync()).First().Id;
            // Copying a template gives an ordinary estimate.
            Assert.False((await _client.GetEstimateAsync(await _client.CopyEstimateAsync(template))).IsTemplate);
        }

        [Fact]
        public async Task ToggleSowFlipsAndReturnsTheFlag()
        {
            // Toggling twice restores the flag, so the test leaves the newest estimate as it found
            // it.
            var id = (await _client.GetRecentAsync(1, 0)).Single().Id;
            var before = (await _client.GetEstimateAsync(id)).Sow;
            var flag = await _client.ToggleSowAsync(id);
            Assert.Equal(!before, flag);
            Assert.Equal(flag, (await _client.GetEstimateAsync(id)).Sow);
            Assert.Equal(before, await _client.ToggleSowAsync(id));
        }

        [Fact]
        public async Task SaveDropsDeletedItemsAndPointsLinksAtNewItems()
        {
            var estimate = new Estimate { ProjectName = "Saved by a test", CompanyId = 2, JobItems = { new JobItem { Description = "old" } } };
            var id = await _client.SaveEstimateAsync(estimate);
            var loaded = await _client.GetEstimateAsync(id);
            var old = Assert.Single(loaded.JobItems);
            old.IsDeleted = true;
            var visit = new SiteVisit { VisitId = Guid.NewGuid(), Reason = "Install" };
            loaded.SiteVisits.Add(visit);
            // The new item and its link have no ids yet and point at the visit only by its Guid,
            // so the save must assign ids and set the link's JobItemId.
            loaded.JobItems.Add(new JobItem { Description = "new", VisitLinks = { new VisitLink { NewVisitId = visit.VisitId, Hours = 2 } } });
            // Saving an existing estimate returns its own id.
            Assert.Equal(id, await _client.SaveEstimateAsync(loaded));

            var back = await _client.GetEstimateAsync(id);
            var saved = Assert.Single(back.JobItems);
            Assert.Equal("new", saved.Description);
            Assert.NotEqual(0, saved.Id);
            Assert.NotEqual(old.Id, saved.Id);
            Assert.Equal(visit.VisitId, Assert.Single(back.SiteVisits).VisitId);
            var link = Assert.Single(saved.VisitLinks);
            Assert.NotEqual(0, link.Id);
            Assert.Equal(saved.Id, link.JobItemId);
        }

        [Fact]
        public async Task CallWithoutTokenRefreshesAndThrows()
        {
            var refreshed = 0;
            // Without a shared token and with a counting refresh callback, a client with no token
            // of its own has nothing to send.
            AuthConfig.CurrentConfig.Token = null;
            AuthConfig.CurrentConfig.RefreshMethod = () => refreshed++;
            try
            {
                // A base URL without its trailing slash must work too.
                var client = new EstimateClient(_url.TrimEnd('/'));
                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCountAsync());
                Assert.Equal(1, refreshed);
                // The shared token stands in when the client has none.
                AuthConfig.CurrentConfig.Token = UserEmail;
                Assert.True(await client.GetCountAsync() > 0);
                // The client's own token takes precedence over the shared one: an unknown email
                // fails and calls the refresh again, although the shared token is valid.
                client.Token = "nobody@example.com";
                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCountAsync());
                Assert.Equal(2, refreshed);
            }
            finally
            {
                // Restoring the static config keeps the other tests in the collection from using
                // this test's token or callback.
                AuthConfig.CurrentConfig.Token = null;
                AuthConfig.CurrentConfig.RefreshMethod = null;
            }
        }

        [Fact]
        public async Task PermissionsFollowTheCallersRoles()
        {
            var admin = await new UsersClient(_url) { Token = AdminEmail }.GetPermissionsAsync();
            var plain = await new UsersClient(_url) { Token = UserEmail }.GetPermissionsAsync();
            Assert.True(admin.ManageUsers && admin.SetSow);
            Assert.False(plain.ManageUsers || plain.SetSow);
        }
    }
}
