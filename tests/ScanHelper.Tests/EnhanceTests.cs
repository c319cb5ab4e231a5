/*
 * Checks the enhancement stage of render through the output images and the strength, style,
 * warning and note fields it reports. ShadedPage builds a text page darkened toward its left edge.
 * Shading compares paper brightness in two 40 × 40 patches near the bottom corners, so a working
 * shadow pass shows as that gap shrinking. The shared Render helper passes full-frame corners. The
 * tests switch shadow, finish, adaptive, denoise, tone and crease settings one at a time, then
 * check the outputs and the refusals of bad values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 6: enhancement, ScanOptions.Read and ResolveAdaptiveStrength.</summary>
    public class EnhanceTests
    {
        /// <summary>A text page whose light falls from full on the right to 60% on the left.</summary>
        static string ShadedPage(string folder)
        {
            using (var page = Scan.Page(800, 900))
            using (var row = new Mat(1, page.Width, MatType.CV_32FC3))
            using (var shade = new Mat())
            using (var shaded = new Mat())
            {
                // Column x gets the factor 0.6 + 0.4·x/width in all three channels. On the
                // 800-pixel page that gives 0.6 at x = 0, 0.8 at x = 400 and just under 1 at x =
                // 799.
                for (int x = 0; x < page.Width; x++) row.Set(0, x, new Vec3f(1, 1, 1) * (float)(0.6 + 0.4 * x / page.Width));
                // Copies that single row down the page's height, so the shade is constant along
                // each column.
                Cv2.Repeat(row, page.Height, 1, shade);
                // Multiply needs both operands in the same float type, so the page is converted
                // before multiplying and brought back to 8-bit afterwards, which rounds and
                // saturates into 0–255.
                page.ConvertTo(shaded, MatType.CV_32FC3);
                Cv2.Multiply(shaded, shade, shaded);
                shaded.ConvertTo(shaded, MatType.CV_8UC3);
                return Scan.Save(shaded, folder, "shaded.png");
            }
        }

        /// <summary>
        /// The full-frame corners come first and the caller's pairs follow them.
        /// </summary>
        static Dictionary<string, object> Render(string folder, string input, params object[] pairs) => Scan.Render(folder, input, new object[] { "corners", Scan.FullFrame }.Concat(pairs).ToArray());

        /// <summary>Paper brightness near the left edge less that near the right edge, both below the text.</summary>
        static double Shading(Mat image) => Scan.Brightness(image, new Rect(image.Width - 60, image.Height - 60, 40, 40)) - Scan.Brightness(image, new Rect(20, image.Height - 60, 40, 40));

        [Fact]
        public void Natural_style_evens_out_shading_with_the_shadow_models()
        {
            var folder = Scan.Folder();
            var input = ShadedPage(folder);
            // Natural is the style reported when none is given. With a models directory, it runs
            // the model shadow pass and the finish.
            var result = Scan.Run(folder, Scan.Request("render", input, "output", Path.Combine(folder, "page.png"), "modelsDirectory", Scan.Models));
            Assert.Equal("natural", result["scanStyle"]);
            // Only the warning's leading text is matched, so the rest of the message may vary.
            Assert.Contains(Scan.Texts(result, "warnings"), w => w.StartsWith("强去阴影"));
            Assert.Equal(true, result["finishApplied"]);
            using (var before = Cv2.ImRead(input)) using (var after = Cv2.ImRead(Path.Combine(folder, "page.png")))
            {
                // The patch centers sit near x = 40 and x = 760, with factors of about 0.62 and
                // 0.98. The gap therefore exceeds 60 whenever the paper is brighter than about
                // 167, since 0.36 × 167 ≈ 60.
                Assert.True(Shading(before) > 60);
                Assert.True(Shading(after) < 15);
                // Evening out must lift the darkened left patch above 220, not pull the right side
                // down to meet it.
                Assert.True(Scan.Brightness(after, new Rect(20, after.Height - 60, 40, 40)) > 220);
            }
            // Without a model package the style fails with the code's own message.
            Assert.Contains("增强模型组件", Scan.Error(folder, Scan.Request("render", input, "output", Path.Combine(folder, "none.png"), "corners", Scan.FullFrame)));
        }

        [Fact]
        public void Local_and_preserve_shadow_modes_even_out_shading_without_models()
        {
            var folder = Scan.Folder();
            var input = ShadedPage(folder);
            // Each mode renders the same shaded input, and the mode name is passed as the
            // assertion message so a failure names it.
            foreach (var mode in new[] { "local", "preserve" })
                using (var after = Cv2.ImRead((string)Render(folder, input, "shadowMode", mode)["outputPath"]))
                    Assert.True(Shading(after) < 20, mode);
            // With the shadow, finish, adaptive and denoise passes all off, the original gap of
            // over 60 survives. This ties the drop seen above to the shadow modes.
            using (var after = Cv2.ImRead((string)Render(folder, input, "shadowMode", "off", "finishMode", "off", "adaptiveMode", "off", "denoise", "off")["outputPath"]))
                Assert.True(Shading(after) > 60);
        }

        [Fact]
        public void Each_style_fills_in_its_own_defaults()
        {
            var folder = Scan.Folder();
            string input;
            using (var page = Scan.Page(300, 320)) input = Scan.Save(page, folder, "page.png");
            // The expected base strength for each named style; photo gets 0.
            var strengths = new Dictionary<string, int> { { "natural", 90 }, { "paper", 90 }, { "text", 100 }, { "clean", 100 }, { "receipt", 35 }, { "certificate", 30 }, { "photo", 0 }, { "bw", 85 } };
            foreach (var style in strengths)
            {
                var result = Render(folder, input, "scanStyle", style.Key, "modelsDirectory", Scan.Models);
                Assert.Equal(style.Value, result["enhancementBaseStrength"]);
                using (var output = Cv2.ImRead((string)result["outputPath"], ImreadModes.Unchanged))
                {
                    // bw gives a black-and-white page; every other style keeps color.
                    Assert.Equal(style.Key == "bw" ? 1 : 3, output.Channels());
                    if (style.Key == "bw")
                        using (var middle = new Mat()) { Cv2.InRange(output, new Scalar(1), new Scalar(254), middle); Assert.Equal(0, Cv2.CountNonZero(middle)); }
                }
                // The finish runs by default for natural, paper and clean only.
                Assert.Equal(style.Key == "natural" || style.Key == "paper" || style.Key == "clean", result["finishApplied"]);
            }
            // gray gives one channel; custom takes its fidelity base from scanStyleBase, so the finish is skipped.
            using (var gray = Cv2.ImRead((string)Render(folder, input, "scanStyle", "text", "colorMode", "gray")["outputPath"], ImreadModes.Unchanged)) Assert.Equal(1, gray.Channels());
            // Even with finishMode crisp requested, the photo base decides, and a note records
            // that the finish was skipped.
            var custom = Render(folder, input, "scanStyle", "custom", "scanStyleBase", "photo", "shadowMode", "off", "finishMode", "crisp");
            Assert.Equal("custom", custom["scanStyle"]);
            Assert.Equal(false, custom["finishApplied"]);
            Assert.Contains(Scan.Texts(custom, "processingNotes"), n => n.StartsWith("清晰净白已跳过"));
        }

        [Fact]
        public void Adaptive_strength_adds_up_to_8_points_on_uneven_paper_only_when_it_may()
        {
            var folder = Scan.Folder();
            var input = ShadedPage(folder);
            // Base 70 on the shaded page with the local shadow pass must become an effective
            // 71–78.
            var adaptive = Render(folder, input, "shadowMode", "local", "strength", 70);
            Assert.Equal(70, adaptive["enhancementBaseStrength"]);
            Assert.InRange((int)adaptive["enhancementEffectiveStrength"], 71, 78);
            // From 98, the effective strength comes out at exactly 100, the top of the range.
            Assert.Equal(100, Render(folder, input, "shadowMode", "local", "strength", 98)["enhancementEffectiveStrength"]);
            // This case and the next two each remove one condition (adaptive mode, a shadow pass,
            // uneven paper), and each leaves the strength at 70.
            Assert.Equal(70, Render(folder, input, "shadowMode", "local", "strength", 70, "adaptiveMode", "off")["enhancementEffectiveStrength"]);
            Assert.Equal(70, Render(folder, input, "shadowMode", "off", "strength", 70)["enhancementEffectiveStrength"]);
            string even;
            using (var page = Scan.Page(800, 900)) even = Scan.Save(page, folder, "even.png");
            Assert.Equal(70, Render(folder, even, "shadowMode", "local", "strength", 70)["enhancementEffectiveStrength"]);
        }

        [Fact]
        public void Tone_denoise_and_crease_settings_take_effect()
        {
            var folder = Scan.Folder();
            var input = ShadedPage(folder);
            // Left reads the paper patch near the bottom-left corner of a render's output.
            double Left(Dictionary<string, object> result) { using (var image = Cv2.ImRead((string)result["outputPath"])) return Scan.Brightness(image, new Rect(20, image.Height - 60, 40, 40)); }
            // Photo style has base strength 0 in the table above. Here a brightness swing from -30
            // to +30 must move the patch by more than 80 levels.
            Assert.True(Left(Render(folder, input, "scanStyle", "photo", "brightness", 30)) > Left(Render(folder, input, "scanStyle", "photo", "brightness", -30)) + 80);
            Assert.True(Left(Render(folder, input, "scanStyle", "photo", "contrast", 30)) > Left(Render(folder, input, "scanStyle", "photo")) + 20);
            var strong = Render(folder, input, "scanStyle", "photo", "denoise", "strong");
            Assert.Contains(Scan.Texts(strong, "warnings"), w => w.StartsWith("较强去噪"));
            // The text style adds a crease note without being asked, while photo with creaseMode
            // strong adds a different note. The two are told apart by their prefixes.
            Assert.Contains(Scan.Texts(Render(folder, input, "scanStyle", "text"), "processingNotes"), n => n.StartsWith("减淡折痕："));
            Assert.Contains(Scan.Texts(Render(folder, input, "scanStyle", "photo", "creaseMode", "strong"), "processingNotes"), n => n.StartsWith("减淡折痕未启用"));
        }

        [Fact]
        public void Unknown_choices_and_out_of_range_numbers_are_refused()
        {
            var folder = Scan.Folder();
            string input;
            using (var page = Scan.Page(200, 200)) input = Scan.Save(page, folder, "page.png");
            // Pairs of key and bad value. Choices are case-sensitive, so Natural and Color fail.
            // strength refuses 12.5, 101 and -1; brightness refuses 31 and contrast -31;
            // borderWidth refuses 0.4 and 3.5 but accepts 2.5.
            var cases = new object[]
            {
                "scanStyle", "Fancy", "scanStyle", "Natural", "colorMode", "Color", "shadowMode", "strong", "denoise", "heavy",
                "creaseMode", "on", "finishMode", "soft", "dewarpMode", "on", "detectMode", "edges", "borderMode", "wide", "adaptiveMode", "yes",
                "strength", 12.5, "strength", 101, "strength", -1, "brightness", 31, "contrast", -31, "borderWidth", 0.4, "borderWidth", 3.5,
            };
            // Steps by two so that cases[i] is the key and cases[i + 1] its value; each request
            // carries one bad pair, and the error must name its key.
            for (int i = 0; i < cases.Length; i += 2)
            {
                var request = Scan.Request("render", input, "output", Path.Combine(folder, "page.png.png"), "corners", Scan.FullFrame, (string)cases[i], cases[i + 1]);
                Assert.Contains((string)cases[i], Scan.Error(folder, request));
            }
            // A custom style may not name custom as its own base, and this is refused even for a
            // detect request.
            Assert.Contains("scanStyleBase", Scan.Error(folder, Scan.Request("detect", input, "scanStyle", "custom", "scanStyleBase", "custom")));
            // Given as text, numbers still count; the base is only read for custom.
            Assert.Equal(true, Scan.Run(folder, Scan.Request("detect", input, "detectMode", "full", "strength", "40", "borderWidth", "2.5", "scanStyleBase", "unknown"))["ok"]);
        }
    }
}
