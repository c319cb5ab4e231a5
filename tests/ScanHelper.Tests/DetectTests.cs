/*
 * Runs the scan helper's detect and render operations on generated page photos and checks the
 * corners, flags and diagnostics it reports. Each test makes a fresh folder with Scan.Folder and
 * builds a request from key/value pairs with Scan.Request. It then reads either the result
 * dictionary from Scan.Run or the error text from Scan.Error. Corners are compared in fractions of
 * the photo's width and height, so a tolerance of 0.01 allows one percent of a side.
 */
using System.Collections.Generic;
using System.IO;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 2: corner detection, and job 4: detection feeding the render.</summary>
    public class DetectTests
    {
        [Fact]
        public void Auto_detection_with_the_model_reports_the_page_corners_and_a_source_preview()
        {
            var folder = Scan.Folder();
            var preview = Path.Combine(folder, "preview.jpg");
            // With maxEdge 600, the source preview of the 1200 × 900 page photo is halved to 600 ×
            // 450, which the last assertion checks.
            var result = Scan.Run(folder, Scan.Request("detect", Scan.PagePhoto(folder), "modelsDirectory", Scan.Models, "sourcePreview", preview, "maxEdge", 600));
            Assert.Equal(true, result["detected"]);
            Assert.Equal(false, result["needsReview"]);
            // Only the method's prefix is fixed, so any suffix added after it still passes.
            Assert.StartsWith("lc100", (string)result["cornerMethod"]);
            Assert.Equal(true, ((Dictionary<string, object>)result["detectionDiagnostics"])["modelHadCorners"]);
            Scan.Near(Scan.PageCorners, Scan.Corners(result), 0.01);
            using (var image = Cv2.ImRead(preview)) Assert.Equal(new Size(600, 450), image.Size());
        }

        [Fact]
        public void Classic_and_full_modes_need_no_model()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var classic = Scan.Run(folder, Scan.Request("detect", photo, "detectMode", "classic"));
            Assert.Equal("classic-contour", classic["cornerMethod"]);
            Assert.Equal(true, classic["detected"]);
            Scan.Near(Scan.PageCorners, Scan.Corners(classic), 0.01);
            var full = Scan.Run(folder, Scan.Request("detect", photo, "detectMode", "full"));
            Assert.Equal("full", full["cornerMethod"]);
            Assert.Equal(false, full["detected"]);
            Assert.Equal(false, full["needsReview"]);
            // Full mode returns the unit square exactly, hence the tolerance of 0.
            Scan.Near(new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) }, Scan.Corners(full), 0);
            // Auto mode without a model package fails with the code's own message.
            Assert.Contains("增强模型组件", Scan.Error(folder, Scan.Request("detect", photo)));
        }

        [Fact]
        public void Uncertain_outlines_are_offered_for_review_while_the_full_frame_is_kept()
        {
            var folder = Scan.Folder();
            // A page over 12% but under 20% of the photo is a candidate, never a reliable contour.
            var corners = new[] { new Point2f(.3f, .3f), new Point2f(.7f, .3f), new Point2f(.7f, .69f), new Point2f(.3f, .69f) };
            string photo;
            using (var page = Scan.Page(400, 390)) using (var image = Scan.Photo(page, 1000, 1000, corners)) photo = Scan.Save(image, folder, "small.png");
            var review = Scan.Run(folder, Scan.Request("detect", photo, "detectMode", "classic"));
            Assert.Equal(false, review["detected"]);
            Assert.Equal(true, review["needsReview"]);
            Scan.Near(corners, Scan.Corners(review, "candidateCorners"), 0.01);
            // The reported corners flatten to the x, y pairs of the unit square. So the whole
            // frame stays the working outline, and the outline that was found goes only to
            // candidateCorners.
            Assert.Equal(new[] { 0.0, 0, 1, 0, 1, 1, 0, 1 }, System.Linq.Enumerable.SelectMany(Scan.Corners(review), p => p));
            Assert.NotEmpty((System.Collections.ICollection)review["warnings"]);
            // Rendering that outcome keeps the whole photo (job 4).
            var output = Path.Combine(folder, "page.png");
            var render = Scan.Run(folder, Scan.Request("render", photo, "output", output, "detectMode", "classic", "shadowMode", "off"));
            // A 1000 × 1000 output, the size of the photo, shows that the render cropped nothing.
            Assert.Equal(1000, render["outputWidth"]);
            Assert.Equal(1000, render["outputHeight"]);
        }

        [Fact]
        public void A_page_too_small_for_the_model_is_retried_rotated_then_left_for_review()
        {
            var folder = Scan.Folder();
            // At 0.3 × 0.3 of a 900 × 900 photo, the page is a 270-pixel square covering 9% of the
            // area. The model yields no corners, and the result ends at the full frame with review
            // requested.
            var corners = new[] { new Point2f(.4f, .4f), new Point2f(.7f, .4f), new Point2f(.7f, .7f), new Point2f(.4f, .7f) };
            string photo;
            using (var page = Scan.Page(300, 300)) using (var image = Scan.Photo(page, 900, 900, corners)) photo = Scan.Save(image, folder, "tiny.png");
            var result = Scan.Run(folder, Scan.Request("detect", photo, "modelsDirectory", Scan.Models));
            Assert.Equal("full", result["cornerMethod"]);
            Assert.Equal(true, result["needsReview"]);
            Assert.Equal(false, ((Dictionary<string, object>)result["detectionDiagnostics"])["modelHadCorners"]);
        }

        [Fact]
        public void Render_without_corners_and_detect_with_an_output_render_the_detected_page()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            // Render gets no corners and detect gets an output path, so each call has to detect
            // and then render in one run.
            var render = Scan.Run(folder, Scan.Request("render", photo, "output", Path.Combine(folder, "render.png"), "detectMode", "classic", "shadowMode", "off"));
            var detect = Scan.Run(folder, Scan.Request("detect", photo, "output", Path.Combine(folder, "detect.png"), "detectMode", "classic", "shadowMode", "off"));
            foreach (var result in new[] { render, detect })
            {
                Assert.Equal("classic-contour", result["cornerMethod"]);
                // The page side from (0.22, 0.14) to (0.19, 0.85) of a 900-pixel-high photo.
                Assert.InRange((int)result["outputHeight"], 630, 650);
                using (var image = Cv2.ImRead((string)result["outputPath"]))
                    Assert.True(Scan.Brightness(image, new Rect(0, 0, 20, 20)) > 200, "the dark background was cut away");
            }
        }
    }
}
