/*
 * Wraps an Estimate for WPF binding. Its documentation, job and preparation items and its site
 * visits are mirrored as observable collections of wrapper models, and additions or removals in
 * those collections are written back to the Estimate's own lists. Collection changes and changes
 * to item or visit properties trigger a recalculation of the hour totals, which are held as
 * bindable fields. Each item collection gets a default view sorted by Order. The drag-and-drop
 * handlers reorder items only within one item kind, by renumbering Order and refreshing that
 * kind's view.
 */
using GongSolutions.Wpf.DragDrop;
using JobEstimation.ApiClient;
using JobEstimation.Common.Models;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace JobEstimation.Wpf.Models
{
    /// <summary>
    /// Provides a wrapper for the Estimate.cs class and its subordinate classes.
    /// </summary>
    public class EstimateModel : BindableBase, IDropTarget
    {
        private Estimate _estimate;
        private OpportunityModel _opportunity;    

        // calculated
        private decimal _totalTravelHours;
        private decimal _totalTaskHours;
        private decimal _totalHours;
        private decimal _onsiteHours;
        private decimal _offsiteHours;

        // job items
        private ObservableCollection<EstimateItemModel> _jobItems;
        private ICollectionView _jobItemsView;
        private EstimateItemModel _currentJobItem;

        // prep items
        private ObservableCollection<EstimateItemModel> _prepItems;
        private ICollectionView _prepItemsView;
        private EstimateItemModel _currentPrepItem;

        // doc items
        private ObservableCollection<EstimateItemModel> _docItems;
        private ICollectionView _docItemsView;
        private EstimateItemModel _currentDocItem;

        // site visits
        private ObservableCollection<SiteVisitModel> _siteVisits;
        private SiteVisitModel _currentSiteVisit;

        private string _opportunityName = "";

        /// <summary>
        /// Expects est and its four item lists to be non-null, since each is enumerated here.
        /// </summary>
        public EstimateModel(Estimate est)
        {
            Estimate = est;
            // Building an ObservableCollection from a sequence raises no Add events, and the
            // collection handlers are attached only afterwards, so the existing items are not
            // added to the Estimate's lists a second time.
            DocItems = new ObservableCollection<EstimateItemModel>(est.DocumentationItems.Select(di => new EstimateItemModel(di)));
            JobItems = new ObservableCollection<EstimateItemModel>(est.JobItems.Select(ji => new EstimateItemModel(ji)));
            PrepItems = new ObservableCollection<EstimateItemModel>(est.PreparationItems.Select(pi => new EstimateItemModel(pi)));
            SiteVisits = new ObservableCollection<SiteVisitModel>(est.SiteVisits.Select(sv => new SiteVisitModel(sv)));

            foreach (var doc in DocItems)
            {
                // An empty property name subscribes to every property change. The weak event
                // manager holds this listener weakly, so an item does not keep this model alive.
                PropertyChangedEventManager.AddHandler(doc, OnEstimateItemPropertyChanged, "");
            }

            foreach (var job in JobItems)
            {
                PropertyChangedEventManager.AddHandler(job, OnEstimateItemPropertyChanged, "");
            }

            foreach (var prep in PrepItems)
            {
                PropertyChangedEventManager.AddHandler(prep, OnEstimateItemPropertyChanged, "");
            }

            foreach (var visit in SiteVisits)
            {
                PropertyChangedEventManager.AddHandler(visit, OnSiteVisitPropertyChanged, "");
            }

            // Attached after the initial fill, so only later edits are mirrored into the Estimate.
            CollectionChangedEventManager.AddHandler(DocItems, OnDocCollectionChange);
            CollectionChangedEventManager.AddHandler(JobItems, OnJobCollectionChange);
            CollectionChangedEventManager.AddHandler(PrepItems, OnPrepCollectionChange);
            CollectionChangedEventManager.AddHandler(SiteVisits, OnVisitsCollectionChange);

            // Task hours come first and travel hours second. Each call ends by recomputing
            // TotalHours, so TotalHours is complete only after the second call.
            RecalculateTotalTaskHours();
            RecalculateTotalTravelHours();
        }

        #region Estimate

        public Estimate Estimate
        {
            get => _estimate;
            set => SetProperty(ref _estimate, value);
        }

        public Company Company
        {
            get => Estimate.Company;
            // Keeps the navigation object and the foreign key in step. A null company clears
            // CompanyId through the null-conditional. Setting the same object again raises no
            // notification.
            set
            {
                if (Estimate.Company == value) return;
                Estimate.Company = value;
                Estimate.CompanyId = value?.Id;
                RaisePropertyChanged();
            }
        }

        public OpportunityModel Opportunity
        {
            get => _opportunity;
            set
            {
                // SetProperty returns false when the value is unchanged, so the Estimate's
                // OpportunityId and OpportunityName change only on a real change. Clearing the
                // opportunity resets them to null and an empty name.
                if (!SetProperty(ref _opportunity, value)) return;

                if (_opportunity == null)
                {
                    Estimate.OpportunityId = null;
                    OpportunityName = "";
                }
                else
                {
                    Estimate.OpportunityId = _opportunity.Id;
                    OpportunityName = _opportunity.Name;
                }
            }
        }

        public string OpportunityName
        {
            get => _opportunityName;
            set => SetProperty(ref _opportunityName, value);
        }

        #endregion

        #region Totals

        public decimal TotalTravelHours
        {
            get => _totalTravelHours;
            set => SetProperty(ref _totalTravelHours, value);
        }

        public decimal TotalTaskHours
        {
            get => _totalTaskHours;
            set => SetProperty(ref _totalTaskHours, value);
        }

        public decimal TotalHours
        {
            get => _totalHours;
            set => SetProperty(ref _totalHours, value);

        }

        public decimal OnsiteHours
        {
            get => _onsiteHours;
            set => SetProperty(ref _onsiteHours, value);

        }

        public decimal OffsiteHours
        {
            get => _offsiteHours;
            set => SetProperty(ref _offsiteHours, value);
        }


        #endregion

        #region Job Items

        public ObservableCollection<EstimateItemModel> JobItems
        {
            get => _jobItems;
            set
            {
                if (SetProperty(ref _jobItems, value))
                {
                    // Each new collection gets its default view with an ascending Order sort.
                    // SetProperty rejects the same reference, so the sort description is never
                    // added twice to one view.
                    JobItemsView = CollectionViewSource.GetDefaultView(JobItems);
                    JobItemsView.SortDescriptions.Add(new SortDescription { PropertyName = "Order", Direction = ListSortDirection.Ascending });
                }
            }
        }

        public ICollectionView JobItemsView
        {
            get => _jobItemsView;
            set => SetProperty(ref _jobItemsView, value);
        }

        public EstimateItemModel CurrentJobItem
        {
            get => _currentJobItem;
            set => SetProperty(ref _currentJobItem, value);

        }

        #endregion

        #region Prep Items

        public ObservableCollection<EstimateItemModel> PrepItems
        {
            get => _prepItems;
            set
            {
                if (SetProperty(ref _prepItems, value))
                {
                    // Same view setup as JobItems, for the preparation items.
                    PrepItemsView = CollectionViewSource.GetDefaultView(PrepItems);
                    PrepItemsView.SortDescriptions.Add(new SortDescription { PropertyName = "Order", Direction = ListSortDirection.Ascending });
                }
            }
        }

        public ICollectionView PrepItemsView
        {
            get => _prepItemsView;
            set => SetProperty(ref _prepItemsView, value);
        }

        public EstimateItemModel CurrentPrepItem
        {
            get => _currentPrepItem;
            set => SetProperty(ref _currentPrepItem, value);
        }

        #endregion

        #region Document Items

        public ObservableCollection<EstimateItemModel> DocItems
        {
            get => _docItems;
            set
            {
                if (SetProperty(ref _docItems, value))
                {
                    // Same view setup as JobItems, for the documentation items.
                    DocItemsView = CollectionViewSource.GetDefaultView(DocItems);
                    DocItemsView.SortDescriptions.Add(new SortDescription { PropertyName = "Order", Direction = ListSortDirection.Ascending });
                }
            }
        }

        public ICollectionView DocItemsView
        {
            get => _docItemsView;
            set => SetProperty(ref _docItemsView, value);
        }

        public EstimateItemModel CurrentDocItem
        {
            get => _currentDocItem;
            set => SetProperty(ref _currentDocItem, value);
        }

        #endregion

        #region Site Visits

        public ObservableCollection<SiteVisitModel> SiteVisits
        {
            get => _siteVisits;
            // Unlike the item collections, site visits get no sorted view.
            set => SetProperty(ref _siteVisits, value);
        }

        public SiteVisitModel CurrentSiteVisit
        {
            get => _currentSiteVisit;
            set => SetProperty(ref _currentSiteVisit, value);
        }


        #endregion

        /// <summary>
        /// Example: a job item with 4 hours, 3 of them visit hours, plus a doc item with 1 hour and
        /// no prep items gives TotalTaskHours 5, OnsiteHours 3 and OffsiteHours 2. Empty
        /// collections sum to 0.
        /// </summary>
        private void RecalculateTotalTaskHours()
        {
            TotalTaskHours = TotalEstimateItems(JobItems) + TotalEstimateItems(DocItems) + TotalEstimateItems(PrepItems);
            OnsiteHours = TotalOnsiteHours(JobItems) + TotalOnsiteHours(DocItems) + TotalOnsiteHours(PrepItems);
            // Offsite hours are derived rather than summed, so they stay non-negative only while
            // the total visit hours do not exceed the hours required.
            OffsiteHours = TotalTaskHours - OnsiteHours;

            RecalculateTotalHours();
        }

        private decimal TotalEstimateItems(ObservableCollection<EstimateItemModel> items)
        {
            return items.Sum(e => e.HoursRequired);
        }

        private decimal TotalOnsiteHours(ObservableCollection<EstimateItemModel> items)
        {
            return items.Sum(e => e.TotalVisitHours);
        }

        private void RecalculateTotalTravelHours()
        {

            // Only visits still in SiteVisits are counted. A removed visit stays in the Estimate's
            // list flagged as deleted, but it stops adding travel time.
            TotalTravelHours = SiteVisits.Sum(sv => sv.TravelHours);
            RecalculateTotalHours();
        }

        private void RecalculateTotalHours()
        {
            TotalHours = TotalTravelHours + TotalTaskHours;
        }

        private void OnSiteVisitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            // A mileage change is matched but does nothing; only TravelHours affects the totals.
            switch(e.PropertyName)
            {
                case nameof(SiteVisitModel.EstimatedMileage):
                    break;
                case nameof(SiteVisitModel.TravelHours):
                    RecalculateTotalTravelHours();
                    break;
            }

        }

        private void OnVisitsCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are mirrored. Replace, Move and Reset fall through and change
            // nothing in the Estimate.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is SiteVisitModel svm)
                        {
                            Estimate.SiteVisits.Add(svm.SiteVisit);
                            PropertyChangedEventManager.AddHandler(svm, OnSiteVisitPropertyChanged, "");
                            RecalculateTotalTravelHours();
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        if (oldItem is SiteVisitModel svm)
                        {
                            // Removed visits are flagged IsDeleted rather than taken out of
                            // Estimate.SiteVisits.
                            svm.SiteVisit.IsDeleted = true;
                            PropertyChangedEventManager.RemoveHandler(svm, OnSiteVisitPropertyChanged, "");
                            RecalculateTotalTravelHours();
                        }
                    }
                    break;
            }
        }

        private void OnPrepCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Mirrors PrepItems into Estimate.PreparationItems. The casts require each wrapped
            // item to be a PreparationItem and throw otherwise. Totals are recalculated once per
            // added or removed item.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is EstimateItemModel eim)
                        {
                            Estimate.PreparationItems.Add((PreparationItem)eim.EstimateItem);
                            PropertyChangedEventManager.AddHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        if (oldItem is EstimateItemModel eim)
                        {
                            if (eim.EstimateItem.Id == 0)
                            {
                                // remove if it was a new item that is not on the server.
                                Estimate.PreparationItems.Remove((PreparationItem)eim.EstimateItem);
                            }
                            else
                            {
                                // mark as deleted if it's already on the server
                                eim.EstimateItem.IsDeleted = true;
                            }

                            // Runs after the item has left PrepItems, so the remaining items are
                            // renumbered from 1 with no gap. For example, orders 1, 2, 4 become 1,
                            // 2, 3.
                            ReOrderEstimateItems(PrepItems);
                            PropertyChangedEventManager.RemoveHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
            }
        }

        private void OnJobCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Same steps as the prep handler, applied to JobItems and Estimate.JobItems with
            // JobItem casts.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is EstimateItemModel eim)
                        {
                            Estimate.JobItems.Add((JobItem)eim.EstimateItem);
                            PropertyChangedEventManager.AddHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        if (oldItem is EstimateItemModel eim)
                        {
                            if (eim.EstimateItem.Id == 0)
                            {
                                // remove if it was a new item that is not on the server.
                                Estimate.JobItems.Remove((JobItem)eim.EstimateItem);
                            }
                            else
                            {
                                // mark as deleted if it's already on the server
                                eim.EstimateItem.IsDeleted = true;
                            }

                            // Closes the gap left in the job item order by the removed item.
                            ReOrderEstimateItems(JobItems);
                            PropertyChangedEventManager.RemoveHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
            }
        }

        private void OnDocCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Same steps as the prep handler, applied to DocItems and Estimate.DocumentationItems
            // with DocumentationItem casts.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is EstimateItemModel eim)
                        {
                            Estimate.DocumentationItems.Add((DocumentationItem)eim.EstimateItem);
                            PropertyChangedEventManager.AddHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        if (oldItem is EstimateItemModel eim)
                        {
                            if (eim.EstimateItem.Id == 0)
                            {
                                // remove if it was a new item that is not on the server.
                                Estimate.DocumentationItems.Remove((DocumentationItem)eim.EstimateItem);
                            }
                            else
                            {
                                // mark as deleted if it's already on the server
                                eim.EstimateItem.IsDeleted = true;
                            }

                            // Closes the gap left in the documentation item order by the removed
                            // item.
                            ReOrderEstimateItems(DocItems);
                            PropertyChangedEventManager.RemoveHandler(eim, OnEstimateItemPropertyChanged, "");
                            RecalculateTotalTaskHours();
                        }
                    }
                    break;
            }
        }

        private void OnEstimateItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names, including Order, are ignored, so renumbering during a reorder
            // does not trigger a recalculation.
            switch (e.PropertyName)
            {
                case nameof(EstimateItemModel.HoursRequired):
                case nameof(EstimateItemModel.TotalVisitHours):
                    RecalculateTotalTaskHours();
                    break;
            }
        }

        private void ReOrderEstimateItems(IEnumerable<EstimateItemModel> items)
        {
            // OrderBy is stable, so items with equal Order keep their collection order before they
            // are numbered from 1.
            var list = items.OrderBy(e => e.Order).ToList();
            for (var i = 0; i < list.Count; i++)
            {
                list[i].Order = (i + 1);
            }
        }

        #region IDropTarget

        public void DragOver(IDropInfo dropInfo)
        {
            var sourceItem = dropInfo.Data as EstimateItemModel;
            var targetItem = dropInfo.TargetItem as EstimateItemModel;

            // With no item under the pointer, the target type is null and never equals a dragged
            // item's type.
            var sourceItemType = sourceItem?.EstimateItem.GetType();
            var targetItemType = targetItem?.EstimateItem.GetType();

            // only order if they are the same type
            if (sourceItem != null && sourceItemType == targetItemType)
            {
                // Insert marker and Move effect are set only for a same-kind drop. Otherwise the
                // drop info is left untouched, which is how a drop across item kinds is refused.
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                dropInfo.Effects = System.Windows.DragDropEffects.Move;
            }

        }

        public void Drop(IDropInfo dropInfo)
        {
            var sourceItem = dropInfo.Data as EstimateItemModel;
            var targetItem = dropInfo.TargetItem as EstimateItemModel;

            // prevent unexpected null values
            if (sourceItem == null || targetItem == null)
                return;

            // check if we are sorting job items
            if(sourceItem.EstimateItem is JobItem && targetItem.EstimateItem is JobItem)
            {
                // The copy is only a working list, and moving within it does not reorder JobItems.
                // Its elements are the same item objects, though, so the Order values written
                // below change the real items, and the view then re-sorts by them.
                var list = new ObservableCollection<EstimateItemModel>(JobItems.OrderBy(ji => ji.Order).ToList());

                // Example: with four items, dragging the first (from 0) to InsertIndex 3 gives to
                // 2. The item ends third, and all four are renumbered 1 to 4.
                var from = list.IndexOf(sourceItem);
                var to = dropInfo.InsertIndex;

                // InsertIndex counts the dragged item still in place, Move counts it taken out, so a
                // move down lands one place higher.
                if (from < to)
                    to--;

                // Keeps the target within the last index of the list.
                if (to >= list.Count)
                    to = list.Count - 1;

                list.Move(from, to);

                for (var i = 0; i < list.Count; i++)
                {
                    list[i].Order = (i + 1);
                }

                // A sorted view does not re-sort on its own when an item's Order changes, so
                // without Refresh the list would keep its old order.
                JobItemsView.Refresh();
            }

            // check if we are sorting prep items
            if (sourceItem.EstimateItem is PreparationItem && targetItem.EstimateItem is PreparationItem)
            {
                // Same steps as the job block, on PrepItems.
                var list = new ObservableCollection<EstimateItemModel>(PrepItems.OrderBy(ji => ji.Order).ToList());

                var from = list.IndexOf(sourceItem);
                var to = dropInfo.InsertIndex;

                if (from < to)
                    to--;
                if (to >= list.Count)
                    to = list.Count - 1;

                list.Move(from, to);

                for (var i = 0; i < list.Count; i++)
                {
                    list[i].Order = (i + 1);
                }

                // Re-sorts the preparation view by the new Order values.
                PrepItemsView.Refresh();
            }

            // check if we are sorting doc items
            if (sourceItem.EstimateItem is DocumentationItem && targetItem.EstimateItem is DocumentationItem)
            {
                // Same steps as the job block, on DocItems.
                var list = new ObservableCollection<EstimateItemModel>(DocItems.OrderBy(ji => ji.Order).ToList());

                var from = list.IndexOf(sourceItem);
                var to = dropInfo.InsertIndex;

                if (from < to)
                    to--;
                if (to >= list.Count)
                    to = list.Count - 1;

                list.Move(from, to);

                for (var i = 0; i < list.Count; i++)
                {
                    list[i].Order = (i + 1);
                }

                // Re-sorts the documentation view by the new Order values.
                DocItemsView.Refresh();
            }
        }

        #endregion
    }


}
