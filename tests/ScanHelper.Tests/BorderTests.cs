/*
 * Each test renders a synthetic page photo through the shared Scan helpers with shadow removal
 * turned off, then checks border cleanup by averaging brightness in edge strips of the output and
 * by matching the start of the processing notes it returns. Model mode gets corners set just
 * outside the page, so a background rim lies inside the crop, and is compared with the same render
 * at borderMode off. Light and smart modes get a page with dark paint along its edges and a
 * full-frame crop.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 7: border cleanup (light, smart and model) and the cleanup mask preview.</summary>
    public class BorderTests
    {
        /// <summary>Corners moved outward from the page's own by the given share of the photo.</summary>
        static double[][] Outside(double margin)
        {
            // The sign pairs assume corners run top-left, top-right, bottom-right, bottom-left;
            // with margin 0.012 the top-left corner moves 0.012 left and 0.012 up.
            var signs = new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
            return Scan.PageCorners.Select((p, i) => new[] { p.X + signs[i][0] * margin, p.Y + signs[i][1] * margin }).ToArray();
        }

        /// <summary>
        /// Puts shadowMode off ahead of the caller's pairs in every request these tests send
        /// through this helper.
        /// </summary>
        static Dictionary<string, object> Render(string folder, string input, params object[] pairs) => Scan.Render(folder, input, new object[] { "shadowMode", "off" }.Concat(pairs).ToArray());

        /// <summary>Darkest 8-pixel-wide strip along the left, top, right and bottom edges.</summary>
        static double DarkestRim(Mat image)
        {
            // Taking the minimum over all four strips means a single dark edge is enough to fail a
            // check above 200.
            return new[] { new Rect(0, 0, 8, image.Height), new Rect(0, 0, image.Width, 8), new Rect(image.Width - 8, 0, 8, image.Height), new Rect(0, image.Height - 8, image.Width, 8) }.Min(r => Scan.Brightness(image, r));
        }

        [Fact]
        public void Model_border_mode_clears_the_background_rim_and_shows_it_in_red()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder, "photo.png");
            var preview = Path.Combine(folder, "mask.png");
            // Corners 1.2% outside the page leave a thin background rim in the crop; one models
            // folder serves as both the runtime folder and the mask folder.
            var result = Render(folder, photo, "corners", Outside(0.012), "borderMode", "model", "modelsDirectory", Scan.Models, "maskModelsDirectory", Scan.Models, "maskPreview", preview);
            Assert.Equal(preview, result["maskPreviewPath"]);
            Assert.Contains(Scan.Texts(result, "processingNotes"), n => n.StartsWith("原照分割（实验）"));
            using (var output = Cv2.ImRead((string)result["outputPath"])) Assert.True(DarkestRim(output) > 200);
            using (var mask = Cv2.ImRead(preview))
            using (var red = new Mat())
            {
                // Removed pixels: 35% of the page plus 65% of (35,35,255).
                Cv2.InRange(mask, new Scalar(0, 0, 150), new Scalar(130, 130, 255), red);
                // The left strip is 6 columns wide, so more than Height*3 red pixels means more
                // than half of it is marked as removed.
                using (var rim = new Mat(red, new Rect(0, 0, 6, red.Height))) Assert.True(Cv2.CountNonZero(rim) > red.Height * 3);
                // The middle half of the preview must have no red at all, so the mask never
                // removed page interior.
                using (var centre = new Mat(red, new Rect(red.Width / 4, red.Height / 4, red.Width / 2, red.Height / 2))) Assert.Equal(0, Cv2.CountNonZero(centre));
            }
            // The same crop with cleanup off keeps a dark rim, which shows that the brightness
            // checked above comes from the model mode.
            using (var plain = Cv2.ImRead((string)Render(folder, photo, "corners", Outside(0.012), "borderMode", "off")["outputPath"])) Assert.True(DarkestRim(plain) < 150);
        }

        [Fact]
        public void Model_border_mode_stops_where_the_mask_would_cut_into_the_page_and_needs_its_folder()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder, "photo.png");
            // An 8% margin puts far more background in the crop, and the expected note reports
            // that the model kept too little paper.
            var wide = Render(folder, photo, "corners", Outside(0.08), "borderMode", "model", "modelsDirectory", Scan.Models, "maskModelsDirectory", Scan.Models);
            Assert.Contains(Scan.Texts(wide, "processingNotes"), n => n.StartsWith("原照分割：模型保留的纸面不足"));
            // Leaving out maskModelsDirectory must fail with the message that SegmentPaper throws
            // when no mask folder is given.
            Assert.Contains("原照纸张分割模型未配置", Scan.Error(folder, Scan.Request("render", photo, "output", Path.Combine(folder, "page.png"), "corners", Outside(0.01), "shadowMode", "off", "borderMode", "model", "modelsDirectory", Scan.Models)));
        }

        [Fact]
        public void Light_and_smart_modes_paint_over_dark_residue_along_an_edge()
        {
            var folder = Scan.Folder();
            string input;
            using (var page = Scan.Page(800, 1000))
            {
                // A dark strip 12 pixels wide along the left edge: background left in the crop.
                using (var strip = page.ColRange(0, 12)) strip.SetTo(new Scalar(60, 64, 70));
                input = Scan.Save(page, folder, "residue.png");
            }
            foreach (var mode in new[] { "light", "smart" })
            {
                // Full-frame corners keep the whole image, so the strip stays at the left edge;
                // borderWidth 2 lies inside the 0.5 to 3 range that ScanOptions accepts.
                var result = Render(folder, input, "corners", Scan.FullFrame, "borderMode", mode, "borderWidth", 2, "maskPreview", Path.Combine(folder, mode + "-mask.png"));
                // The mode name is passed as the assertion message, so a failure shows which loop
                // pass broke.
                using (var output = Cv2.ImRead((string)result["outputPath"])) Assert.True(Scan.Brightness(output, new Rect(0, 0, 12, 1000)) > 200, mode);
                Assert.Contains(Scan.Texts(result, "processingNotes"), n => n.StartsWith(mode == "light" ? "轻度去残边：仅清理" : "智能清边：左侧已清理"));
            }
            // Fidelity styles keep every edge in smart mode; light mode needs white paper.
            Assert.Contains(Scan.Texts(Render(folder, input, "corners", Scan.FullFrame, "borderMode", "smart", "scanStyle", "photo"), "processingNotes"), n => n.StartsWith("智能清边：照片、证书保真"));
            // A plain gray 120 image has no white paper, so light mode declines to clean it.
            using (var gray = new Mat(600, 600, MatType.CV_8UC3, Scalar.All(120)))
                Assert.Contains(Scan.Texts(Render(folder, Scan.Save(gray, folder, "gray.png"), "corners", Scan.FullFrame, "borderMode", "light"), "processingNotes"), n => n.StartsWith("轻度去残边：白纸证据不足"));
        }

        [Fact]
        public void Light_mode_keeps_residue_too_large_to_be_a_rim()
        {
            var folder = Scan.Folder();
            string input;
            using (var page = Scan.Page(800, 1000))
            {
                // Dark over each edge's whole band: more than the 8% of the page that light mode may clear.
                Cv2.Rectangle(page, new Rect(0, 0, 800, 1000), new Scalar(60, 64, 70), 60);
                input = Scan.Save(page, folder, "frame.png");
            }
            // Width 3 is the largest value ScanOptions accepts.
            var result = Render(folder, input, "corners", Scan.FullFrame, "borderMode", "light", "borderWidth", 3);
            Assert.Contains(Scan.Texts(result, "processingNotes"), n => n.StartsWith("轻度去残边：候选区域较大"));
            // The left 6 columns staying below 120 shows that the frame was left in place.
            using (var output = Cv2.ImRead((string)result["outputPath"])) Assert.True(Scan.Brightness(output, new Rect(0, 0, 6, 1000)) < 120);
        }
    }
}
