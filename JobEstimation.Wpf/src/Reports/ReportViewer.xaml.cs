/*
 * Shows the estimate as an embedded RDLC local report and backs it with a Prism dialog view model.
 * The control's constructor passes its WinForms report viewer to the view model found in its
 * DataContext. The Viewer setter and OnDialogOpened both call InitializeReport, which binds data
 * only once both the viewer and the estimate exist, so whichever arrives second triggers
 * rendering. OnDialogOpened converts the "Estimate" dialog parameter through
 * ReportEstimate.FromEstimate and may override the title. Commands close the dialog, open the
 * print dialog, or render the report to a PDF file the user chooses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Models;
using Microsoft.Win32;
using Microsoft.Reporting.WinForms;
using Prism.Commands;
using Prism.Services.Dialogs;
using log4net;

namespace JobEstimation.Wpf.Reports
{
    /// <summary>
    /// Interaction logic for ReportViewer.xaml
    /// </summary>
    [Export("ReportViewer")]
    public partial class ReportViewer : UserControl
    {
        /// <summary>
        /// DataContext must already be a ReportViewerViewModel once InitializeComponent returns;
        /// otherwise the view model never gets the viewer and no report is bound.
        /// </summary>
        public ReportViewer()
        {
            InitializeComponent();
            var context = this.DataContext as ReportViewerViewModel;
            if (context != null)
                context.Viewer = this.MyReport;
        }


    }
    public class ReportViewerViewModel : IDialogAware
    {
        /// <summary>
        /// WinForms viewer owned by the control; it stays null until the control hands it over.
        /// </summary>
        Microsoft.Reporting.WinForms.ReportViewer _viewer = null;
        public ReportEstimate Estimate { get; set; }
        ILog Log = LogManager.GetLogger(typeof(ReportViewerViewModel));

        public string Title { get; set; } = "Estimate Report";

        public ReportViewerViewModel()
        {
            SetupCommands();

        }


        public Microsoft.Reporting.WinForms.ReportViewer Viewer
        {
            get { return _viewer; }
            // Every assignment reruns InitializeReport, which does nothing while Estimate is still
            // null.
            set
            {
                _viewer = value;
                InitializeReport();
            }
        }

        /// <summary>
        /// Binds each list under the dataset name the report definition refers to, loads the
        /// embedded report and refreshes it; exceptions are logged and rethrown.
        /// </summary>
        void InitializeReport()
        {
            try
            {
                if (Estimate != null && Viewer != null)
                {
                    Log.Info("Creating datasources");
                    // The header data goes in as a one-element list because a report data source
                    // takes a collection.
                    var estDs = new ReportDataSource()
                    {
                        Name = "Estimates",
                        Value = new List<ReportEstimate>() { Estimate }
                    };
                    var prepDs = new ReportDataSource()
                    {
                        Name = "PrepItems",
                        Value = Estimate.PrepItems.ToList()
                    };
                    var jobDs = new ReportDataSource()
                    {
                        Name = "JobItems",
                        Value = Estimate.JobItems.ToList()
                    };
                    var docDs = new ReportDataSource()
                    {
                        Name = "DocItems",
                        Value = Estimate.DocItems.ToList()
                    };
                    var visitsDs = new ReportDataSource()
                    {
                        Name = "Visits",
                        Value = Estimate.SiteVisits.ToList()
                    };
                    var approvalsDs = new ReportDataSource()
                    {
                        Name = "Approvals",
                        Value = Estimate.Approvals.ToList()
                    };
                    // Clearing first keeps a second call from adding sources with names already
                    // present.
                    Viewer.LocalReport.DataSources.Clear();
                    Viewer.LocalReport.DataSources.Add(prepDs);
                    Viewer.LocalReport.DataSources.Add(jobDs);
                    Viewer.LocalReport.DataSources.Add(docDs);
                    Viewer.LocalReport.DataSources.Add(visitsDs);
                    Viewer.LocalReport.DataSources.Add(estDs);
                    Viewer.LocalReport.DataSources.Add(approvalsDs);
                    // The report definition must be built as an embedded resource under exactly
                    // this name.
                    Viewer.LocalReport.ReportEmbeddedResource = "JobEstimation.Wpf.Reports.PrintableEstimate.rdlc";
                    // Subreports ask for their data through this event and do not read the main
                    // report's sources.
                    Viewer.LocalReport.SubreportProcessing += OnSubReportProcessing;
                    Viewer.RefreshReport();
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error in initialize of \"ReportViewerViewModel\"", ex);
                throw;
            }
        }

        /// <summary>
        /// Gives every subreport the same three item lists, whichever subreport is asking, since
        /// e.ReportPath is not checked.
        /// </summary>
        void OnSubReportProcessing(object sender, SubreportProcessingEventArgs e)
        {
            var prepDs = new ReportDataSource()
            {
                Name = "PrepItems",
                Value = Estimate.PrepItems.ToList()
            };
            var jobDs = new ReportDataSource()
            {
                Name = "JobItems",
                Value = Estimate.JobItems.ToList()
            };
            var docDs = new ReportDataSource()
            {
                Name = "DocItems",
                Value = Estimate.DocItems.ToList()
            };
            e.DataSources.Add(prepDs);
            e.DataSources.Add(jobDs);
            e.DataSources.Add(docDs);
        }

        void SetupCommands()
        {
            // Each Can method returns true, so all three commands are always enabled.
            CloseCommand = new DelegateCommand(OnClose, CanClose);
            SaveCommand = new DelegateCommand(OnSave, CanSave);
            PrintCommand = new DelegateCommand(OnPrint, CanPrint);
        }

        // CLOSE
        public DelegateCommand CloseCommand { get; set; }
        bool CanClose() => true;
        void OnClose()
        {
            // Prism closes the dialog through RequestClose and reports an OK result.
            RaiseRequestClose(new DialogResult(ButtonResult.OK));
        }

        // PRINT
        public DelegateCommand PrintCommand { get; set; }
        bool CanPrint() => true;
        void OnPrint()
        {
            // Relies on Viewer having been set by the control.
            Viewer.PrintDialog();
        }

        // SAVE
        public DelegateCommand SaveCommand { get; set; }
        bool CanSave() => true;
        /// <summary>
        /// DefaultExt adds ".pdf" when the user types a name without an extension; a cancelled
        /// dialog writes nothing.
        /// </summary>
        void OnSave()
        {
            var saveFileDialog = new SaveFileDialog()
            {
                DefaultExt = ".pdf"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                string filePath = saveFileDialog.FileName;

                // Renders the whole report as PDF bytes with empty device info, and WriteAllBytes
                // then replaces any existing file at that path.
                var reportBytes = Viewer.LocalReport.Render("PDF", "");
                File.WriteAllBytes(filePath, reportBytes);
            }
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
            
        }
        /// <summary>
        /// Estimate must be set before InitializeReport runs; a missing or null "Estimate"
        /// parameter makes FromEstimate throw, while "Title" is optional.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            var est = parameters.GetValue<JobEstimation.ApiClient.Estimate>("Estimate");
            Estimate = ReportEstimate.FromEstimate(est);
            if (parameters.ContainsKey("Title"))
                Title = parameters.GetValue<string>("Title");
            InitializeReport();
        }
        /// <summary>
        /// Raised by OnClose; the Prism dialog service subscribes to it to close the window.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        protected virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            RequestClose?.Invoke(dialogResult);
        }
    }
}
