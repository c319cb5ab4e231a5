/*
 * Renders synthetically bent pages over the full frame and uses Bend to measure how far one text
 * line or table rule sags between two columns, before and after flattening. The shared Render
 * helper switches shadow and border handling off, so only the dewarp step changes the geometry.
 */
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 5: flattening curved text lines and table rules.</summary>
    public class DewarpTests
    {
        /// <summary>
        /// The caller's pairs are appended after the fixed full-frame, shadow-off and border-off
        /// defaults.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> Render(string folder, Mat page, string name, params object[] pairs) =>
            Scan.Render(folder, Scan.Save(page, folder, name + ".png"), new object[] { "corners", Scan.FullFrame, "shadowMode", "off", "borderMode", "off" }.Concat(pairs).ToArray());

        [Fact]
        public void Curved_text_lines_are_straightened()
        {
            var folder = Scan.Folder();
            using (var page = Scan.Page(1000, 1200)) using (var curved = Scan.Curve(page, 14))
            {
                var result = Render(folder, curved, "text");
                Assert.Equal(true, result["dewarpApplied"]);
                Assert.Equal("text", result["dewarpMethod"]);
                Assert.True((int)result["dewarpLineCount"] >= 10);
                // The shift comes back boxed as a decimal, so it is unboxed to decimal before
                // widening; casting the object straight to double would throw.
                Assert.InRange((double)(decimal)result["dewarpMaximumShift"], 5.0, 30.0);
                // Line 8 sits lower at 40% of the width than at 12% when bent, and level again once flattened.
                using (var output = Cv2.ImRead((string)result["outputPath"]))
                {
                    // All three measures use the same 40-row band from row 530. Comparing each
                    // with the flat page cancels out the thickness of the line itself.
                    int flat = Bend(page, 530), bent = Bend(curved, 530), straightened = Bend(output, 530);
                    Assert.True(bent - flat >= 5);
                    Assert.InRange(straightened - flat, -1, 1);
                }
                // Off, with a fidelity style, or on a flat page: nothing is resampled.
                Assert.Equal("none", Render(folder, curved, "off", "dewarpMode", "off")["dewarpMethod"]);
                Assert.Equal("none", Render(folder, curved, "photo", "scanStyle", "photo", "dewarpMode", "auto")["dewarpMethod"]);
                Assert.Equal("none", Render(folder, page, "flat")["dewarpMethod"]);
            }
        }

        [Fact]
        public void Curved_table_rules_are_straightened()
        {
            var folder = Scan.Folder();
            using (var page = Scan.Page(1000, 1200, table: true)) using (var curved = Scan.Curve(page, 12))
            {
                var result = Render(folder, curved, "table");
                Assert.Equal(true, result["dewarpApplied"]);
                Assert.Equal("table", result["dewarpMethod"]);
                Assert.True((int)result["dewarpLineCount"] >= 6);
                Assert.True((int)result["dewarpVerticalLineCount"] >= 3);
                using (var output = Cv2.ImRead((string)result["outputPath"]))
                {
                    // The band of rows 100–139 holds a rule that must sag at least 5 pixels when
                    // bent and match the flat page within one pixel after rendering.
                    Assert.True(Bend(curved, 100) - Bend(page, 100) >= 5);
                    Assert.InRange(Bend(output, 100) - Bend(page, 100), -1, 1);
                }
            }
        }

        /// <summary>How much lower the bottom of a line (or rule) in the 40 rows from top lies at 40% of the page's width than at 12%.</summary>
        static int Bend(Mat image, int top)
        {
            using (var gray = image.CvtColor(ColorConversionCodes.BGR2GRAY))
            {
                // Scans from the band's bottom row upward, and across a 60-pixel strip within each
                // row. It returns the first row holding a pixel darker than 128, or -1 if the
                // strip has none.
                int Bottom(int left)
                {
                    for (int y = top + 39; y >= top; y--) for (int x = left; x < left + 60; x++) if (gray.At<byte>(y, x) < 128) return y;
                    return -1;
                }
                // For a 1000-pixel width, the strips start at columns 400 and 125; a positive
                // result means the line sits lower at the 40% strip.
                return Bottom(gray.Cols * 2 / 5) - Bottom(gray.Cols / 8);
            }
        }
    }
}
