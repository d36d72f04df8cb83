/*
 * Wraps the estimate, job type and opportunity endpoints of the API, each method making one
 * request through ApiClientBase. Paged lists take take and skip and are paired with a count call,
 * so a caller can ask for the count first and then fetch pages. For example, take=20 and skip=40
 * skips 40 rows and takes the next 20.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using JobEstimation.Common.Models;
using Rows = System.Collections.ObjectModel.ObservableCollection<JobEstimation.ApiClient.SearchResultModel>;

namespace JobEstimation.ApiClient
{
    /// <summary>
    /// Estimates, job types and opportunities. Lists come as SearchResultModel rows, newest first.
    /// </summary>
    public class EstimateClient : ApiClientBase
    {
        public EstimateClient(string baseUrl) : base(baseUrl) { }

        public Task<int> GetCountAsync() => GetAsync<int>("api/estimates/count");

        public Task<Rows> GetRecentAsync(int take, int skip) =>
            GetAsync<Rows>($"api/estimates/recent?take={take}&skip={skip}");

        public Task<Rows> GetTemplatesAsync() => GetAsync<Rows>("api/estimates/templates");

        public Task<int> GetByCustomerCountAsync(int companyId) =>
            GetAsync<int>($"api/estimates/customer/{companyId}/count");

        public Task<Rows> GetByCustomerAsync(int companyId, int take, int skip) =>
            GetAsync<Rows>($"api/estimates/customer/{companyId}?take={take}&skip={skip}");

        /// <summary>
        /// Escape keeps a job type such as "A/B" as one path segment ("A%2FB").
        /// </summary>
        public Task<int> GetByCategoryCountAsync(string jobType) =>
            GetAsync<int>($"api/estimates/category/{Escape(jobType)}/count");

        public Task<Rows> GetByCategoryAsync(string jobType, int take, int skip) =>
            GetAsync<Rows>($"api/estimates/category/{Escape(jobType)}?take={take}&skip={skip}");

        /// <summary>
        /// A null companyId gives an empty companyId= value, and a null jobType or text becomes an
        /// empty string through Escape.
        /// </summary>
        public Task<Rows> GetSearchResultsAsync(int? companyId, string jobType, string text) =>
            GetAsync<Rows>($"api/estimates/search?companyId={companyId}&jobType={Escape(jobType)}&text={Escape(text)}");

        /// <summary>
        /// POSTs with an empty JSON body; the answer is read as an int.
        /// </summary>
        public Task<int> CopyEstimateAsync(int id) => SendAsync<int>(HttpMethod.Post, $"api/estimates/{id}/copy");

        public Task<bool> ToggleSowAsync(int id) => SendAsync<bool>(HttpMethod.Post, $"api/estimates/{id}/sow");

        public Task<Estimate> GetEstimateAsync(int id) => GetAsync<Estimate>($"api/estimates/{id}");

        /// <summary>
        /// The whole estimate goes as the JSON body, items, visits and links included; the editor
        /// reloads by the int this returns.
        /// </summary>
        public Task<int> SaveEstimateAsync(Estimate estimate) =>
            SendAsync<int>(HttpMethod.Post, "api/estimates", estimate);

        public Task<ObservableCollection<Estimate>> GetUnmappedAsync() =>
            GetAsync<ObservableCollection<Estimate>>("api/estimates/unmapped");

        public Task<ObservableCollection<string>> GetJobTypesAsync() =>
            GetAsync<ObservableCollection<string>>("api/jobtypes");

        /// <summary>
        /// The answer is deserialized as the job type list and replaces the caller's copy.
        /// </summary>
        public Task<ObservableCollection<string>> AddJobTypeAsync(string name) =>
            SendAsync<ObservableCollection<string>>(HttpMethod.Post, "api/jobtypes/" + Escape(name));

        public Task<ObservableCollection<string>> DeleteJobTypeAsync(string name) =>
            SendAsync<ObservableCollection<string>>(HttpMethod.Delete, "api/jobtypes/" + Escape(name));

        public Task<OpportunityModel> GetOpportunityAsync(int id) =>
            GetAsync<OpportunityModel>($"api/opportunities/{id}");
    }
}
