/*
 * Renders the standard page photo with corners the test already knows, then checks the
 * straightened output's size, format, margins and orientation. It also sends malformed corner sets
 * that must be refused. Corners converts Scan.PageCorners into the [x, y] fraction arrays a
 * request expects, so the outputs can be compared with the geometry the photo was built with.
 */
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 3: rendering with manual corners, and the rules of ReadCorners and ValidateCorners.</summary>
    public class RenderTests
    {
        static readonly double[][] Corners = Scan.PageCorners.Select(p => new double[] { p.X, p.Y }).ToArray();

        [Fact]
        public void Manual_corners_give_the_straightened_page_as_png_and_jpeg()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            foreach (var name in new[] { "page.png", "page.jpeg" })
            {
                var output = Path.Combine(folder, name);
                var result = Scan.Run(folder, Scan.Request("render", photo, "output", output, "corners", Corners, "scanStyle", "text"));
                Assert.Equal("manual", result["cornerMethod"]);
                Assert.Equal(output, result["outputPath"]);
                // Width: the longer of the top side (649 pixels) and the bottom side (720), plus one.
                Assert.InRange((int)result["outputWidth"], 715, 725);
                using (var image = Cv2.ImRead(output))
                {
                    Assert.Equal((int)result["outputWidth"], image.Width);
                    Assert.Equal((int)result["outputHeight"], image.Height);
                    // No background is left in the corners, and the text is still dark.
                    foreach (var corner in new[] { new Point(0, 0), new Point(image.Width - 16, 0), new Point(0, image.Height - 16), new Point(image.Width - 16, image.Height - 16) })
                        Assert.True(Scan.Brightness(image, new Rect(corner, new Size(16, 16))) > 200);
                    // The lines start at the left margin and end before the right third: not mirrored.
                    using (var gray = image.CvtColor(ColorConversionCodes.BGR2GRAY)) using (var dark = gray.Threshold(99, 255, ThresholdTypes.BinaryInv))
                    using (var left = new Mat(dark, new Rect(0, 0, dark.Width / 3, dark.Height))) using (var right = new Mat(dark, new Rect(dark.Width * 2 / 3, 0, dark.Width - dark.Width * 2 / 3, dark.Height)))
                        Assert.True(Cv2.CountNonZero(left) > 2000 && Cv2.CountNonZero(right) < Cv2.CountNonZero(left) / 4);
                }
            }
            // The .jpeg extension selects JPEG, whose files begin with the bytes FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(folder, "page.jpeg")).Take(2));
        }

        [Fact]
        public void MaxEdge_shrinks_the_saved_page_and_jpegQuality_sets_its_size()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var small = Scan.Run(folder, Scan.Request("render", photo, "output", Path.Combine(folder, "small.jpg"), "corners", Corners, "scanStyle", "text", "maxEdge", 256, "jpegQuality", 40));
            var large = Scan.Run(folder, Scan.Request("render", photo, "output", Path.Combine(folder, "large.jpg"), "corners", Corners, "scanStyle", "text", "maxEdge", 256, "jpegQuality", 100));
            // maxEdge 256 makes the longer output side exactly 256, while fullOutputHeight still
            // reports the unscaled height of over 600.
            Assert.Equal(256, System.Math.Max((int)small["outputWidth"], (int)small["outputHeight"]));
            Assert.True((int)small["fullOutputHeight"] > 600);
            // The two renders differ only in quality, and quality 40 must give the smaller file.
            Assert.True(new FileInfo(Path.Combine(folder, "small.jpg")).Length < new FileInfo(Path.Combine(folder, "large.jpg")).Length);
        }

        [Fact]
        public void Corners_that_are_crossed_concave_too_small_outside_or_malformed_are_refused()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var output = Path.Combine(folder, "page.png");
            // Each case breaks one rule. The order must run clockwise on screen, with no crossing
            // and no dent. The outline must cover enough of the photo (the small square is 0.05 ×
            // 0.05 = 0.0025 of it) and stay within 0–1. Corners must be four [x, y] pairs sent as
            // an array, not a string.
            var cases = new object[]
            {
                new[] { new[] { .1, .1 }, new[] { .9, .1 }, new[] { .1, .9 }, new[] { .9, .9 } },     // crossed
                new[] { new[] { .1, .9 }, new[] { .9, .9 }, new[] { .9, .1 }, new[] { .1, .1 } },     // counter-clockwise
                new[] { new[] { .1, .1 }, new[] { .9, .1 }, new[] { .5, .3 }, new[] { .1, .9 } },     // concave
                new[] { new[] { .5, .5 }, new[] { .55, .5 }, new[] { .55, .55 }, new[] { .5, .55 } }, // 0.25% of the photo
                new[] { new[] { -.1, .1 }, new[] { .9, .1 }, new[] { .9, .9 }, new[] { .1, .9 } },    // outside
                new[] { new[] { .1, .1 }, new[] { .9, .1 }, new[] { .9, .9 } },                       // three
                new object[] { new[] { .1, .1 }, new[] { .9, .1 }, new[] { .9, .9 }, new[] { .1 } },  // one coordinate
                "0.1,0.1,0.9,0.9",
            };
            foreach (var corners in cases)
                Assert.NotEmpty(Scan.Error(folder, Scan.Request("render", photo, "output", output, "corners", corners, "shadowMode", "off")));
            // No refused case may leave a file at the output path.
            Assert.False(File.Exists(output));
        }
    }
}
