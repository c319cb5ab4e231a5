/*
 * Runs the helper's entry point with request and result paths and checks the exit codes and which
 * files get written. Scan.Start returns the exit code for a given argument list. The other calls
 * go through Scan.Run and Scan.Error, which read the result file back. The tests also check that
 * an existing result, an existing output image and the request file itself are left unchanged.
 */
using System.IO;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 1: the command-line contract of Program.Main, FullPath and WriteAtomic.</summary>
    public class ProgramTests
    {
        [Fact]
        public void Writes_ok_result_and_exits_0_or_writes_error_and_exits_1()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var result = Scan.Run(folder, Scan.Request("detect", photo, "detectMode", "classic"));
            Assert.Equal(true, result["ok"]);
            // The page photo is 1200 pixels wide.
            Assert.Equal(1200, result["width"]);
            Assert.Contains("不受支持", Scan.Error(folder, Scan.Request("detect", photo, "scanStyle", "Fancy")));
        }

        [Fact]
        public void Wrong_argument_count_or_relative_request_path_writes_no_file()
        {
            var folder = Scan.Folder();
            var request = Path.Combine(folder, "request.json");
            // A valid request file exists, so each refusal below comes from the arguments alone.
            File.WriteAllText(request, "{\"operation\":\"detect\"}");
            var result = Path.Combine(folder, "result.json");
            // One argument, then three, then a relative request path: each exits 1 without
            // creating the result file.
            Assert.Equal(1, Scan.Start(request));
            Assert.Equal(1, Scan.Start(request, result, result + "2"));
            Assert.Equal(1, Scan.Start("request.json", result));
            Assert.False(File.Exists(result));
            // A relative result path is rejected too, once the request path is good.
            Assert.Equal(1, Scan.Start(request, "result.json"));
            // The wildcard also covers the result.json2 name from the three-argument call.
            Assert.Empty(Directory.GetFiles(folder, "result*"));
        }

        [Fact]
        public void Bad_request_files_give_error_results()
        {
            var folder = Scan.Folder();
            var request = Path.Combine(folder, "request.json");
            var result = Path.Combine(folder, "result.json");
            // Missing, empty ("null") and over 1 MiB: each an error result.
            foreach (var content in new[] { null, "null", "{\"operation\":\"" + new string('x', 1024 * 1024) + "\"}" })
            {
                // Both files are deleted on each pass, so the missing case truly lacks a request
                // and every result is freshly written.
                File.Delete(request); File.Delete(result);
                if (content != null) File.WriteAllText(request, content);
                Assert.Equal(1, Scan.Start(request, result));
                Assert.Contains("\"ok\":false", File.ReadAllText(result));
            }
            // The same path for request and result is refused, and the request is left as it was.
            File.WriteAllText(request, "{}");
            Assert.Equal(1, Scan.Start(request, request));
            Assert.Equal("{}", File.ReadAllText(request));
        }

        [Fact]
        public void Existing_files_are_never_overwritten()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var request = Path.Combine(folder, "request.json");
            var result = Path.Combine(folder, "result.json");
            // Backslashes in the photo path are doubled so the path stays a valid JSON string.
            File.WriteAllText(request, "{\"operation\":\"detect\",\"detectMode\":\"full\",\"input\":\"" + photo.Replace("\\", "\\\\") + "\"}");
            File.WriteAllText(result, "earlier");
            // A good request still exits 1 because the result file already exists.
            Assert.Equal(1, Scan.Start(request, result));
            Assert.Equal("earlier", File.ReadAllText(result));
            // An existing output image is kept as well; the error goes to the result file.
            var output = Path.Combine(folder, "page.png");
            File.WriteAllText(output, "earlier");
            Assert.Contains("未覆盖", Scan.Error(folder, Scan.Request("render", photo, "output", output, "corners", Scan.FullFrame, "shadowMode", "off")));
            Assert.Equal("earlier", File.ReadAllText(output));
            // No .scan-* files may remain in the folder after the refusal.
            Assert.Empty(Directory.GetFiles(folder, ".scan-*"));
        }
    }
}
