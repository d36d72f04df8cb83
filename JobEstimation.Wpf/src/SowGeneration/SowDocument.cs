/*
 * Turns an estimate into a Word statement-of-work document and returns it as a stream positioned
 * at its start. Generate first works out hour totals from the preparation, job and documentation
 * items and from site-visit travel, and splits task hours into onsite hours, summed from each
 * item's visit links, and offsite hours, the remainder. It then lays out a Letter page with the
 * job title, a details table, a totals table and a Scope of Work paragraph. That paragraph lists
 * the deliverable items by group, with percentages from JobItemPercentageHelper, and the current
 * date goes in the first-page header.
 */
using System;
using JobEstimation.ApiClient;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using System.IO;
using System.Linq;
using JobEstimation.Wpf.Helpers;

namespace JobEstimation.Wpf.SowGeneration
{
    public class SowDocument : ISowDocument
    {
        /// <summary>
        /// The returned MemoryStream is not disposed here; the caller reads from it and is
        /// responsible for disposing it.
        /// </summary>
        public Stream Generate(Estimate estimate)
        {
            MemoryStream stream = new MemoryStream();

            if (estimate == null)
            {
                // A null estimate stops generation before any totals or document content are
                // built.
                throw new FileNotFoundException();
            }

            // Sort and group items by type.
            var preparationItemDeliverables = estimate.PreparationItems
                .Where(d => d.IsDeliverable == true)
                .OrderBy(pi => pi.Order)
                .ToList();

            // Only items flagged as deliverable are listed in the Scope of Work, each group in
            // ascending Order; these lists also feed the percentage calculation further down.
            var jobItemDeliverables = estimate.JobItems
                .Where(d => d.IsDeliverable == true)
                .OrderBy(ji => ji.Order)
                .ToList();

            var documentationItemDeliverables = estimate.DocumentationItems
                .Where(d => d.IsDeliverable == true)
                .OrderBy(di => di.Order)
                .ToList();

            // Calculate totals.
            decimal preparationItemsHours = estimate.PreparationItems.Sum(p => p.HoursRequired);
            // Hour totals use every item, deliverable or not, so the totals table can include
            // hours for items that the Scope of Work does not list.
            decimal jobItemsHours = estimate.JobItems.Sum(j => j.HoursRequired);
            decimal documentationItemsHours = estimate.DocumentationItems.Sum(d => d.HoursRequired);
            // Travel hours come only from site visits and are kept apart from task hours.
            decimal travelHours = estimate.SiteVisits.Sum(s => s.TravelHours);

            // Task hours exclude travel and total hours add it back. For example, prep 4, job 10,
            // doc 1.5 and travel 3 give task 15.5 and total 18.5.
            decimal totalTaskHours = preparationItemsHours + jobItemsHours + documentationItemsHours;
            decimal totalHours = totalTaskHours + travelHours;

            // Rounding goes to two places with midpoints away from zero, so 2.345 becomes 2.35 and
            // not the 2.34 that the default to-even rounding would give.
            decimal totalTravelHours = Math.Round(travelHours, 2, MidpointRounding.AwayFromZero);
            decimal totalTaskHoursRounded = Math.Round(totalTaskHours, 2, MidpointRounding.AwayFromZero);
            decimal totalHoursRounded = Math.Round(totalHours, 2, MidpointRounding.AwayFromZero);

            // Each group's onsite hours are the sum of Hours over every visit link of every item
            // in that group, including items that are not deliverable.
            decimal prepOnsiteHours = 0;
            decimal jobOnsiteHours = 0;
            decimal docOnsiteHours = 0;

            foreach (var item in estimate.PreparationItems)
            {
                foreach (var link in item.VisitLinks)
                {
                    prepOnsiteHours += link.Hours;
                }
            }

            foreach (var item in estimate.JobItems)
            {
                foreach (var link in item.VisitLinks)
                {
                    jobOnsiteHours += link.Hours;
                }
            }

            foreach (var item in estimate.DocumentationItems)
            {
                foreach (var link in item.VisitLinks)
                {
                    docOnsiteHours += link.Hours;
                }
            }

            // Offsite is a group's required hours minus its linked onsite hours. For example, job
            // items needing 10 hours with links of 3 and 2 give 5 onsite and 5 offsite. The result
            // is not clamped, so links totalling more than the required hours give a negative
            // figure.
            decimal offsitePrepItemHours = preparationItemsHours - prepOnsiteHours;
            decimal offsiteJobItemHours = jobItemsHours - jobOnsiteHours;
            decimal offsiteDocItemHours = documentationItemsHours - docOnsiteHours;
            decimal totalOnsiteHours = prepOnsiteHours + jobOnsiteHours + docOnsiteHours;
            decimal totalOffsiteHours = offsitePrepItemHours + offsiteJobItemHours + offsiteDocItemHours;

            // Only the printed onsite and offsite totals are rounded; the subtractions above work
            // on the unrounded sums.
            decimal totalOnsiteHoursRounded = Math.Round(totalOnsiteHours, 2, MidpointRounding.AwayFromZero);
            decimal totalOffsiteRounded = Math.Round(totalOffsiteHours, 2, MidpointRounding.AwayFromZero);

            // Create the overall document.
            WordDocument doc = new WordDocument();
            IWParagraphStyle paragraphStyle = doc.AddParagraphStyle("DefaultStyle");
            paragraphStyle.CharacterFormat.FontName = "Calibri";
            paragraphStyle.CharacterFormat.FontSize = 11f;

            // Add the section to hold the document content.
            IWSection section = doc.AddSection();

            // Margins are in points, so 72 gives one inch on every side of the Letter page.
            section.PageSetup.PageSize = PageSize.Letter;
            section.PageSetup.Margins.All = 72;

            // Add basic project details section.
            var projectNameParagraph = section.AddParagraph();
            // The label and the name share one paragraph at 14 pt, and only the label is bold.
            var projectLabel = projectNameParagraph.AppendText("Job Title: ");
            projectLabel.CharacterFormat.Bold = true;
            projectLabel.CharacterFormat.FontSize = 14;
            var projectName = projectNameParagraph.AppendText(estimate.ProjectName);
            projectName.CharacterFormat.FontSize = 14;

            // An empty paragraph holding a line break adds vertical space before the next block,
            // and the same pattern repeats between sections below.
            section.AddParagraph().AppendBreak(BreakType.LineBreak);

            // Add primary information in table format.
            var detailsTable = section.AddTable();
            // The grid is 2 rows by 5 columns; only the first four columns receive text, and the
            // widths set below are in points.
            detailsTable.ResetCells(2, 5);

            WTableRow tableRow = detailsTable.Rows[0];
            // A header row is repeated at the top of each page by Word if the table breaks across
            // pages.
            tableRow.IsHeader = true;

            tableRow.Cells[0].AddParagraph().AppendText("Customer").CharacterFormat.Bold = true;
            tableRow.Cells[0].Width = 150;
            tableRow.Cells[1].AddParagraph().AppendText("Sales Person").CharacterFormat.Bold = true;
            tableRow.Cells[1].Width = 150;
            tableRow.Cells[2].AddParagraph().AppendText("Job Type").CharacterFormat.Bold = true;
            tableRow.Cells[2].Width = 70;
            tableRow.Cells[3].AddParagraph().AppendText("Quosal Quote #").CharacterFormat.Bold = true;
            tableRow.Cells[3].Width = 100;

            WTableRow tableRow2 = detailsTable.Rows[1];
            // A missing company, sales person, job type or quote number prints as an empty cell
            // instead of passing null to AppendText.
            tableRow2.Cells[0].AddParagraph().AppendText(estimate.Company?.CompanyName ?? string.Empty);
            tableRow2.Cells[0].Width = 150;
            tableRow2.Cells[1].AddParagraph().AppendText(estimate.SalesPerson ?? string.Empty);
            tableRow2.Cells[1].Width = 150;
            tableRow2.Cells[2].AddParagraph().AppendText(estimate.JobType ?? string.Empty);
            tableRow2.Cells[2].Width = 70;
            tableRow2.Cells[3].AddParagraph().AppendText(estimate.QuoteNumber ?? string.Empty);
            tableRow2.Cells[3].Width = 100;

            section.AddParagraph().AppendBreak(BreakType.LineBreak);

            var projectTotalsHeader = section.AddParagraph();
            var projectTotals = projectTotalsHeader.AppendText("Estimate Totals");
            projectTotals.CharacterFormat.Bold = true;
            projectTotals.CharacterFormat.FontSize = 14;

            var projectTotalsTable = section.AddTable();
            // This grid uses all five columns: travel, task, total, onsite and offsite hours.
            projectTotalsTable.ResetCells(2, 5);

            WTableRow tableTotalsRow = projectTotalsTable.Rows[0];
            tableTotalsRow.IsHeader = true;

            tableTotalsRow.Cells[0].AddParagraph().AppendText("Total Travel Hours").CharacterFormat.Bold = true;
            tableTotalsRow.Cells[0].Width = 80;
            tableTotalsRow.Cells[1].AddParagraph().AppendText("Total Task Hours").CharacterFormat.Bold = true;
            tableTotalsRow.Cells[1].Width = 100;
            tableTotalsRow.Cells[2].AddParagraph().AppendText("Total Hours").CharacterFormat.Bold = true;
            tableTotalsRow.Cells[2].Width = 100;
            tableTotalsRow.Cells[3].AddParagraph().AppendText("Onsite Hours").CharacterFormat.Bold = true;
            tableTotalsRow.Cells[3].Width = 95;
            tableTotalsRow.Cells[4].AddParagraph().AppendText("Offsite Hours").CharacterFormat.Bold = true;
            tableTotalsRow.Cells[4].Width = 95;

            WTableRow tableTotalsRow2 = projectTotalsTable.Rows[1];
            // The "N" format adds group separators and uses the current culture's default number
            // of decimals, so in a two-decimal culture 1234.5 shows as 1,234.50.
            tableTotalsRow2.Cells[0].AddParagraph().AppendText(totalTravelHours.ToString("N"));
            tableTotalsRow2.Cells[0].Width = 80;
            tableTotalsRow2.Cells[1].AddParagraph().AppendText(totalTaskHoursRounded.ToString("N"));
            tableTotalsRow2.Cells[1].Width = 100;
            tableTotalsRow2.Cells[2].AddParagraph().AppendText(totalHoursRounded.ToString("N"));
            tableTotalsRow2.Cells[2].Width = 100;
            tableTotalsRow2.Cells[3].AddParagraph().AppendText(totalOnsiteHoursRounded.ToString("N"));
            tableTotalsRow2.Cells[3].Width = 95;
            tableTotalsRow2.Cells[4].AddParagraph().AppendText(totalOffsiteRounded.ToString("N"));
            tableTotalsRow2.Cells[4].Width = 95;

            section.AddParagraph().AppendBreak(BreakType.LineBreak);

            // Add Scope of Work section.
            var scopeOfWorkParagraph = section.AddParagraph();
            // The whole scope of work, including its header, the job description, the group
            // headers and the item lines, goes into this one paragraph, with line breaks between
            // parts instead of new paragraphs.
            scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            var scopeOfWorkHeader = scopeOfWorkParagraph.AppendText("Scope of Work");
            scopeOfWorkHeader.CharacterFormat.Bold = true;
            scopeOfWorkHeader.CharacterFormat.FontSize = 14;

            scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);

            // Add job description.
            scopeOfWorkParagraph.AppendText(estimate.JobDescription);

            scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);

            // Item totals by percentage.
            var estimateItems = new System.Collections.Generic.List<EstimateItem>();
            // Deliverables are combined in preparation, job, documentation order, so the
            // percentages are computed over listed items only.
            estimateItems.AddRange(preparationItemDeliverables);
            estimateItems.AddRange(jobItemDeliverables);
            estimateItems.AddRange(documentationItemDeliverables);

            // The result is looked up by item object, so the lookups below work because they use
            // the same instances added to estimateItems.
            var itemPercentageTotals =
                JobItemPercentageHelper.CalculateItemPercentages(estimateItems);

            // Preparation items.
            if (preparationItemDeliverables.Any())
            {
                // Group headers are 12 pt bold, one step below the 14 pt section headers.
                var prepItemHeader = scopeOfWorkParagraph.AppendText("Preparation");
                prepItemHeader.CharacterFormat.Bold = true;
                prepItemHeader.CharacterFormat.FontSize = 12;

                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            }

            // This loop sits outside the Any check, but with no preparation deliverables it runs
            // zero times.
            for (int i = 0; i < preparationItemDeliverables.Count; i++)
            {
                var prepItem = preparationItemDeliverables[i];

                string percentText = string.Empty;
                // A percentage is appended only when the helper returned an entry for the item and
                // its hours are above zero. An item named "Site survey" with an entry of 25 prints
                // as "Site survey (25%)", while a zero-hour item prints its description alone.
                if (itemPercentageTotals.ContainsKey(prepItem) && prepItem.HoursRequired > 0M)
                {
                    percentText = $" ({itemPercentageTotals[prepItem]}%)";
                }

                scopeOfWorkParagraph.AppendText(prepItem.Description + percentText);
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            }

            if (preparationItemDeliverables.Any())
            {
                //add an extra break if there are prep items
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            }

            // Job items.
            if (jobItemDeliverables.Any())
            {
                var jobItemHeader = scopeOfWorkParagraph.AppendText("Job Tasks");
                jobItemHeader.CharacterFormat.Bold = true;
                jobItemHeader.CharacterFormat.FontSize = 12;

                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                
                for (int i = 0; i < jobItemDeliverables.Count; i++)
                {
                    var jobItem = jobItemDeliverables[i];
                    
                    string percentText = string.Empty;
                    // Same percentage rule as for the preparation items.
                    if (itemPercentageTotals.ContainsKey(jobItem) && jobItem.HoursRequired > 0M)
                    {
                        percentText = $" ({itemPercentageTotals[jobItem]}%)";
                    }
                    
                    scopeOfWorkParagraph.AppendText(jobItem.Description + percentText);
                    scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                }

                //add an extra break if there are job items
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
            }

            // Documentation items.
            if (documentationItemDeliverables.Any())
            {
                // Unlike the other groups, no trailing blank line follows this list, because it
                // ends the scope of work.
                var docItemHeader = scopeOfWorkParagraph.AppendText("Documentation and Administration");
                docItemHeader.CharacterFormat.Bold = true;
                docItemHeader.CharacterFormat.FontSize = 12;

                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                
                for (int i = 0; i < documentationItemDeliverables.Count; i++)
                {
                    var docItem = documentationItemDeliverables[i];

                    string percentText = string.Empty;
                    // Same percentage rule as for the preparation items.
                    if (itemPercentageTotals.ContainsKey(docItem) && docItem.HoursRequired > 0M)
                    {
                        percentText = $" ({itemPercentageTotals[docItem]}%)";
                    }

                    scopeOfWorkParagraph.AppendText(docItem.Description + percentText);
                    scopeOfWorkParagraph.AppendBreak(BreakType.LineBreak);
                }
            }

            // Use a separate header for the first page.
            section.PageSetup.HeaderDistance = 15;
            // With DifferentFirstPage set, the first page uses FirstPageHeader, so the date
            // appears only on page one; later pages use the normal header, which gets no content
            // here.
            section.PageSetup.DifferentFirstPage = true;

            // Add date to the header for the first page only.
            IWParagraph headerParagraph = section.HeadersFooters.FirstPageHeader.AddParagraph();
            // The date is the machine's current date at generation time, in the current culture's
            // short date format.
            headerParagraph.AppendText(DateTime.Now.ToShortDateString());
            headerParagraph.ParagraphFormat.HorizontalAlignment = Syncfusion.DocIO.DLS.HorizontalAlignment.Right;

            // The document is saved before Close, because Close releases the document's contents.
            doc.Save(stream, FormatType.Docx);
            doc.Close();

            // Save leaves the position at the end, so rewinding lets the caller read the document
            // from its first byte.
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }
    }
}
