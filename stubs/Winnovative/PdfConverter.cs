// Stand-in for the Winnovative HTML-to-PDF converter (wnvhtmlconvert.dll), which can't be had here.
// It holds the options that MakePdfApp sets, takes the text of the page and writes a plain PDF of
// it with the standard Helvetica font. It knows no valid licence key, so every document is made in
// evaluation mode and each page says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Winnovative.WnvHtmlConvert
{
    public enum PdfPageSize { A3, A4, A5, Letter, Legal }
    public enum PDFPageOrientation { Portrait, Landscape }
    public enum HorizontalTextAlign { Left, Center, Right }

    public class PdfDocumentOptions
    {
        /// <summary>
        /// These six flags are only stored and change nothing in the output, unlike Winnovative,
        /// which uses them for font embedding, selectable text, live and internal links, fitting to
        /// the page width and sizing the page to its content.
        /// </summary>
        public bool EmbedFonts { get; set; }
        public bool GenerateSelectablePdf { get; set; }
        public bool LiveUrlsEnabled { get; set; }
        public bool InternalLinksEnabled { get; set; }
        public bool FitWidth { get; set; }
        public bool AutoSizePdfPage { get; set; }
        public PdfPageSize PdfPageSize { get; set; } = PdfPageSize.A4;
        public PDFPageOrientation PdfPageOrientation { get; set; }
        public int LeftMargin { get; set; }
        public int RightMargin { get; set; }
        public int TopMargin { get; set; }
        public int BottomMargin { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
    }

    public class PdfBookmarkOptions
    {
        public string[] TagNames { get; set; }
    }

    public class PdfHeaderOptions
    {
        public string HeaderText { get; set; } = "";
        public string HeaderSubtitleText { get; set; } = "";
        public HorizontalTextAlign HeaderTextAlign { get; set; } = HorizontalTextAlign.Center;
        public bool DrawHeaderLine { get; set; } = true;
    }

    public class PdfFooterOptions
    {
        public bool ShowPageNumber { get; set; } = true;
        public string PageNumberText { get; set; } = "Page";
        public string FooterText { get; set; } = "";
        public bool DrawFooterLine { get; set; } = true;
    }

    public class PdfDocumentInfo
    {
        public string AuthorName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
    }

    public class PdfConverter
    {
        const string EvaluationLine = "Made by an unlicensed evaluation copy of the HTML to PDF converter";
        const int FontSize = 10, Leading = 12;
        // Width and height in points, in the order of PdfPageSize.
        static readonly int[,] PageSizes = { { 842, 1191 }, { 595, 842 }, { 420, 595 }, { 612, 792 }, { 612, 1008 } };

        /// <summary>
        /// Only stored here, since lines are wrapped by an estimated text width; in Winnovative it
        /// is the width in pixels of the viewer that lays out the HTML.
        /// </summary>
        public int HtmlViewerWidth { get; set; }
        public string LicenseKey { get; set; }
        public PdfDocumentOptions PdfDocumentOptions { get; } = new PdfDocumentOptions();
        public PdfBookmarkOptions PdfBookmarkOptions { get; } = new PdfBookmarkOptions();
        public PdfHeaderOptions PdfHeaderOptions { get; } = new PdfHeaderOptions();
        public PdfFooterOptions PdfFooterOptions { get; } = new PdfFooterOptions();
        public PdfDocumentInfo PdfDocumentInfo { get; } = new PdfDocumentInfo();

        public PdfConverter(int htmlViewerWidth)
        {
            HtmlViewerWidth = htmlViewerWidth;
        }

        public void SavePdfFromUrlToFile(string url, string pdfFile, string baseUrl)
        {
            var blocks = TextBlocks(new WebClient().DownloadString(url));
            var options = PdfDocumentOptions;
            bool landscape = options.PdfPageOrientation == PDFPageOrientation.Landscape;
            int width = PageSizes[(int)options.PdfPageSize, landscape ? 1 : 0];
            int height = PageSizes[(int)options.PdfPageSize, landscape ? 0 : 1];
            int left = options.LeftMargin, right = width - options.RightMargin;
            int top = height - options.TopMargin, bottom = options.BottomMargin;
            if (options.ShowFooter)
            {
                bottom += 3 * Leading;
            }

            var pages = new List<StringBuilder> { new StringBuilder() };
            var outline = new List<string>();
            int y = StartPage(pages[0], 1, left, right, top, options.BottomMargin);
            foreach (var block in blocks)
            {
                bool bookmarked = PdfBookmarkOptions.TagNames != null && Array.Exists(PdfBookmarkOptions.TagNames,
                    name => string.Equals(name, block.Key, StringComparison.OrdinalIgnoreCase));
                foreach (var line in Wrap(block.Value, right - left))
                {
                    if (y - Leading < bottom)
                    {
                        pages.Add(new StringBuilder());
                        y = StartPage(pages[pages.Count - 1], pages.Count, left, right, top, options.BottomMargin);
                    }
                    y -= Leading;
                    if (bookmarked)
                    {
                        outline.Add(string.Format("/Title ({0}) /Dest [{1} 0 R /XYZ 0 {2} 0]", Escape(block.Value), 5 + 2 * (pages.Count - 1), y + Leading));
                        bookmarked = false;
                    }
                    Text(pages[pages.Count - 1], left, y, line);
                }
            }
            File.WriteAllBytes(pdfFile, Encoding.GetEncoding(28591).GetBytes(Document(pages, outline, width, height)));
        }

        // Draws the evaluation line, the header and the footer of a page; returns where the body starts.
        int StartPage(StringBuilder page, int number, int left, int right, int top, int bottom)
        {
            int y = top - Leading;
            Text(page, left, y, EvaluationLine);
            if (PdfDocumentOptions.ShowHeader)
            {
                foreach (var title in new[] { PdfHeaderOptions.HeaderText, PdfHeaderOptions.HeaderSubtitleText })
                {
                    y -= Leading;
                    // Left, Center and Right move the text by none, half and all of the free width.
                    int align = (int)PdfHeaderOptions.HeaderTextAlign;
                    Text(page, left + (right - left - TextWidth(title)) * align / 2, y, title);
                }
                y -= Leading / 2;
                if (PdfHeaderOptions.DrawHeaderLine)
                {
                    page.AppendFormat("{0} {1} m {2} {1} l S\n", left, y, right);
                }
            }
            if (PdfDocumentOptions.ShowFooter)
            {
                Text(page, left, bottom + Leading, PdfFooterOptions.FooterText);
                if (PdfFooterOptions.ShowPageNumber)
                {
                    var pageNumber = PdfFooterOptions.PageNumberText + " " + number;
                    Text(page, right - TextWidth(pageNumber), bottom + Leading, pageNumber);
                }
                if (PdfFooterOptions.DrawFooterLine)
                {
                    page.AppendFormat("{0} {1} m {2} {1} l S\n", left, bottom + 2 * Leading + Leading / 2, right);
                }
            }
            return y - Leading / 2;
        }

        // The page's text as blocks, each with the tag of the element it stands in: tags, scripts and
        // styles are dropped, and block elements and <br> end a block.
        static List<KeyValuePair<string, string>> TextBlocks(string html)
        {
            html = Regex.Replace(html, @"<!--.*?-->|<![^>]*>|<(script|style|title)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var blocks = new List<KeyValuePair<string, string>>();
            var text = new StringBuilder();
            string tag = "";
            foreach (Match match in Regex.Matches(html + "<br>", @"<(/?)(\w+)[^>]*>|[^<]+"))
            {
                var name = match.Groups[2].Value.ToLowerInvariant();
                if (!match.Groups[2].Success)
                {
                    text.Append(match.Value);
                }
                else if (Regex.IsMatch(name, "^(br|p|div|h[1-6]|li|ul|ol|dl|dt|dd|tr|table|pre|blockquote|hr|body|html)$"))
                {
                    var value = WebUtility.HtmlDecode(Regex.Replace(text.ToString(), @"\s+", " ")).Replace('\u00a0', ' ').Trim();
                    if (value != "")
                    {
                        blocks.Add(new KeyValuePair<string, string>(tag, value));
                    }
                    text.Clear();
                    tag = match.Groups[1].Value == "" ? name : "";
                }
            }
            return blocks;
        }

        static IEnumerable<string> Wrap(string text, int width)
        {
            var line = "";
            foreach (var word in text.Split(' '))
            {
                if (line != "" && TextWidth(line + " " + word) > width)
                {
                    yield return line;
                    line = "";
                }
                line = line == "" ? word : line + " " + word;
            }
            yield return line;
        }

        // Helvetica's letters average a little over half the font size in width.
        static int TextWidth(string text)
        {
            return text.Length * FontSize * 11 / 20;
        }

        static void Text(StringBuilder page, int x, int y, string text)
        {
            page.AppendFormat("BT /F1 {0} Tf {1} {2} Td ({3}) Tj ET\n", FontSize, x, y, Escape(text));
        }

        static string Escape(string text)
        {
            return Regex.Replace(text, @"[()\\]", @"\$0");
        }

        // Objects: 1 catalog, 2 page tree, 3 font, 4 document info, then a page and its content
        // stream for each page, then the outline and its entries.
        string Document(List<StringBuilder> pages, List<string> outline, int width, int height)
        {
            int outlineId = 5 + 2 * pages.Count;
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R" + (outline.Count > 0 ? " /Outlines " + outlineId + " 0 R /PageMode /UseOutlines" : "") + " >>",
                "<< /Type /Pages /Count " + pages.Count + " /Kids [",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                string.Format("<< /Author ({0}) /Title ({1}) /Subject ({2}) /Producer (HTML to PDF converter stand-in) >>",
                    Escape(PdfDocumentInfo.AuthorName), Escape(PdfDocumentInfo.Title), Escape(PdfDocumentInfo.Subject)),
            };
            for (int i = 0; i < pages.Count; i++)
            {
                objects[1] += (5 + 2 * i) + " 0 R ";
                objects.Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", width, height, 6 + 2 * i));
                objects.Add("<< /Length " + pages[i].Length + " >>\nstream\n" + pages[i] + "endstream");
            }
            objects[1] += "] >>";
            if (outline.Count > 0)
            {
                objects.Add(string.Format("<< /Type /Outlines /First {0} 0 R /Last {1} 0 R /Count {2} >>", outlineId + 1, outlineId + outline.Count, outline.Count));
                for (int i = 0; i < outline.Count; i++)
                {
                    int id = outlineId + 1 + i;
                    objects.Add("<< " + outline[i] + " /Parent " + outlineId + " 0 R" + (i > 0 ? " /Prev " + (id - 1) + " 0 R" : "") + (i < outline.Count - 1 ? " /Next " + (id + 1) + " 0 R" : "") + " >>");
                }
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
            foreach (var offset in offsets)
            {
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
            return pdf.ToString();
        }
    }
}
