using System;
using System.IO;
using System.Text;
using Winnovative.WnvHtmlConvert;

namespace MakePdfApp
{
    class Program
    {
        /// <summary>
        /// Returns 0 on success, 1 when conversion throws and 2 on a wrong argument count; the
        /// message goes to the console in both failure cases.
        /// </summary>
        static int Main(string[] args)
        {
            var exe_name = System.Reflection.Assembly.GetEntryAssembly().Location;

            int argc = args.Length;
            // Exactly two or three arguments are accepted; a config file is optional, anything
            // else prints usage.
            if (argc < 2 || argc > 3)
            {
                Console.WriteLine("Usage: " + Path.GetFileName(exe_name) + " html_file pdf_file [config_file]");
                return 2;
            }

            // With no config file the IniFile holds a null name, so every lookup below returns its
            // default without touching disk.
            var config = new IniFile((argc >= 3) ? Path.GetFullPath(args[2]) : null);
            config.Section = "Options";

            var html_width = config.GetInteger("HtmlWidth", 1024);
            // Create the HTML to PDF converter, setting the HTML Viewer width in pixels.
            // The HTML Viewer width represents the width of the browser window in which the
            // web page is displayed  and rendered before its converted to PDF.
            PdfConverter pdfConverter = new PdfConverter(html_width);

            // set the license key
            pdfConverter.LicenseKey = "YOUR_LICENSE_KEY";

            // set if the font is embedded in pdf 
            pdfConverter.PdfDocumentOptions.EmbedFonts = config.GetBool("EmbedFonts", true);

            // set if the text in PDF is selectable
            pdfConverter.PdfDocumentOptions.GenerateSelectablePdf = config.GetBool("SelectableText", true);

            // set if hyperlinks are active in pdf
            pdfConverter.PdfDocumentOptions.LiveUrlsEnabled = config.GetBool("GenerateLinks", true);

            // set if internal hyperlinks links are active inpdf
            pdfConverter.PdfDocumentOptions.InternalLinksEnabled = config.GetBool("InternalLinks", true);

            // set the tags
            int num_bookmark_levels = config.GetInteger("GenerateBookmarks", 0);
            // Zero or a negative count leaves the converter's own bookmark tags in place.
            if (num_bookmark_levels > 0)
            {
                // Generate bookmarks for H* tags
                var tags = new string[num_bookmark_levels];
                // A value of 3 yields tags H1, H2 and H3; the loop is 1-based to match heading
                // names, hence the i-1 index.
                for (var i = 1; i <= num_bookmark_levels; i++)
                {
                    tags[i-1] = "H" + i.ToString();
                }
                pdfConverter.PdfBookmarkOptions.TagNames = tags;
            }

            // Only the exact, case-sensitive words FitWidth or AutoSizePage switch an option on;
            // any other value leaves both false.
            var adjust_width = config.GetString("AdjustWidth", "");
            // set if the html page will fit the PDF page width
            pdfConverter.PdfDocumentOptions.FitWidth = adjust_width.Equals("FitWidth");

            // set if the PDF page size will fit the web page width and height
            pdfConverter.PdfDocumentOptions.AutoSizePdfPage = adjust_width.Equals("AutoSizePage");


            // Each Section assignment changes which INI section the following keys are read from,
            // so keys must stay grouped after their section line.
            config.Section = "Page";

            // set the PDF page size           
            pdfConverter.PdfDocumentOptions.PdfPageSize = (PdfPageSize)config.GetEnum("Size", typeof(PdfPageSize), PdfPageSize.A4);

            // set the PDF page orientation (Portrait or Landscape)
            pdfConverter.PdfDocumentOptions.PdfPageOrientation = (PDFPageOrientation)config.GetEnum("Orientation", typeof(PDFPageOrientation), PDFPageOrientation.Portrait);

            // set the page margins
            pdfConverter.PdfDocumentOptions.LeftMargin = config.GetInteger("LeftMargin", 0);
            pdfConverter.PdfDocumentOptions.RightMargin = config.GetInteger("RightMargin", 0);
            pdfConverter.PdfDocumentOptions.TopMargin = config.GetInteger("TopMargin", 0);
            pdfConverter.PdfDocumentOptions.BottomMargin = config.GetInteger("BottomMargin", 0);

            config.Section = "Header";

            pdfConverter.PdfDocumentOptions.ShowHeader = config.GetBool("Enabled", false);
            // Header texts are only read when the header is enabled, so they keep the converter's
            // defaults otherwise.
            if (pdfConverter.PdfDocumentOptions.ShowHeader)
            {
                pdfConverter.PdfHeaderOptions.HeaderText = config.GetString("Title", "");
                pdfConverter.PdfHeaderOptions.HeaderSubtitleText = config.GetString("SubTitle", "");
                pdfConverter.PdfHeaderOptions.HeaderTextAlign = (HorizontalTextAlign)config.GetEnum("TitleAlign", typeof(HorizontalTextAlign), HorizontalTextAlign.Center);
                pdfConverter.PdfHeaderOptions.DrawHeaderLine = config.GetBool("Ruler", true);
            }

            config.Section = "Footer";

            // set if the footer is shown in pdf
            pdfConverter.PdfDocumentOptions.ShowFooter = config.GetBool("Enabled", false);
            if (pdfConverter.PdfDocumentOptions.ShowFooter)
            {
                pdfConverter.PdfFooterOptions.ShowPageNumber = config.GetBool("PageNumber", true);
                // The page number text is only read when page numbers are shown.
                if (pdfConverter.PdfFooterOptions.ShowPageNumber)
                {
                    pdfConverter.PdfFooterOptions.PageNumberText = config.GetString("PageNumberText", "");
                }
                pdfConverter.PdfFooterOptions.FooterText = config.GetString("Title", "");
                pdfConverter.PdfFooterOptions.DrawFooterLine = config.GetBool("Ruler", true);
            }

            config.Section = "DocInfo";
            pdfConverter.PdfDocumentInfo.AuthorName = config.GetString("Author", "");
            pdfConverter.PdfDocumentInfo.Title = config.GetString("Title", "");
            pdfConverter.PdfDocumentInfo.Subject = config.GetString("Subject", "");

            // The HTML path is made absolute because it becomes a file URI; the PDF path is passed
            // as given and resolves against the working directory.
            var html_path = Path.GetFullPath(args[0]);
            var pdf_path = args[1];
            try
            {
                // this is the URL the converter will use to access the html document
                var url = new Uri("file://\\" + html_path);

                // The page's own URI is used as the base URL, so relative links and resources
                // resolve next to the HTML file.
                string baseUrl = url.AbsoluteUri;

                // convert the HTML document at the URL to a PDF file
                pdfConverter.SavePdfFromUrlToFile(url.AbsoluteUri, pdf_path, baseUrl);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return 1;
            }
            return 0;
        }
    }
}
