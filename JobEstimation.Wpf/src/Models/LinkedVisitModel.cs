/*
 * Pairs a SiteVisit with its VisitLinkModel as bindable properties that raise change
 * notifications; it holds no logic of its own.
 */
using JobEstimation.ApiClient;
using Prism.Mvvm;

namespace JobEstimation.Wpf.Models
{
    public class LinkedVisitModel : BindableBase
    {
        private SiteVisit _visit;
        private VisitLinkModel _visitLink;

        public LinkedVisitModel()
        {

        }

        public SiteVisit Visit
        {
            get => _visit;
            set => SetProperty(ref _visit, value);
        }

        public VisitLinkModel VisitLink
        {
            get => _visitLink;
            set => SetProperty(ref _visitLink, value);
        }
    }
}
