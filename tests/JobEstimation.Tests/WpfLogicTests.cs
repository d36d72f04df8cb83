/*
 * Tests logic of the WPF assembly that needs no window: the flattened report, the SOW Word
 * document, the embedded report viewer, visit-link editing, token revocation, the closing dialog
 * and the start menu shortcut. SampleEstimate builds one estimate whose hours the report and SOW
 * tests check by hand. The class joins the "api" collection so that the server is running, and its
 * constructor sets the shared AuthConfig token to the admin email before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Events;
using JobEstimation.Wpf.Framework;
using JobEstimation.Wpf.Models;
using JobEstimation.Wpf.Reports;
using JobEstimation.Wpf.Services;
using JobEstimation.Wpf.Setup;
using JobEstimation.Wpf.SowGeneration;
using JobEstimation.Wpf.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using Xunit;

namespace JobEstimation.Tests
{
    /// <summary>
    /// The program's logic that needs no window, run through its own assembly.
    /// </summary>
    [Collection("api")]
    public class WpfLogicTests
    {
        /// <summary>
        /// Static so every SampleEstimate links its items to the same two visits.
        /// </summary>
        static readonly Guid Visit1 = Guid.NewGuid(), Visit2 = Guid.NewGuid();

        public WpfLogicTests(ApiServerFixture api)
        {
            // Calls made through the shared config authenticate as the administrator.
            AuthConfig.CurrentConfig.Token = ApiServerFixture.AdminEmail;
        }

        static VisitLink Link(Guid visit, decimal hours) => new VisitLink { NewVisitId = visit, Hours = hours };

        /// <summary>
        /// P1 (deliverable, 1 h, 1 h on visit 1), J1 (3.005 h, deliverable), J2 (not deliverable,
        /// 5 h, 2 h on visit 1 and 1 h on visit 2), D1 (deliverable, 0 h, 0.5 h on visit 1).
        /// </summary>
        internal static Estimate SampleEstimate() => new Estimate
        {
            ProjectName = "Cold store controls",
            JobDescription = "New controllers",
            Company = new Company { Id = 1, CompanyName = "Acme Foods" },
            OpportunityId = 101,
            PreparationItems = { new PreparationItem { Id = 1, Order = 1, Description = "Order parts", HoursRequired = 1m, IsDeliverable = true, VisitLinks = { Link(Visit1, 1m) } } },
            JobItems =
            {
                new JobItem { Id = 3, Order = 2, Description = "Wire panel", HoursRequired = 5m, VisitLinks = { Link(Visit1, 2m), Link(Visit2, 1m) } },
                new JobItem { Id = 2, Order = 1, Description = "Fit controllers", HoursRequired = 3.005m, IsDeliverable = true },
            },
            DocumentationItems = { new DocumentationItem { Id = 4, Order = 1, Description = "As-built drawings", IsDeliverable = true, VisitLinks = { Link(Visit1, 0.5m) } } },
            SiteVisits = { new SiteVisit { VisitId = Visit1, Reason = "Install", TravelHours = 1.5m }, new SiteVisit { VisitId = Visit2, Reason = "Commission", TravelHours = 1m } },
            Approvals = { new Approval { User = new User { DisplayName = "Ann Admin" }, StageName = "SE" } },
        };

        [Fact]
        public void ReportEstimateFlattensTheEstimate()
        {
            var report = ReportEstimate.FromEstimate(SampleEstimate());

            // Items are named by their Order: Id 2 with Order 1 becomes J1, and Id 3 ("Wire
            // panel") becomes J2.
            Assert.Equal(new[] { "J1", "J2" }, report.JobItems.Select(i => i.Id));
            // Visit 1 is linked from P1, J2 and D1, and visit 2 only from J2.
            Assert.Equal("P1,J2,D1", report.SiteVisits[0].Related);
            Assert.Equal("J2", report.SiteVisits[1].Related);
            // Visit hours sum the links only, without travel: 1 + 2 + 0.5 = 3.5.
            Assert.Equal(3.5m, report.SiteVisits[0].Visit);
            // On-site hours sum every link: 1 + 2 + 1 + 0.5 = 4.5.
            Assert.Equal(4.5m, report.OnSiteHours);
            // Task hours are 1 + 5 + 3.005 + 0 = 9.005, and off-site is that less the on-site 4.5.
            Assert.Equal(9.005m - 4.5m, report.OffSiteHours);
            // The total adds the travel of both visits, 1.5 + 1 = 2.5, to the task hours.
            Assert.Equal(9.005m + 2.5m, report.TotalHours);
            // The expected name appears nowhere in SampleEstimate, so it is looked up through
            // OpportunityId 101.
            Assert.Equal("Acme cold store upgrade", report.OpportunityName);
            Assert.Equal("Ann Admin", report.Approvals.Single().User);
        }

        [Fact]
        public void SowDocumentListsOnlyDeliverablesWithTheirShare()
        {
            using (var stream = new SowDocument().Generate(SampleEstimate()))
            using (var doc = WordprocessingDocument.Open(stream, false))
            {
                var text = doc.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Job Title: Cold store controls", text);
                // Travel 2.50, task 9.005 -> 9.01, total 11.51, on-site 4.50, off-site 4.51.
                Assert.Contains("2.509.0111.514.504.51", text);
                // Shares are taken from deliverable hours: 1 / (1 + 3.005) ≈ 25% and 3.005 / 4.005
                // ≈ 75%.
                Assert.Contains("Order parts (25%)", text);
                Assert.Contains("Fit controllers (75%)", text);
                Assert.Contains("As-built drawings", text);
                // The drawings item, with 0 hours, is listed without a share, and the
                // non-deliverable wiring item is left out.
                Assert.DoesNotContain("As-built drawings (", text);
                Assert.DoesNotContain("Wire panel", text);
            }
            Assert.Throws<FileNotFoundException>(() => new SowDocument().Generate(null));
        }

        [Fact]
        public void ReportViewerRendersTheEmbeddedReport()
        {
            var viewModel = new ReportViewerViewModel();
            viewModel.OnDialogOpened(new DialogParameters { { "Estimate", SampleEstimate() } });
            var viewer = new Microsoft.Reporting.WinForms.ReportViewer();
            viewModel.Viewer = viewer;

            // The rendered bytes are read as text and searched for field=value pairs from the
            // report.
            var text = Encoding.UTF8.GetString(viewer.LocalReport.Render("PDF", ""));
            Assert.Contains("JobTitle=Cold store controls", text);
            Assert.Contains("Id=J2", text);
            Assert.Contains("Related=P1,J2,D1", text);
            Assert.Contains("Stage=SE", text);
        }

        [Fact]
        public void VisitLinkCommitUpdatesDeletesOrAddsTheLink()
        {
            // This is J2: 5 hours, with links of 2 hours to visit 1 and 1 hour to visit 2.
            var item = SampleEstimate().JobItems[0];
            var model = new EstimateItemModel(item);
            Assert.Equal(2, model.VisitCount);
            Assert.Equal(3m, model.TotalVisitHours);
            // 3 linked hours are fewer than the item's 5.
            Assert.True(model.VisitHoursTooLow);

            // An existing link to the same visit takes the new hours.
            new VisitLinkModel { EstimateItem = item, Visit = new SiteVisit { VisitId = Visit2 }, Hours = 4m }.Commit();
            // Zero hours marks the visit 1 link as deleted instead of removing it.
            new VisitLinkModel { EstimateItem = item, Visit = new SiteVisit { VisitId = Visit1 }, Hours = 0m }.Commit();
            var visit3 = new SiteVisit { VisitId = Guid.NewGuid() };
            // A visit with no link yet gets a new link appended, tied to job item 3 and not to a
            // preparation item.
            new VisitLinkModel { EstimateItem = item, Visit = visit3, Hours = 2m }.Commit();
            model.UpdateVisitCountAndHours();

            Assert.True(item.VisitLinks[0].IsDeleted);
            Assert.Equal(4m, item.VisitLinks[1].Hours);
            Assert.Equal(3, item.VisitLinks[2].JobItemId);
            Assert.Null(item.VisitLinks[2].PrepItemId);
            Assert.Equal(visit3.VisitId, item.VisitLinks[2].NewVisitId);
            // The deleted link no longer counts, so the item has 2 visits with 4 + 2 = 6 hours,
            // above its 5.
            Assert.Equal(2, model.VisitCount);
            Assert.Equal(6m, model.TotalVisitHours);
            Assert.True(model.VisitHoursTooHigh);
            Assert.False(model.VisitHoursTooLow);

            // Hours given again to the deleted link bring it back.
            new VisitLinkModel { EstimateItem = item, Visit = new SiteVisit { VisitId = Visit1 }, Hours = 1m }.Commit();
            Assert.False(item.VisitLinks[0].IsDeleted);
            Assert.Equal(1m, item.VisitLinks[0].Hours);
        }

        [Fact]
        public void ProcessExceptionRevokesTheToken()
        {
            var events = new EventAggregator();
            var published = new List<string>();
            events.GetEvent<UnauthorizedEvent>().Subscribe(published.Add);
            var service = new AuthenticationService(events) { CurrentToken = "token", IsAuthenticated = true };

            // A plain exception is enough here to revoke: "Revoked" is published, the token
            // emptied and the service signed out.
            service.ProcessException(new Exception());

            Assert.Equal(new[] { "Revoked" }, published);
            Assert.Equal("", service.CurrentToken);
            Assert.False(service.IsAuthenticated);
        }

        [Fact]
        public void WindowClosingReportsTheChosenAction()
        {
            var viewModel = new WindowClosingViewModel();
            viewModel.OnDialogOpened(new DialogParameters { { "Title", "Unsaved changes" } });
            Assert.Equal("Unsaved changes", viewModel.Title);
            IDialogResult result = null;
            viewModel.RequestClose += r => result = r;

            // Each command raises RequestClose with its button result and an "Action" parameter.
            viewModel.CloseCommand.Execute();
            Assert.Equal((ButtonResult.OK, CloseOrSaveAction.Close), (result.Result, result.Parameters.GetValue<CloseOrSaveAction>("Action")));
            viewModel.CancelCommand.Execute();
            Assert.Equal((ButtonResult.Cancel, CloseOrSaveAction.Cancel), (result.Result, result.Parameters.GetValue<CloseOrSaveAction>("Action")));
            viewModel.ReturnToStartCommand.Execute();
            Assert.Equal((ButtonResult.OK, CloseOrSaveAction.ReturnToStartPage), (result.Result, result.Parameters.GetValue<CloseOrSaveAction>("Action")));
        }

        [Fact]
        public void SetupServiceCreatesAndRemovesTheShortcut()
        {
            var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var current = Environment.CurrentDirectory;
            // Mono has no start menu and answers "", so the shortcut lands under the current folder.
            Environment.CurrentDirectory = folder;
            try
            {
                var shortcut = Path.GetFullPath(Path.Combine(startMenu, "Programs", "Contoso Group", "JobEstimator.lnk"));
                // A second create over an existing shortcut also succeeds.
                for (var i = 0; i < 2; i++)
                {
                    SetupService.CreateShortCut(new Version(1, 0), null);
                    Assert.Contains("JobEstimation.Wpf.exe", File.ReadAllText(shortcut));
                }
                SetupService.RemoveShortCut(new Version(1, 0));
                // A second remove, with nothing left to delete, throws nothing.
                SetupService.RemoveShortCut(new Version(1, 0));
                Assert.False(File.Exists(shortcut));
            }
            finally
            {
                // The working folder is restored before the temporary folder is deleted.
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }
    }
}
