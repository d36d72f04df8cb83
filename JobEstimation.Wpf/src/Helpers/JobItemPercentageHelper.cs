using System;
using System.Collections.Generic;
using System.Linq;
using JobEstimation.ApiClient;

namespace JobEstimation.Wpf.Helpers
{
    public static class JobItemPercentageHelper
    {
        /// <summary>
        /// Each item's share of the given items' hours as a whole-number percentage, rounded away
        /// from zero. When the items total 0 hours there are no percentages.
        /// </summary>
        public static Dictionary<EstimateItem, int> CalculateItemPercentages(IEnumerable<EstimateItem> items)
        {
            var result = new Dictionary<EstimateItem, int>();
            var total = items.Sum(i => i.HoursRequired);
            if (total == 0m)
                return result;

            foreach (var item in items)
            {
                result[item] = (int)Math.Round(item.HoursRequired * 100m / total, MidpointRounding.AwayFromZero);
            }
            return result;
        }
    }
}
