/*
 * Turns an ApiClient Estimate into flat rows for a printable report: preparation, job and
 * documentation items keyed by a letter plus their Order, site visits numbered from 1, approvals,
 * and hour totals. FromEstimate builds the item and visit lists first, then blocks while the
 * opportunity name is fetched. It then walks each visit to collect the items linked to it and sum
 * those links' hours, and computes totals last, because OnSiteHours needs the per-visit sums. Any
 * failure is logged and rethrown, except a failed opportunity lookup, which is only logged and
 * leaves OpportunityName null.
 */
using JobEstimation.ApiClient;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace JobEstimation.Wpf.Reports
{
    public class ReportEstimate
    {
        /// <summary>
        /// Static logger shared by FromEstimate and PopulateOpportunity.
        /// </summary>
        static ILog Log = LogManager.GetLogger(typeof(ReportEstimate));
        public string Company { get; set; }
        public string SalesPerson { get; set; }
        public string JobType { get; set; }
        public string QuoteNumber { get; set; }
        public string JobTitle { get; set; }
        public string JobDescription { get; set; }
        public List<ReportEstimateItem> PrepItems { get; set; }
        public List<ReportEstimateItem> JobItems { get; set; }
        public List<ReportEstimateItem> DocItems { get; set; }
        public List<ReportSiteVisit> SiteVisits { get; set; }
        public List<ReportApprovalItem> Approvals { get; set; }
        public decimal TotalTravelHours { get; set; }
        public decimal TotalTaskHours { get; set; }
        public decimal TotalHours { get; set; }
        public decimal OnSiteHours { get; set; }
        public decimal OffSiteHours { get; set; }

        public int OpportunityNumber { get; set; }
        public string OpportunityName { get; set; }

        public ReportEstimate() { }

        /// <summary>
        /// Expects est and its Company, item lists, SiteVisits, Approvals and each approval's User
        /// to be non-null; any NullReferenceException is logged and rethrown to the caller.
        /// </summary>
        public static ReportEstimate FromEstimate(Estimate est)
        {
            try
            {
                var rpt = new ReportEstimate()
                {
                    Company = est.Company.CompanyName,
                    SalesPerson = est.SalesPerson,
                    JobType = est.JobType,
                    QuoteNumber = est.QuoteNumber,
                    JobTitle = est.ProjectName,
                    JobDescription = est.JobDescription,
                    PrepItems = est.PreparationItems.OrderBy(it => it.Order).Select(pi => new ReportEstimateItem()
                    {
                        Id = $"P{pi.Order}",
                        Description = pi.Description,
                        D = pi.IsDeliverable,
                        Hours = pi.HoursRequired,
                        O = pi.RequiresOutage,
                        V = pi.VisitLinks.Count.ToString()
                    }).ToList(),
                    JobItems = est.JobItems.OrderBy(it => it.Order).Select(pi => new ReportEstimateItem()
                    {
                        Id = $"J{pi.Order}",
                        Description = pi.Description,
                        D = pi.IsDeliverable,
                        Hours = pi.HoursRequired,
                        O = pi.RequiresOutage,
                        V = pi.VisitLinks.Count.ToString()
                    }).ToList(),
                    DocItems = est.DocumentationItems.OrderBy(it => it.Order).Select(pi => new ReportEstimateItem()
                    {
                        Id = $"D{pi.Order}",
                        Description = pi.Description,
                        D = pi.IsDeliverable,
                        Hours = pi.HoursRequired,
                        O = pi.RequiresOutage,
                        V = pi.VisitLinks.Count.ToString()
                    }).ToList(),
                    SiteVisits = est.SiteVisits.Select(sv => new ReportSiteVisit()
                    {
                        Index = est.SiteVisits.IndexOf(sv),
                        Id = $"{est.SiteVisits.IndexOf(sv) + 1}",
                        Reason = sv.Reason,
                        Milage = sv.EstimatedMilage,
                        Travel = sv.TravelHours
                    }).ToList()
                };

                // Runs the async lookup on a thread-pool thread and blocks until it ends, so its
                // awaits do not resume on the caller's context; PopulateOpportunity catches its
                // own errors, so Wait does not throw for a failed lookup.
                Task.Run(() => PopulateOpportunity(est, rpt)).Wait();

                // for each site visit, find all related items
                foreach (var vis in rpt.SiteVisits)
                {
                    // rpt.SiteVisits was built in the same order as est.SiteVisits, so Index leads
                    // back to the source visit and its VisitId.
                    var site = est.SiteVisits[vis.Index];
                    // An item is related when any of its visit links has a NewVisitId equal to
                    // this visit's VisitId; these lists keep source order, not Order.
                    var preps = est.PreparationItems.Where(pi => pi.VisitLinks.Any(vl => vl.NewVisitId == site.VisitId)).ToList();
                    var jobs = est.JobItems.Where(pi => pi.VisitLinks.Any(vl => vl.NewVisitId == site.VisitId)).ToList();
                    var docs = est.DocumentationItems.Where(pi => pi.VisitLinks.Any(vl => vl.NewVisitId == site.VisitId)).ToList();

                    var related = new List<string>();
                    related.AddRange(preps.Select(itm => $"P{itm.Order}"));
                    related.AddRange(jobs.Select(itm => $"J{itm.Order}"));
                    related.AddRange(docs.Select(itm => $"D{itm.Order}"));
                    // Ids appear as preparation, then job, then documentation items; for example,
                    // prep Order 2 and doc Order 1 give "P2,D1", and a visit with no links gets an
                    // empty string.
                    vis.Related = string.Join(",", related.ToArray());
                    // Sums the hours on the matching links, not the items' HoursRequired; a prep
                    // link of 2 and a job link of 3.5 give Visit 5.5, and an item with two links
                    // to this visit adds both.
                    vis.Visit = preps.SelectMany(p => p.VisitLinks.Where(vl => vl.NewVisitId == site.VisitId)).Sum(v => v.Hours);
                    vis.Visit += jobs.SelectMany(j => j.VisitLinks.Where(vl => vl.NewVisitId == site.VisitId)).Sum(v => v.Hours);
                    vis.Visit += docs.SelectMany(d => d.VisitLinks.Where(vl => vl.NewVisitId == site.VisitId)).Sum(v => v.Hours);
                }

                // Populate totals
                rpt.TotalTaskHours = (from ji in rpt.JobItems select ji.Hours).Sum() +
                                 (from di in rpt.DocItems select di.Hours).Sum() +
                                 (from pi in rpt.PrepItems select pi.Hours).Sum();
                // Only travel hours are totalled; mileage stays per visit.
                rpt.TotalTravelHours = (from sv in rpt.SiteVisits select sv.Travel).Sum();
                rpt.TotalHours = rpt.TotalTaskHours + rpt.TotalTravelHours;
                rpt.OnSiteHours = (from sv in rpt.SiteVisits select sv.Visit).Sum();
                // Off-site hours are whatever task hours remain after on-site link hours: 40 task
                // hours with 12 on-site give 28. The result goes negative when link hours exceed
                // item hours.
                rpt.OffSiteHours = rpt.TotalTaskHours - rpt.OnSiteHours;

                rpt.Approvals = est.Approvals.Select(app => new ReportApprovalItem()
                {
                    User = app.User.DisplayName,
                    Stage = app.StageName,
                    Comment = app.ApprovalComment,
                    Changed = app.MadeChanges,
                    Date = app.ApprovalDateTime
                }).ToList();

                return rpt;
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace after logging.
                Log.Error("Error initializing report data", ex);
                throw;
            }
        }

        /// <summary>
        /// Sets OpportunityNumber only for a positive id, before the API call, so a failed lookup
        /// still leaves the number on the report. The endpoint comes from the "ApiEndpoint" app
        /// setting, and any error, including a null result, is logged and swallowed.
        /// </summary>
        private static async Task PopulateOpportunity(Estimate est, ReportEstimate rpt)
        {
            try
            {
                if (est.OpportunityId != null && est.OpportunityId > 0)
                {
                    rpt.OpportunityNumber = est.OpportunityId.Value;
                    EstimateClient ec = new EstimateClient(ConfigurationManager.AppSettings["ApiEndpoint"]);
                    var oppty = await ec.GetOpportunityAsync(est.OpportunityId.Value);
                    rpt.OpportunityName = oppty.Name;
                }
            }
            catch(Exception ex)
            {
                Log.Error("Error populating opportunity", ex);
            }
        }
    }
    /// <summary>
    /// One report row per estimate item: V is the visit link count as text, O the outage flag, D
    /// the deliverable flag.
    /// </summary>
    public class ReportEstimateItem
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string V { get; set; }
        public bool O { get; set; }
        public bool D { get; set; }
        public decimal Hours { get; set; }
    }
    /// <summary>
    /// One report row per site visit: Related lists linked item ids, Visit sums the link hours, and
    /// Index points back into the source visit list.
    /// </summary>
    public class ReportSiteVisit
    {
        public string Id { get; set; }
        public string Related { get; set; }
        public string Reason { get; set; }
        public decimal Milage { get; set; }
        public decimal Travel { get; set; }
        public decimal Visit { get; set; }
        public int Index { get; set; }
    }
}
