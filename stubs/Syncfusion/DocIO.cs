// Stands in for Syncfusion DocIO: the document model SowDocument builds, saved as .docx
// through DocumentFormat.OpenXml. Unlicensed: every saved document opens with a notice.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO
{
    public enum FormatType { Docx }
}

namespace Syncfusion.DocIO.DLS
{
    public enum BreakType { LineBreak }
    public enum HorizontalAlignment { Left, Center, Right }

    public static class PageSize
    {
        public static readonly SizeF Letter = new SizeF(612, 792);
    }

    public class WCharacterFormat
    {
        public bool Bold { get; set; }
        public float FontSize { get; set; }
        public string FontName { get; set; }
    }

    public interface IWParagraphStyle
    {
        WCharacterFormat CharacterFormat { get; }
    }

    public class WParagraphStyle : IWParagraphStyle
    {
        public WParagraphStyle(string name) => Name = name;
        public string Name { get; }
        public WCharacterFormat CharacterFormat { get; } = new WCharacterFormat();
    }

    // A run of text, or a line break when Text is null.
    public class WTextRange
    {
        public string Text { get; set; }
        public WCharacterFormat CharacterFormat { get; } = new WCharacterFormat();
    }

    public class WParagraphFormat
    {
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }

    public interface IWParagraph
    {
        WParagraphFormat ParagraphFormat { get; }
        WTextRange AppendText(string text);
        void AppendBreak(BreakType type);
    }

    public class WParagraph : IWParagraph
    {
        public List<WTextRange> Items { get; } = new List<WTextRange>();
        public WParagraphFormat ParagraphFormat { get; } = new WParagraphFormat();

        public WTextRange AppendText(string text)
        {
            var range = new WTextRange { Text = text ?? string.Empty };
            Items.Add(range);
            return range;
        }

        public void AppendBreak(BreakType type) => Items.Add(new WTextRange());
    }

    // Paragraphs and tables in order: a section body, header, or table cell.
    public class WTextBody
    {
        public List<object> Items { get; } = new List<object>();

        public IWParagraph AddParagraph()
        {
            var p = new WParagraph();
            Items.Add(p);
            return p;
        }
    }

    public class WTableCell : WTextBody
    {
        public float Width { get; set; }
    }

    public class WTableRow
    {
        public bool IsHeader { get; set; }
        public List<WTableCell> Cells { get; } = new List<WTableCell>();
    }

    public class WTable
    {
        public List<WTableRow> Rows { get; } = new List<WTableRow>();

        // Replaces the rows with rows x cols empty cells sharing the text width of a Letter page.
        public void ResetCells(int rows, int cols)
        {
            Rows.Clear();
            for (int i = 0; i < rows; i++)
            {
                var row = new WTableRow();
                for (int j = 0; j < cols; j++)
                    row.Cells.Add(new WTableCell { Width = 468f / cols });
                Rows.Add(row);
            }
        }
    }

    public class MarginsF
    {
        public float All { get; set; } = 72;
    }

    public class WPageSetup
    {
        public SizeF PageSize { get; set; } = DLS.PageSize.Letter;
        public MarginsF Margins { get; } = new MarginsF();
        public float HeaderDistance { get; set; } = 36;
        public bool DifferentFirstPage { get; set; }
    }

    public class WHeadersFooters
    {
        public WTextBody FirstPageHeader { get; } = new WTextBody();
    }

    public interface IWSection
    {
        WPageSetup PageSetup { get; }
        WHeadersFooters HeadersFooters { get; }
        IWParagraph AddParagraph();
        WTable AddTable();
    }

    public class WSection : IWSection
    {
        public WTextBody Body { get; } = new WTextBody();
        public WPageSetup PageSetup { get; } = new WPageSetup();
        public WHeadersFooters HeadersFooters { get; } = new WHeadersFooters();
        public IWParagraph AddParagraph() => Body.AddParagraph();

        public WTable AddTable()
        {
            var t = new WTable();
            Body.Items.Add(t);
            return t;
        }
    }

    public class WordDocument
    {
        const string Notice = "This document was created with an unlicensed copy of the document library.";
        readonly List<WParagraphStyle> styles = new List<WParagraphStyle>();
        readonly List<WSection> sections = new List<WSection>();

        public IWParagraphStyle AddParagraphStyle(string name)
        {
            var s = new WParagraphStyle(name);
            styles.Add(s);
            return s;
        }

        public IWSection AddSection()
        {
            var s = new WSection();
            sections.Add(s);
            return s;
        }

        // Releases the document model once it is saved.
        public void Close()
        {
            styles.Clear();
            sections.Clear();
        }

        public void Save(Stream stream, FormatType formatType)
        {
            using (var pkg = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                var main = pkg.AddMainDocumentPart();
                // Styles are saved, but no paragraph refers to one: IWParagraph here has no
                // ApplyStyle, which DocIO's paragraphs have.
                main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(styles.Select(s =>
                    new W.Style(new W.StyleName { Val = s.Name }, new W.StyleRunProperties(RunProps(s.CharacterFormat).ChildElements.Select(e => e.CloneNode(true))))
                    { Type = W.StyleValues.Paragraph, StyleId = s.Name.Replace(" ", "") }));

                // No licence key can be validated, so the notice always comes first.
                var body = new W.Body(new W.Paragraph(new W.Run(new W.Text(Notice))));
                for (int i = 0; i < sections.Count; i++)
                {
                    var sec = sections[i];
                    var ps = sec.PageSetup;
                    var sp = new W.SectionProperties();
                    // Only the first-page header is written. DocIO also has odd and even headers
                    // and footers, which this stub lacks.
                    if (sec.HeadersFooters.FirstPageHeader.Items.Count > 0)
                    {
                        var hp = main.AddNewPart<HeaderPart>();
                        hp.Header = new W.Header(Convert(sec.HeadersFooters.FirstPageHeader));
                        sp.Append(new W.HeaderReference { Type = W.HeaderFooterValues.First, Id = main.GetIdOfPart(hp) });
                    }
                    // The footer distance is fixed at 720 twips (36 points). DocIO's page setup
                    // has a settable FooterDistance, which is absent here.
                    sp.Append(new W.PageSize { Width = (uint)Tw(ps.PageSize.Width), Height = (uint)Tw(ps.PageSize.Height) },
                        new W.PageMargin
                        {
                            Top = Tw(ps.Margins.All), Bottom = Tw(ps.Margins.All), Left = (uint)Tw(ps.Margins.All),
                            Right = (uint)Tw(ps.Margins.All), Header = (uint)Tw(ps.HeaderDistance), Footer = 720, Gutter = 0
                        });
                    if (ps.DifferentFirstPage)
                        sp.Append(new W.TitlePage());
                    body.Append(Convert(sec.Body));
                    // Every section but the last ends with a paragraph carrying its properties.
                    body.Append(i < sections.Count - 1 ? new W.Paragraph(new W.ParagraphProperties(sp)) : (OpenXmlElement)sp);
                }
                main.Document = new W.Document(body);
            }
        }

        static int Tw(float points) => (int)System.Math.Round(points * 20);

        static IEnumerable<OpenXmlElement> Convert(WTextBody b) => b.Items.Select(o => o is WTable t ? Convert(t) : Convert((WParagraph)o));

        static OpenXmlElement Convert(WParagraph p)
        {
            var a = p.ParagraphFormat.HorizontalAlignment;
            var wp = new W.Paragraph();
            if (a != HorizontalAlignment.Left)
                wp.Append(new W.ParagraphProperties(new W.Justification
                    { Val = a == HorizontalAlignment.Right ? W.JustificationValues.Right : W.JustificationValues.Center }));
            foreach (var r in p.Items)
                wp.Append(r.Text == null ? new W.Run(new W.Break())
                    : new W.Run(RunProps(r.CharacterFormat), new W.Text(r.Text) { Space = SpaceProcessingModeValues.Preserve }));
            return wp;
        }

        static W.RunProperties RunProps(WCharacterFormat f)
        {
            var rp = new W.RunProperties();
            if (!string.IsNullOrEmpty(f.FontName))
                rp.Append(new W.RunFonts { Ascii = f.FontName, HighAnsi = f.FontName, ComplexScript = f.FontName });
            if (f.Bold)
                rp.Append(new W.Bold());
            if (f.FontSize > 0)
                rp.Append(new W.FontSize { Val = ((int)System.Math.Round(f.FontSize * 2)).ToString() });
            return rp;
        }

        static OpenXmlElement Convert(WTable t)
        {
            int cols = t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Cells.Count);
            W.BorderType Line<T>() where T : W.BorderType, new() => new T { Val = W.BorderValues.Single, Size = 4 };
            var wt = new W.Table(new W.TableProperties(new W.TableBorders(Line<W.TopBorder>(), Line<W.LeftBorder>(),
                Line<W.BottomBorder>(), Line<W.RightBorder>(), Line<W.InsideHorizontalBorder>(), Line<W.InsideVerticalBorder>())),
                new W.TableGrid(Enumerable.Range(0, cols).Select(j => new W.GridColumn
                    { Width = Tw(t.Rows.Where(r => j < r.Cells.Count).Max(r => r.Cells[j].Width)).ToString() })));
            foreach (var row in t.Rows)
            {
                var tr = new W.TableRow();
                if (row.IsHeader)
                    tr.Append(new W.TableRowProperties(new W.TableHeader()));
                foreach (var c in row.Cells)
                {
                    var tc = new W.TableCell(new W.TableCellProperties(new W.TableCellWidth { Width = Tw(c.Width).ToString(), Type = W.TableWidthUnitValues.Dxa }));
                    tc.Append(Convert(c));
                    // A cell must end with a paragraph.
                    if (!(tc.LastChild is W.Paragraph))
                        tc.Append(new W.Paragraph());
                    tr.Append(tc);
                }
                wt.Append(tr);
            }
            return wt;
        }
    }
}
