/*
 * Test helpers that run the built ScanHelper program as a separate mono process and synthesise
 * input photos with OpenCV. A request dictionary is serialized to a JSON file in a per-test
 * folder, and the program is started with the request and result paths as arguments. The helpers
 * then assert its exit code and read the result JSON back as a dictionary. Page, Photo and Curve
 * draw a synthetic page, warp it into a photo at given normalised corners and bend it, and Save
 * writes the image to disk as program input. The static constructor wipes the shared temp root
 * once, before any test folder is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using OpenCvSharp;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>
    /// Runs the built ScanHelper.exe under Mono as a user does, and draws the photos it is given.
    /// </summary>
    internal static class Scan
    {
        /// <summary>
        /// The program path comes from an assembly metadata attribute keyed ScanHelperProgram;
        /// First throws if that attribute is absent, which fails type initialisation of Scan.
        /// </summary>
        internal static readonly string Program = typeof(Scan).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ScanHelperProgram").Value;
        internal static readonly string Models = Path.Combine(Path.GetDirectoryName(Program), "scan-models");
        /// <summary>
        /// Normalised corners in the order top-left, top-right, bottom-right, bottom-left, covering
        /// the whole image.
        /// </summary>
        internal static readonly double[][] FullFrame = { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 1, 1 }, new double[] { 0, 1 } };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Each test works in a folder of its own below Root; a run clears the folders of the run before.</summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "scan-helper-tests");

        static Scan()
        {
            // Runs once before the first use of Scan, so folders created later in the same run are
            // kept.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        internal static string Folder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static int Start(params string[] arguments)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay one argument;
            // only standard error is redirected.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Program }.Concat(arguments).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = System.Diagnostics.Process.Start(info))
            {
                // Standard error is read to the end before WaitForExit so a full pipe cannot block
                // the child; its text is discarded.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Writes the request, runs the program and returns the result file's JSON.</summary>
        internal static Dictionary<string, object> Run(string folder, object request, int exitCode = 0)
        {
            // A fresh GUID name per call means several runs in one folder never share request or
            // result files.
            string requestPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"), resultPath = requestPath + ".result.json";
            File.WriteAllText(requestPath, Json.Serialize(request));
            // The exit code is asserted before the result file is read; Error passes 1 and Run
            // defaults to 0.
            Assert.Equal(exitCode, Start(requestPath, resultPath));
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(resultPath));
        }

        internal static string Error(string folder, object request)
        {
            var result = Run(folder, request, 1);
            Assert.Equal(false, result["ok"]);
            return (string)result["error"];
        }

        internal static Dictionary<string, object> Request(string operation, string input, params object[] pairs)
        {
            var request = new Dictionary<string, object> { { "schemaVersion", 1 }, { "operation", operation }, { "input", input } };
            for (int i = 0; i < pairs.Length; i += 2) request[(string)pairs[i]] = pairs[i + 1];
            return request;
        }

        /// <summary>Renders input to a new PNG in folder, with the request fields given in pairs.</summary>
        internal static Dictionary<string, object> Render(string folder, string input, params object[] pairs)
        {
            // The generated output pair comes first, so an output pair supplied by the caller
            // overrides it.
            return Run(folder, Request("render", input, new object[] { "output", Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png") }.Concat(pairs).ToArray()));
        }

        internal static double[][] Corners(Dictionary<string, object> result, string key = "corners")
        {
            return ((System.Collections.IEnumerable)result[key]).Cast<System.Collections.IEnumerable>().Select(p => p.Cast<object>().Select(Convert.ToDouble).ToArray()).ToArray();
        }

        internal static string[] Texts(Dictionary<string, object> result, string key)
        {
            return ((System.Collections.IEnumerable)result[key]).Cast<string>().ToArray();
        }

        internal static void Near(Point2f[] expected, double[][] actual, double tolerance)
        {
            // Checks exactly four corners; with expected X 0.22 and tolerance 0.02, any X from
            // 0.20 to 0.24 passes.
            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(actual[i][0], expected[i].X - tolerance, expected[i].X + tolerance);
                Assert.InRange(actual[i][1], expected[i].Y - tolerance, expected[i].Y + tolerance);
            }
        }

        /// <summary>A light page with dark text lines, or with a ruled table.</summary>
        internal static Mat Page(int width, int height, bool table = false)
        {
            // The fill colour is given in BGR order, a slightly warm light grey.
            var page = new Mat(height, width, MatType.CV_8UC3, new Scalar(236, 240, 242));
            if (table)
            {
                // Rows every tenth of the height and columns every 10/48 of the width from 1/12 to
                // 11/12; for width 1200 the columns fall at 100, 350, 600, 850 and 1100.
                for (int y = height / 10; y <= height * 9 / 10; y += height / 10) Cv2.Line(page, new Point(width / 12, y), new Point(width * 11 / 12, y), Scalar.All(40), 3);
                for (int x = width / 12; x <= width * 11 / 12; x += width * 10 / 48) Cv2.Line(page, new Point(x, height / 10), new Point(x, height * 9 / 10), Scalar.All(40), 3);
                return page;
            }
            // Text lines are 56 pixels apart between 1/8 and 7/8 of the height, with font scale
            // growing with width (700 / 900 ≈ 0.78 for the standard page).
            for (int y = height / 8, line = 1; y < height * 7 / 8; y += 56, line++)
                Cv2.PutText(page, "LINE " + line + " OF A SCANNED PAGE", new Point(width / 12, y), HersheyFonts.HersheySimplex, width / 900.0, Scalar.All(30), 2, LineTypes.AntiAlias);
            return page;
        }

        /// <summary>Warps the page onto a darker background so that its corners land on the normalised corners.</summary>
        internal static Mat Photo(Mat page, int width, int height, Point2f[] corners, double background = 70)
        {
            var photo = new Mat(height, width, MatType.CV_8UC3, new Scalar(background, background + 4, background + 10));
            // Page corners are listed in the same order as the normalised corners, so page corner
            // i maps to corners[i].
            var source = new[] { new Point2f(0, 0), new Point2f(page.Width - 1, 0), new Point2f(page.Width - 1, page.Height - 1), new Point2f(0, page.Height - 1) };
            // Normalised corners are scaled by width - 1 and height - 1, so 1 lands on the last
            // pixel; for example 0.76 × 1199 ≈ 911.
            using (var transform = Cv2.GetPerspectiveTransform(source, corners.Select(p => new Point2f(p.X * (width - 1), p.Y * (height - 1))).ToArray()))
                Cv2.WarpPerspective(page, photo, transform, photo.Size(), InterpolationFlags.Linear, BorderTypes.Transparent);
            return photo;
        }

        /// <summary>Bends the page: each column moves down by amplitude × sin(π x / width), as a curved book page.</summary>
        internal static Mat Curve(Mat page, double amplitude)
        {
            using (var mapX = new Mat(page.Rows, page.Cols, MatType.CV_32FC1))
            using (var mapY = new Mat(page.Rows, page.Cols, MatType.CV_32FC1))
            {
                for (int y = 0; y < page.Rows; y++)
                    for (int x = 0; x < page.Cols; x++)
                    {
                        mapX.Set(y, x, (float)x);
                        // Remap samples source row y minus amplitude·sin, so content moves down by
                        // the full amplitude at the centre column and not at x = 0; Replicate
                        // fills rows pulled from above the top edge.
                        mapY.Set(y, x, (float)(y - amplitude * Math.Sin(Math.PI * x / page.Cols)));
                    }
                var curved = new Mat();
                Cv2.Remap(page, curved, mapX, mapY, InterpolationFlags.Linear, BorderTypes.Replicate);
                return curved;
            }
        }

        internal static string Save(Mat image, string folder, string name)
        {
            var path = Path.Combine(folder, name);
            // ImWrite chooses the format from the file extension; a false return fails the test.
            Assert.True(Cv2.ImWrite(path, image));
            return path;
        }

        /// <summary>The standard test photo: a 1200 × 900 JPEG of a text page seen at an angle.</summary>
        internal static readonly Point2f[] PageCorners = { new Point2f(.22f, .14f), new Point2f(.76f, .18f), new Point2f(.79f, .88f), new Point2f(.19f, .85f) };

        internal static string PagePhoto(string folder, string name = "photo.jpg")
        {
            // A 700 × 900 text page warped into a 1200 × 900 photo at PageCorners on the default
            // background of 70.
            using (var page = Page(700, 900))
            using (var photo = Photo(page, 1200, 900, PageCorners))
                return Save(photo, folder, name);
        }

        internal static double Brightness(Mat image, Rect area)
        {
            // Val0 is the mean of the first channel only, blue for a BGR image; the sub-Mat views
            // the image's data over area.
            using (var part = new Mat(image, area)) return Cv2.Mean(part).Val0;
        }
    }
}
