/*
 * A plain data record for one report approval entry: user, optional date, changed flag, comment
 * and stage.
 */
using System;

namespace JobEstimation.Wpf.Reports
{
    public class ReportApprovalItem
    {
        public string User { get; set; }
        public DateTime? Date { get; set; }
        public bool Changed { get; set; }
        public string Comment { get; set; }
        public string Stage { get; set; }
    }
}
