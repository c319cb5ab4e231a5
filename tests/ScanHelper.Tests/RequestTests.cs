/*
 * Drives the built helper end to end with hand-built JSON requests. Each malformed field is
 * rejected with exit code 1 and an error text containing the expected fragment, while a request
 * with schemaVersion removed still succeeds. Each request is a dictionary from Scan.Request whose
 * fields are overridden or removed before Scan.Run or Scan.Error writes it and starts the program.
 */
using System.IO;
using Xunit;

namespace PdfWorkbench.ScanHelper.Tests
{
    /// <summary>Job 9: request validation in Execute, OptionalOutput and Integer.</summary>
    public class RequestTests
    {
        [Fact]
        public void A_request_needs_schema_1_a_known_operation_and_an_existing_absolute_input()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            var request = Scan.Request("detect", photo, "detectMode", "full");
            // With schemaVersion removed the request still succeeds, so a missing version is
            // accepted; only a present value that is not the integer 1 fails, as the 2 and 1.5
            // cases below show.
            request.Remove("schemaVersion");
            Assert.Equal(true, Scan.Run(folder, request)["ok"]);
            Assert.Contains("版本", Scan.Error(folder, Scan.Request("detect", photo, "schemaVersion", 2)));
            Assert.Contains("schemaVersion", Scan.Error(folder, Scan.Request("detect", photo, "schemaVersion", 1.5)));
            Assert.Contains("扫描操作", Scan.Error(folder, Scan.Request("scan", photo)));
            // Operation names are matched case-sensitively: an upper-cased Detect is rejected just
            // like the unknown name scan.
            Assert.Contains("扫描操作", Scan.Error(folder, Scan.Request("Detect", photo)));
            Assert.Contains("绝对", Scan.Error(folder, Scan.Request("detect", "photo.jpg")));
            Assert.Contains("找不到", Scan.Error(folder, Scan.Request("detect", Path.Combine(folder, "missing.jpg"))));
        }

        [Fact]
        public void Output_paths_must_be_distinct_images_of_the_right_kind()
        {
            var folder = Scan.Folder();
            var photo = Scan.PagePhoto(folder);
            // Starts from a render request with full-frame corners and shadows off, then applies
            // name/value pairs in order, so a later pair overwrites an earlier one or a default
            // field.
            string Error(params object[] pairs)
            {
                var request = Scan.Request("render", photo, "corners", Scan.FullFrame, "shadowMode", "off");
                for (int i = 0; i < pairs.Length; i += 2) request[(string)pairs[i]] = pairs[i + 1];
                return Scan.Error(folder, request);
            }
            string png = Path.Combine(folder, "page.png"), mask = Path.Combine(folder, "mask.png");
            Assert.Contains("缺少输出路径", Error());
            Assert.Contains("缺少输出路径", Error("output", " "));
            Assert.Contains("覆盖原图片", Error("output", photo));
            // Comparison with the input path ignores case: an upper-cased copy of the input path
            // still counts as overwriting the source photo.
            Assert.Contains("覆盖原图片", Error("output", photo.ToUpperInvariant()));
            Assert.Contains("覆盖原图片", Error("output", png, "sourcePreview", photo));
            Assert.Contains("PNG 或 JPG", Error("output", Path.Combine(folder, "page.bmp")));
            Assert.Contains("PNG 或 JPG", Error("output", png, "sourcePreview", Path.Combine(folder, "preview")));
            Assert.Contains("不能相同", Error("output", png, "sourcePreview", png));
            Assert.Contains("独立输出路径", Error("output", png, "maskPreview", png));
            Assert.Contains("独立输出路径", Error("output", png, "sourcePreview", mask, "maskPreview", mask));
            Assert.Contains("应使用 PNG", Error("output", png, "maskPreview", Path.Combine(folder, "mask.jpg")));
            // 255 and 4097 sit just outside the accepted maxEdge range on each side, and 300.5
            // shows a non-integer is rejected with its own message naming the field.
            Assert.Contains("256～4096", Error("output", png, "maxEdge", 255));
            Assert.Contains("256～4096", Error("output", png, "maxEdge", 4097));
            Assert.Contains("maxEdge", Error("output", png, "maxEdge", 300.5));
            Assert.Contains("JPEG", Error("output", png, "jpegQuality", 39));
            Assert.Contains("JPEG", Error("output", png, "jpegQuality", 101));
            // No PNG is left in the folder afterwards, so each of these rejected renders fails
            // before any output file is written.
            Assert.Empty(Directory.GetFiles(folder, "*.png"));
        }
    }
}
