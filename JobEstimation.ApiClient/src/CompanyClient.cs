/*
 * Reads companies from the API through ApiClientBase, either all of them or only those the API
 * lists under having-estimates, each as an observable collection.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace JobEstimation.ApiClient
{
    public class CompanyClient : ApiClientBase
    {
        public CompanyClient(string baseUrl) : base(baseUrl) { }

        public Task<ObservableCollection<Company>> GetHavingEstimatesAsync() =>
            GetAsync<ObservableCollection<Company>>("api/companies/having-estimates");

        public Task<ObservableCollection<Company>> GetAllAsync() =>
            GetAsync<ObservableCollection<Company>>("api/companies");
    }
}
