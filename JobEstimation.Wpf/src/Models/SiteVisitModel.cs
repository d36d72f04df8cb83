/*
 * Wraps a SiteVisit so that its travel hours and mileage can be bound and raise change
 * notifications. EstimateModel listens to these notifications to keep its totals current.
 */
using JobEstimation.ApiClient;
using Prism.Mvvm;

namespace JobEstimation.Wpf.Models
{
    /// <summary>
    /// Provides a wrapper to the SiteVisit class so that models can use BindableBase
    /// to notify consumers of any changes.
    /// </summary>
    public class SiteVisitModel : BindableBase
    {
        private SiteVisit _siteVisit;

        public SiteVisitModel(SiteVisit visit)
        {
            SiteVisit = visit;
        }

        public SiteVisit SiteVisit
        {
            get => _siteVisit;
            set => SetProperty(ref _siteVisit, value);
        }

        public decimal TravelHours
        {
            get => SiteVisit.TravelHours;
            set
            {
                // The value is written straight through to the SiteVisit, and a notification is
                // raised only on an actual change, so re-entering the same hours does not trigger
                // a travel recalculation.
                if (value == SiteVisit.TravelHours) return;
                SiteVisit.TravelHours = value;
                RaisePropertyChanged();
            }
        }

        public decimal EstimatedMileage
        {
            get => SiteVisit.EstimatedMilage;
            set
            {
                if (value == SiteVisit.EstimatedMilage) return;
                SiteVisit.EstimatedMilage = value;
                RaisePropertyChanged();
            }
        }

    }
}
