// Stands in for Microsoft ReportViewer for WinForms (Microsoft.Reporting.WinForms). It is a small
// renderer: each data set of the embedded .rdlc is written row by row as UTF-8 plain text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class ReportViewer : Control
    {
        readonly TextBox _text = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f)
        };

        public ReportViewer() { Controls.Add(_text); }

        public LocalReport LocalReport { get; } = new LocalReport();

        public void RefreshReport() => _text.Text = Encoding.UTF8.GetString(LocalReport.Render("TEXT", null));

        // Asks for a printer, then prints the shown text, as many pages as it takes.
        public void PrintDialog()
        {
            // Unlike the library's PrintDialog, which returns a DialogResult and prints rendered
            // report pages, this returns nothing and prints the text lines shown in the box.
            using (var doc = new PrintDocument())
            using (var dlg = new PrintDialog { Document = doc })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var lines = _text.Lines;
                var next = 0;
                doc.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top, h = _text.Font.GetHeight(e.Graphics);
                    for (; next < lines.Length && y + h <= e.MarginBounds.Bottom; y += h)
                        e.Graphics.DrawString(lines[next++], _text.Font, Brushes.Black, e.MarginBounds.Left, y);
                    e.HasMorePages = next < lines.Length;
                };
                doc.Print();
            }
        }
    }

    public class LocalReport
    {
        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();
        public string ReportEmbeddedResource { get; set; }
        public event SubreportProcessingEventHandler SubreportProcessing;

        // Whatever format is asked, the result is plain text.
        public byte[] Render(string format, string deviceInfo)
        {
            var sb = new StringBuilder();
            Write(sb, ReportEmbeddedResource, DataSources);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        void Write(StringBuilder sb, string resource, IList<ReportDataSource> sources)
        {
            var doc = Load(resource);
            foreach (var set in Named(doc.Root.Descendants(), "DataSet"))
            {
                var name = (string)set.Attribute("Name");
                // The library reports a missing data source with its own processing exception, not
                // InvalidOperationException.
                var source = sources.FirstOrDefault(d => d.Name == name)
                    ?? throw new InvalidOperationException($"Report '{resource}': no data source was supplied for the data set '{name}'.");
                var fields = Named(Named(set.Elements(), "Fields").Elements(), "Field")
                    .Select(f => (Name: (string)f.Attribute("Name"), Data: Named(f.Elements(), "DataField").FirstOrDefault()?.Value))
                    .ToList();
                sb.AppendLine(name);
                foreach (var row in (source.Value as IEnumerable ?? new object[0]))
                    sb.AppendLine(string.Join("; ", fields.Select(f => f.Name + "=" + Read(row, f.Data))));
            }
            // A subreport is the sibling resource named by ReportName, fed by the handlers.
            foreach (var sub in Named(doc.Root.Descendants(), "Subreport"))
            {
                var reportName = Named(sub.Elements(), "ReportName").First().Value;
                // These args carry no ReportPath, parameters or data source names, unlike the
                // library's. The event fires once per Subreport element rather than once per
                // subreport instance.
                var e = new SubreportProcessingEventArgs();
                SubreportProcessing?.Invoke(this, e);
                Write(sb, resource.Substring(0, resource.LastIndexOf('.', resource.Length - 6) + 1) + reportName + ".rdlc", e.DataSources);
            }
        }

        static IEnumerable<XElement> Named(IEnumerable<XElement> elements, string localName) =>
            elements.Where(x => x.Name.LocalName == localName);

        static string Read(object row, string property)
        {
            var p = property == null ? null : row?.GetType().GetProperty(property);
            return Convert.ToString(p?.GetValue(row), CultureInfo.InvariantCulture);
        }

        static XDocument Load(string resource)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(resource)))
                using (var stream = asm.GetManifestResourceStream(resource))
                    if (stream != null) return XDocument.Load(stream);
            throw new InvalidOperationException($"The report definition '{resource}' is not an embedded resource of any loaded assembly.");
        }
    }

    public class ReportDataSource
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

    public class SubreportProcessingEventArgs : EventArgs
    {
        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();
    }
}
