/*
 * Holds the hours entered for one pairing of a site visit with an estimate item. Commit merges
 * those hours into the item's VisitLinks, matching links by visit id. Visit and EstimateItem must
 * both be set before Commit is called.
 */
using JobEstimation.ApiClient;
using Prism.Mvvm;
using System.Linq;


namespace JobEstimation.Wpf.Models
{
    public class VisitLinkModel : BindableBase
    {
        private SiteVisit _visit;
        private EstimateItem _estimateItem;
        private decimal _hours;

        public SiteVisit Visit
        {
            get => _visit;
            set => SetProperty(ref _visit, value);
        }

        public EstimateItem EstimateItem
        {
            get => _estimateItem;
            set => SetProperty(ref _estimateItem, value);
        }

        public decimal Hours
        {
            get => _hours;
            set => SetProperty(ref _hours, value);
        }

        public void Commit()
        {
            // A link matches when its NewVisitId equals the visit's VisitId. Zero hours
            // soft-delete a matching link rather than remove it.
            var visitLink = EstimateItem.VisitLinks.FirstOrDefault(vl => vl.NewVisitId == Visit.VisitId);
            if(visitLink != null)
            {
                if(Hours == 0m)
                {
                    visitLink.IsDeleted = true;
                }
                else
                {
                    // Hours given again to a soft-deleted link bring it back.
                    visitLink.Hours = Hours;
                    visitLink.IsDeleted = false;
                }
                return;
            }

            // new visit link, unless there are no hours to link
            if (Hours == 0m)
                return;
            var newLink = new VisitLink()
            {
                Hours = Hours,
                NewVisitId = Visit.VisitId,
            };

            // The item's Id goes into the link field for the item's kind, checked against its
            // runtime type.
            if (EstimateItem is JobItem)
                newLink.JobItemId = EstimateItem.Id;

            if (EstimateItem is DocumentationItem)
                newLink.DocItemId = EstimateItem.Id;

            if (EstimateItem is PreparationItem)
                newLink.PrepItemId = EstimateItem.Id;

            EstimateItem.VisitLinks.Add(newLink);

        }
    }
}
