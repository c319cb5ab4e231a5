/*
 * Checks how input photos are decoded, turned upright and size-checked, running detect in full
 * mode so no page detection is involved. Loads asks for a source preview next to the input. It
 * compares the preview pixel by pixel with the image the test expects and checks the reported
 * width and height against it. Refusals are checked through the error text: unreadable files, a
 * 15-pixel side, oversized dimensions and a file over 150 MB.
 */
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 8: LoadOrientedImage and ValidateImageDimensions.</summary>
    public class LoadingTests
    {
        /// <summary>
        /// Full mode reports the whole frame, so only loading and its size checks come into play.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> Detect(string folder, string input) => Scan.Run(folder, Scan.Request("detect", input, "detectMode", "full"));

        /// <summary>The photo as the program reads it, through its source preview, differs little from what was saved.</summary>
        static void Loads(string folder, string input, Mat expected)
        {
            // Appending .png gives the preview a name beside the input with a PNG extension.
            var preview = input + ".png";
            var result = Scan.Run(folder, Scan.Request("detect", input, "detectMode", "full", "sourcePreview", preview));
            Assert.Equal(expected.Width, result["width"]);
            Assert.Equal(expected.Height, result["height"]);
            using (var loaded = Cv2.ImRead(preview)) using (var difference = new Mat())
            {
                Cv2.Absdiff(loaded, expected, difference);
                var mean = Cv2.Mean(difference);
                // The three channel means of the absolute difference must sum to less than 12.
                // That leaves room for JPEG loss and GIF's 256-color palette while still catching
                // a turned page or swapped channels.
                Assert.True(mean.Val0 + mean.Val1 + mean.Val2 < 12, input);
            }
        }

        [Fact]
        public void Jpeg_png_bmp_and_gif_photos_load()
        {
            var folder = Scan.Folder();
            using (var page = Scan.Page(320, 240))
            {
                // A red quarter, so that lost color or a turned page shows.
                Cv2.Rectangle(page, new Rect(0, 0, 160, 120), new Scalar(40, 40, 200), -1);
                // Each format is written by OpenCV from the extension, and the unchanged page Mat
                // is the expected image.
                foreach (var name in new[] { "page.jpg", "page.png", "page.bmp" }) Loads(folder, Scan.Save(page, folder, name), page);
                var gif = Path.Combine(folder, "page.gif");
                // The GIF is made by encoding the page as PNG in memory and having System.Drawing
                // save that bitmap as GIF.
                using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(page.ToBytes(".png")))) bitmap.Save(gif, System.Drawing.Imaging.ImageFormat.Gif);
                Loads(folder, gif, page);
            }
            File.WriteAllText(Path.Combine(folder, "text.png"), "not an image");
            // Text saved under a .png name must produce a non-empty error.
            Assert.NotEmpty(Scan.Error(folder, Scan.Request("detect", Path.Combine(folder, "text.png"), "detectMode", "full")));
        }

        /// <summary>A JPEG whose EXIF block, in the given byte order, holds only the orientation tag.</summary>
        static string WithOrientation(Mat page, string path, int orientation, bool bigEndian)
        {
            byte o = (byte)orientation;
            var tiff = bigEndian
                ? new byte[] { 0x4D, 0x4D, 0, 0x2A, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, o, 0, 0, 0, 0, 0, 0 }
                : new byte[] { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, o, 0, 0, 0, 0, 0, 0, 0 };
            var jpeg = page.ToBytes(".jpg");
            // The segment's first length byte is 0 and its second is 8 + tiff.Length, so that sum
            // must fit in one byte.
            var exif = new byte[] { 0xFF, 0xE1, 0, (byte)(8 + tiff.Length), 0x45, 0x78, 0x69, 0x66, 0, 0 };
            // The segment is spliced in after the JPEG's first two bytes, ahead of every segment
            // the encoder wrote.
            File.WriteAllBytes(path, jpeg.Take(2).Concat(exif).Concat(tiff).Concat(jpeg.Skip(2)).ToArray());
            return path;
        }

        [Fact]
        public void Exif_orientation_turns_the_photo_upright()
        {
            var folder = Scan.Folder();
            using (var page = Scan.Page(320, 240))
            using (var clockwise = new Mat()) using (var counterclockwise = new Mat())
            {
                Cv2.Rectangle(page, new Rect(0, 0, 160, 120), new Scalar(40, 40, 200), -1);
                // The expected images are the same page turned by OpenCV, so each preview must
                // match them within the tolerance Loads allows.
                Cv2.Rotate(page, clockwise, RotateFlags.Rotate90Clockwise);
                Cv2.Rotate(page, counterclockwise, RotateFlags.Rotate90Counterclockwise);
                // Phones write either byte order; 6 asks for a clockwise turn, 8 for the other way.
                Loads(folder, WithOrientation(page, Path.Combine(folder, "motorola.jpg"), 6, true), clockwise);
                Loads(folder, WithOrientation(page, Path.Combine(folder, "intel.jpg"), 8, false), counterclockwise);
            }
        }

        [Fact]
        public void Transparent_areas_become_white()
        {
            var folder = Scan.Folder();
            string input;
            using (var image = new Mat(200, 200, MatType.CV_8UC4, new Scalar(50, 50, 50, 255)))
            {
                // The sub-Mat shares the image's pixels, so clearing it to all zeros makes the
                // left half fully transparent.
                using (var left = new Mat(image, new Rect(0, 0, 100, 200))) left.SetTo(new Scalar(0, 0, 0, 0));
                input = Scan.Save(image, folder, "alpha.png");
            }
            // Photo style is used so that the opaque half's gray of 50 can be checked to stay
            // within 45–55.
            var result = Scan.Run(folder, Scan.Request("render", input, "output", Path.Combine(folder, "out.png"), "corners", Scan.FullFrame, "scanStyle", "photo"));
            using (var output = Cv2.ImRead((string)result["outputPath"]))
            {
                Assert.True(Scan.Brightness(output, new Rect(10, 10, 80, 180)) > 250);
                Assert.InRange(Scan.Brightness(output, new Rect(110, 10, 80, 180)), 45, 55);
            }
        }

        [Fact]
        public void Photos_too_small_too_large_or_too_heavy_are_refused()
        {
            var folder = Scan.Folder();
            // Writes a single-channel image of gray 200 at the given size.
            string Save(int width, int height, string name) { using (var image = new Mat(height, width, MatType.CV_8UC1, Scalar.All(200))) return Scan.Save(image, folder, name); }
            // 16 × 16 passes, while the next case, 15 × 400, is refused.
            Assert.Equal(16, Detect(folder, Save(16, 16, "smallest.png"))["width"]);
            Assert.Contains("过小", Scan.Error(folder, Scan.Request("detect", Save(15, 400, "narrow.png"), "detectMode", "full")));
            Assert.Contains("尺寸限制", Scan.Error(folder, Scan.Request("detect", Save(20001, 16, "wide.png"), "detectMode", "full")));
            // 10000 × 5001 is 50,010,000 pixels with neither side reaching 20001, so this case is
            // refused for its area.
            Assert.Contains("尺寸限制", Scan.Error(folder, Scan.Request("detect", Save(10000, 5001, "many.png"), "detectMode", "full")));
            var heavy = Path.Combine(folder, "heavy.png");
            // SetLength makes a file of 150 MiB plus one byte, so the size alone trips the limit.
            using (var file = File.Create(heavy)) file.SetLength(150L * 1024 * 1024 + 1);
            Assert.Contains("150 MB", Scan.Error(folder, Scan.Request("detect", heavy, "detectMode", "full")));
        }
    }
}
