/*
 * Drives MakePdfApp end to end. Each test writes a page, and sometimes an INI config, into its own
 * temp folder. It then runs the built exe through Run and checks the exit code, the console text
 * and the PDF text that Convert reads back. The assertions search the PDF for raw content
 * operators such as "(text) Tj" and "/MediaBox [...]", so they depend on the converter writing
 * plain, uncompressed PDF text. Convert asserts exit code 0 itself, so a failed conversion fails
 * the test there and not at a later search.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MakePdfApp.Tests
{
    /// <summary>
    /// Runs the built MakePdfApp.exe as a user does, under mono with MONO_IOMAP=all, and reads the
    /// plain PDF that the converter stand-in writes.
    /// </summary>
    public class MakePdfAppTests
    {
        /// <summary>
        /// Found by swapping tests/bin for src/bin in the test's own output folder, so
        /// .../tests/bin/Debug/ becomes .../src/bin/Debug/MakePdfApp.exe; both projects must be
        /// built with the same configuration.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "MakePdfApp.exe");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets an empty folder of its own;
        /// the check that no out.pdf exists after a failed run relies on this. The folder is not
        /// removed afterwards.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        int Run(out string output, params string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so each one must be a single
            // word such as a bare file name; they resolve against dir because it is the working
            // directory.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before waiting, because a child that fills
                // the pipe would otherwise block and WaitForExit would never return.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        string Convert(string html, string config)
        {
            File.WriteAllText(Path.Combine(dir, "page.html"), "<html><body>" + html + "</body></html>");
            string output;
            if (config == null)
            {
                // Without a config the app gets exactly two arguments; with one, the config file
                // name goes third.
                Assert.Equal(0, Run(out output, "page.html", "out.pdf"));
            }
            else
            {
                File.WriteAllText(Path.Combine(dir, "config.ini"), config);
                Assert.Equal(0, Run(out output, "page.html", "out.pdf", "config.ini"));
            }
            return File.ReadAllText(Path.Combine(dir, "out.pdf"));
        }

        [Fact]
        public void ConvertsPageToA4PdfInEvaluationMode()
        {
            // "&amp;" in the source must come out as "&". With no licence key, the evaluation line
            // and the A4 portrait size of 595 by 842 points are expected.
            var pdf = Convert("<h1>Apples</h1><p>Red &amp; green.</p><h2>Pears</h2><p>Yellow ones.</p>", null);
            Assert.Contains("(Apples) Tj", pdf);
            Assert.Contains("(Red & green.) Tj", pdf);
            Assert.Contains("(Pears) Tj", pdf);
            Assert.Contains("(Yellow ones.) Tj", pdf);
            Assert.Contains("(Made by an unlicensed evaluation copy of the HTML to PDF converter) Tj", pdf);
            Assert.Contains("/MediaBox [0 0 595 842]", pdf);
        }

        [Fact]
        public void RefusesWrongArgumentsAndReportsFailedConversion()
        {
            string output;
            // One argument alone is refused with exit code 2, and the usage line is the only
            // output.
            Assert.Equal(2, Run(out output, "page.html"));
            Assert.Equal("Usage: MakePdfApp.exe html_file pdf_file [config_file]", output.Trim());

            Assert.Equal(1, Run(out output, "missing.html", "out.pdf"));
            Assert.Contains("missing.html", output);
            Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
        }

        [Fact]
        public void AppliesConfigFileOptions()
        {
            var pdf = Convert("<h1>Chapter</h1><h2>Section</h2><h3>Detail</h3>",
                "[Options]\nGenerateBookmarks=2\n[Page]\nSize=Letter\nOrientation=Landscape\nLeftMargin=72\n" +
                "[Header]\nEnabled=true\nTitle=Annual Report\nSubTitle=Draft\n" +
                "[Footer]\nEnabled=true\nTitle=Company\nPageNumberText=Page\n" +
                "[DocInfo]\nAuthor=Ann Smith\nTitle=Report 2026\nSubject=Finance\n");
            // Letter landscape turns Letter's 612 by 792 points into 792 wide and 612 high, and
            // LeftMargin=72 shows up as a text x of 72.
            Assert.Contains("/MediaBox [0 0 792 612]", pdf);
            Assert.Contains("Tf 72 ", pdf);
            Assert.Contains("(Annual Report) Tj", pdf);
            Assert.Contains("(Draft) Tj", pdf);
            Assert.Contains("(Company) Tj", pdf);
            Assert.Contains("(Page 1) Tj", pdf);
            Assert.Contains("/Author (Ann Smith) /Title (Report 2026) /Subject (Finance)", pdf);
            // GenerateBookmarks=2 is expected to bookmark h1 and h2 headings but not h3.
            Assert.Contains("/Title (Chapter) /Dest", pdf);
            Assert.Contains("/Title (Section) /Dest", pdf);
            Assert.DoesNotContain("/Title (Detail) /Dest", pdf);
        }

        [Fact]
        public void ReadsIniValuesByIniFileRules()
        {
            var pdf = Convert("<p>Body</p>",
                "[Options]\nSize=Letter\n" +
                "[Page]\nOrientation=landscape\nLeftMargin=abc\n" +
                "[Header]\nEnabled=TRUE\nTitle=Head\nRuler=\n" +
                "[Footer]\nEnabled=1\nTitle=Foot\nPageNumber=yes\nRuler=false\n");
            // Size stands under another section and "landscape" has the wrong case: A4 portrait.
            Assert.Contains("/MediaBox [0 0 595 842]", pdf);
            Assert.Contains("(Body) Tj", pdf);
            // LeftMargin=abc is expected to give a margin of 0, so body text starts at x 0.
            Assert.Contains("BT /F1 10 Tf 0 ", pdf);
            // Enabled=TRUE and Enabled=1 must each switch their section on, since both the header
            // and the footer titles are expected.
            Assert.Contains("(Head) Tj", pdf);
            // The empty Ruler keeps the header line; the footer draws none.
            Assert.Contains(" l S", pdf);
            Assert.Contains("(Foot) Tj", pdf);
            // PageNumber=yes is expected to leave the page number out.
            Assert.DoesNotContain("(Page 1) Tj", pdf);
        }
    }
}
