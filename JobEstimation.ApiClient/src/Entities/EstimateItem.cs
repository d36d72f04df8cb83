using System;
using System.Collections.Generic;
using JobEstimation.Common;

namespace JobEstimation.ApiClient
{
    /// <summary>
    /// One task of an estimate. An Id of 0 marks an item that is not saved yet.
    /// </summary>
    public abstract class EstimateItem : IDeletableEntity
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public string Description { get; set; }
        public decimal HoursRequired { get; set; }
        public bool IsDeliverable { get; set; }
        public bool RequiresOutage { get; set; }
        public bool IsDeleted { get; set; }
        public List<VisitLink> VisitLinks { get; set; } = new List<VisitLink>();
    }

    public class JobItem : EstimateItem { }

    public class PreparationItem : EstimateItem { }

    public class DocumentationItem : EstimateItem { }

    /// <summary>
    /// A site visit; the client makes its VisitId, so links can point at a visit before it is saved.
    /// </summary>
    public class SiteVisit : IDeletableEntity
    {
        public Guid VisitId { get; set; }
        public string Reason { get; set; }
        public decimal TravelHours { get; set; }
        public decimal EstimatedMilage { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Hours of one item spent on one visit. Only the id of the item's own kind is set.
    /// </summary>
    public class VisitLink : IDeletableEntity
    {
        public int Id { get; set; }
        public Guid NewVisitId { get; set; }
        public decimal Hours { get; set; }
        public int? JobItemId { get; set; }
        public int? PrepItemId { get; set; }
        public int? DocItemId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
