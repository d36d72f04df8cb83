/*
 * Data shapes of an estimate as sent to and read from the API, serialized as JSON by
 * ApiClientBase.
 */
using System.Collections.Generic;

namespace JobEstimation.ApiClient
{
    /// <summary>
    /// An estimate with its items, site visits and approvals. A template is an estimate that is
    /// copied to start new ones.
    /// </summary>
    public class Estimate
    {
        public int Id { get; set; }
        public string ProjectName { get; set; }
        public string JobDescription { get; set; }
        public string JobType { get; set; }
        public string SalesPerson { get; set; }
        public string QuoteNumber { get; set; }
        public bool IsTemplate { get; set; }
        public bool Sow { get; set; }
        /// <summary>
        /// Null when no company is chosen; the editor matches it against its company list by Id.
        /// </summary>
        public int? CompanyId { get; set; }
        public Company Company { get; set; }
        /// <summary>
        /// The editor looks up an opportunity only when this is above 0, so null counts as none.
        /// </summary>
        public int? OpportunityId { get; set; }
        /// <summary>
        /// The lists start empty, so a new Estimate() built for a fresh editor has lists to add
        /// items and visits to without null checks.
        /// </summary>
        public List<PreparationItem> PreparationItems { get; set; } = new List<PreparationItem>();
        public List<JobItem> JobItems { get; set; } = new List<JobItem>();
        public List<DocumentationItem> DocumentationItems { get; set; } = new List<DocumentationItem>();
        public List<SiteVisit> SiteVisits { get; set; } = new List<SiteVisit>();
        public List<Approval> Approvals { get; set; } = new List<Approval>();
    }

    public class Company
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
    }

    public class Approval
    {
        public User User { get; set; }
        public string StageName { get; set; }
        public string ApprovalComment { get; set; }
        public bool MadeChanges { get; set; }
        public System.DateTime? ApprovalDateTime { get; set; }
    }
}
