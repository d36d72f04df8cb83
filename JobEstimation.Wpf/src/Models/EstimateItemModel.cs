/*
 * Wraps an EstimateItem for binding, writing Order and HoursRequired straight through to it with
 * change notices. It also caches the visit count, the visit hours and the flags comparing them
 * with HoursRequired. Those cached values change only when UpdateVisitCountAndHours runs, which
 * the constructor does once. Changing HoursRequired here does not recompute them.
 */
using JobEstimation.ApiClient;
using Prism.Mvvm;
using System;
using System.Linq;

namespace JobEstimation.Wpf.Models
{
	public class EstimateItemModel : BindableBase
	{
		public EstimateItemModel(EstimateItem item)
		{
			this.EstimateItem = item;
			UpdateVisitCountAndHours();
		}

		public EstimateItem EstimateItem
		{
			get => _estimateItem;
			set => SetProperty(ref _estimateItem, value);
		}

		public int Order
		{
			get => _estimateItem.Order;
			set
			{
				if (value == _estimateItem.Order)
					return;

				_estimateItem.Order = value;
				RaisePropertyChanged();
				// OrderText is derived from Order, so it needs its own notice.
				RaisePropertyChanged(nameof(OrderText));
			}
		}

		public string OrderText
		{
			get
			{
				// The prefix follows the item's subtype: a JobItem with Order 3 shows "J3", and
				// any other type shows just "3".
				if(EstimateItem is JobItem)
					return $"J{Order}";
				if (EstimateItem is DocumentationItem)
					return $"D{Order}";
				if (EstimateItem is PreparationItem)
					return $"P{Order}";
				return Order.ToString();
			}
		}

		public decimal HoursRequired
		{
			get => EstimateItem.HoursRequired;
			set
			{
				if (value == EstimateItem.HoursRequired)
					return;

				EstimateItem.HoursRequired = value;
				RaisePropertyChanged();
			}
		}

		public int VisitCount
		{
			get => _visitCount;
			set => SetProperty(ref _visitCount, value);
		}

		public bool VisitHoursTooLow
		{
			get => _visitHoursTooLow;
			set => SetProperty(ref _visitHoursTooLow, value);
		}

		public bool VisitHoursTooHigh
		{
			get => _visitHoursTooHigh;
			set => SetProperty(ref _visitHoursTooHigh, value);
		}

		public decimal TotalVisitHours
		{
			get => _totalVisitHours;
			set => SetProperty(ref _totalVisitHours, value);
		}

		public void UpdateVisitCountAndHours()
		{
			// Deleted links count toward neither figure. With links of 2, 3 (deleted) and 1 hours
			// and HoursRequired 4, the total is 3, so TooLow is true. When the total equals
			// HoursRequired, both flags are false.
			VisitCount = EstimateItem.VisitLinks.Count(vl => !vl.IsDeleted);
			TotalVisitHours = EstimateItem.VisitLinks.Where(vl => !vl.IsDeleted).Sum(vl => vl.Hours);
			VisitHoursTooLow = TotalVisitHours < EstimateItem.HoursRequired;
			VisitHoursTooHigh = TotalVisitHours > EstimateItem.HoursRequired;
		}

		private EstimateItem _estimateItem;
		private int _visitCount;
		private bool _visitHoursTooLow;
		private bool _visitHoursTooHigh;
		private decimal _totalVisitHours;
	}
}
