/*
 * Straightens and enhances a photographed page for one request dictionary and returns a reply
 * recording each decision. Execute validates paths, loads the photo upright by EXIF orientation,
 * then takes caller corners or lets DetectConfiguredCorners rank model and contour outlines by
 * color steps sampled along their sides. Rendering runs Rectify, an optional PlanTextDewarp grid
 * from table rules or text baselines, EnhanceConfigured, and ApplyBorderCleanup, which repaints
 * rim residue in place. Corners are four normalized points ordered top-left, top-right,
 * bottom-right, bottom-left. ScanOptions is shared state: EffectiveStrength and FinishApplied are
 * written mid-pipeline and copied into the reply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;
using Point = OpenCvSharp.Point;

namespace PdfWorkbench.ScanHelper
{
    /// <summary>
    /// Holds no static state of its own; helpers either return new Mats that the caller must
    /// dispose or, like ApplyTone and ApplyBorderCleanup, edit the Mat they are given in place.
    /// </summary>
    internal static class ScanProcessor
    {
        /// <summary>
        /// Upper bound on total pixels, checked on the decoded photo and again on the page size
        /// Rectify computes, so a straightened page can never be larger than an accepted photo.
        /// </summary>
        private const long MaximumPixels = 50000000L;
        private const int MaximumDimension = 20000;
        /// <summary>
        /// This is 150 × 1024 × 1024 bytes; it is compared with the file length before any
        /// decoding, so oversized files never reach GDI+ or OpenCV.
        /// </summary>
        private const long MaximumInputBytes = 157286400L;

        /// <summary>
        /// Runs one request end to end and returns the reply that the caller serializes. A detect
        /// request without an output path stops after corners and the optional source preview; a
        /// render request, or a detect request that names an output, continues through
        /// rectification, dewarp, enhancement, border cleanup and saving. Validation failures
        /// surface as exceptions; the reply itself always carries ok = true.
        /// </summary>
        internal static Dictionary<string, object> Execute(Dictionary<string, object> request)
        {
            // A missing or null schemaVersion counts as 1; a fractional or non-numeric value makes
            // Integer throw before this comparison runs.
            if (Integer(request, "schemaVersion", 1) != 1) throw new InvalidDataException("不支持此扫描请求版本。");
            var operation = Text(request, "operation", "");
            if (operation != "detect" && operation != "render") throw new ArgumentException("扫描操作仅支持检测和增强。");
            var input = Program.FullPath(Text(request, "input", ""));
            if (!File.Exists(input)) throw new FileNotFoundException("找不到需要扫描的图片。");
            if (new FileInfo(input).Length > MaximumInputBytes) throw new InvalidDataException("图片文件超过扫描组件的 150 MB 限制。");
            // Each optional path is resolved, checked against the input path and restricted to
            // .png, .jpg or .jpeg; blank values become null, which the checks below treat as not
            // requested.
            var output = OptionalOutput(request, "output", input);
            var sourcePreview = OptionalOutput(request, "sourcePreview", input);
            var maskPreview = OptionalOutput(request, "maskPreview", input);
            // Rendering needs somewhere to write; detection may omit the output and only report
            // corners.
            if (operation == "render" && string.IsNullOrWhiteSpace(output)) throw new ArgumentException("增强处理缺少输出路径。");
            // Comparisons ignore case so two spellings that differ only in letter case, which name
            // the same file on Windows, are caught; a null path never equals a real one, so these
            // checks only fire when both paths are given.
            if (!string.IsNullOrWhiteSpace(output) && string.Equals(output, sourcePreview, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("原图预览与增强输出路径不能相同。");
            if (!string.IsNullOrWhiteSpace(maskPreview) && (string.Equals(maskPreview, output, StringComparison.OrdinalIgnoreCase) || string.Equals(maskPreview, sourcePreview, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("清理蒙版预览必须使用独立输出路径。");
            // The mask preview must be PNG, while the other two outputs may also be JPEG.
            if (!string.IsNullOrWhiteSpace(maskPreview) && Path.GetExtension(maskPreview).ToLowerInvariant() != ".png") throw new ArgumentException("清理蒙版预览应使用 PNG 文件。");
            var options = ScanOptions.Read(request);
            // maxEdge limits the longest side of the saved output and of the previews; 0 keeps the
            // enhanced page at full size, while the previews then fall back to 1400 pixels for the
            // source and 1200 for the cleanup mask.
            var maxEdge = Integer(request, "maxEdge", 0);
            // The quality is only used for JPEG files; PNG outputs ignore it.
            var quality = Integer(request, "jpegQuality", 92);
            // Zero requests the full-resolution export.
            if (maxEdge != 0 && (maxEdge < 256 || maxEdge > 4096)) throw new ArgumentException("预览最长边应为 256～4096 像素，完整导出请使用 0。");
            if (quality < 40 || quality > 100) throw new ArgumentException("JPEG 质量应在 40～100 之间。");

            // Low thread count keeps a background worker from dominating a workbench with several stateless helpers.
            Cv2.SetNumThreads(Math.Max(1, Math.Min(4, Environment.ProcessorCount)));
            // source is the upright BGR image; all normalized corners, detection and rectification
            // refer to this orientation, not to the file's stored pixel order.
            using (var source = LoadOrientedImage(input))
            {
                // The reported size is taken after the EXIF rotation, so a photo stored landscape
                // with orientation 6 reports its width and height swapped.
                int sourceWidth = source.Width, sourceHeight = source.Height;
                bool detected;
                // Stays manual when the caller supplied corners; detection overwrites it
                // otherwise.
                string cornerMethod = "manual";
                var warnings = new List<string>();
                var processingNotes = new List<string>();
                // Stays null when the caller supplied corners; the review fields below use that
                // null to report a manual result that needs no review.
                DetectionOutcome detectionOutcome = null;
                // ReadCorners returns null only when corners is absent or null; a malformed value
                // throws instead of falling back to detection.
                var normalized = ReadCorners(request);
                if (normalized == null)
                {
                    // Automatic selection runs the local model with classic contour fallbacks.
                    detectionOutcome = DetectConfiguredCorners(source, options, warnings);
                    // These are the corners that will actually be rendered: when the outcome only
                    // proposes an outline for review, Corners is the full frame and Detected is
                    // false, so nothing is cropped without confirmation.
                    normalized = detectionOutcome.Corners;
                    detected = detectionOutcome.Detected;
                    cornerMethod = detectionOutcome.Method;
                }
                else
                {
                    // Caller corners are not reordered; they must already run top-left, top-right,
                    // bottom-right, bottom-left, or ValidateCorners rejects them as crossed or
                    // concave.
                    ValidateCorners(normalized);
                    detected = true;
                }
                // cornerMethod and detectorMethod carry the same value. warnings and
                // processingNotes are the live lists, so entries added later in this method still
                // appear in the returned reply.
                var reply = new Dictionary<string, object>{{"ok", true}, {"width", sourceWidth}, {"height", sourceHeight}, {"corners", normalized.Select(p => new double[] { p.X, p.Y }).ToArray()}, {"detected", detected}, {"outputPath", output ?? ""}, {"sourcePreviewPath", sourcePreview ?? ""}, {"cornerMethod", cornerMethod}, {"detectorMethod", cornerMethod}, {"warnings", warnings}, {"scanStyle", options.Style}, {"maskPreviewPath", ""}, {"processingNotes", processingNotes}};
                // Filled only when detection needs review; the proposed outline then travels here
                // while corners holds the full frame.
                reply["candidateCorners"] = detectionOutcome == null || detectionOutcome.CandidateCorners == null ? null : detectionOutcome.CandidateCorners.Select(p => new double[] { p.X, p.Y }).ToArray();
                reply["needsReview"] = detectionOutcome != null && detectionOutcome.NeedsReview;
                reply["detectionReason"] = detectionOutcome == null ? "已使用手动四角。" : detectionOutcome.Reason;
                reply["detectionDiagnostics"] = detectionOutcome == null ? null : detectionOutcome.Diagnostics;
                if (!string.IsNullOrWhiteSpace(sourcePreview))
                {
                    // The preview shows the upright whole photo, not the straightened page, so the
                    // user can compare it with the reported corners.
                    using (var original = ResizeForPreview(source, maxEdge > 0 ? maxEdge : 1400)) SaveImage(original, sourcePreview, quality);
                }
                // From here on output is non-null: render was checked earlier, and detect only
                // gets past this line when an output was given.
                if (operation == "detect" && string.IsNullOrWhiteSpace(output)) return reply;

                // Declared outside the try so the finally block can release whichever masks are
                // still owned if a later step throws; each variable is set to null once its Mat is
                // handed on or disposed early.
                Mat keep = null, warpedKeep = null, cleanupMask = null;
                try
                {
                    // The paper mask is computed on the upright photo before warping and carried
                    // into page coordinates below; it is only requested for the model border mode.
                    if (options.BorderMode == "model") keep = ScanAiBridge.SegmentPaper(source, options.ModelsDirectory, options.MaskModelsDirectory);
                    // The mask must be single-channel 8-bit and exactly the photo's size, because
                    // WarpSourceKeepMask reuses the page's perspective transform on it.
                    if (keep != null && (keep.Type() != MatType.CV_8UC1 || keep.Size() != source.Size())) throw new InvalidDataException("原照分割返回了无效蒙版。");
                    Mat transform;
                    // Rectify always produces the transform, even for full-frame corners, so the
                    // keep mask can be warped consistently with the page.
                    using (var rectified = Rectify(source, normalized, out transform))
                    using (transform)
                    {
                        // The keep mask is warped with the page transform and the photo-sized copy
                        // is freed at once; warpedKeep now lives in rectified page coordinates.
                        if (keep != null) { warpedKeep = WarpSourceKeepMask(keep, transform, rectified.Size()); keep.Dispose(); keep = null; }
                        // The plan is computed on the straightened page; null means no flattening,
                        // and processingNotes records why.
                        var dewarpPlan = PlanTextDewarp(rectified, options, processingNotes);
                        // Record the text-flattening decision immediately; a later, unrelated processing failure must not
                        // fall back to the manual-warp defaults when the output sidecar is written by the caller.
                        reply["dewarpApplied"] = dewarpPlan != null;
                        reply["dewarpLineCount"] = dewarpPlan == null ? 0 : dewarpPlan.LineCount;
                        reply["dewarpMaximumShift"] = dewarpPlan == null ? 0.0 : dewarpPlan.MaximumShift;
                        reply["dewarpMethod"] = dewarpPlan == null ? "none" : dewarpPlan.Method;
                        reply["dewarpVerticalLineCount"] = dewarpPlan == null ? 0 : dewarpPlan.VerticalLineCount;
                        reply["dewarpMaximumHorizontalShift"] = dewarpPlan == null ? 0.0 : dewarpPlan.MaximumHorizontalShift;
                        // Remap allocates a new image; without a plan the using statement holds
                        // null and working falls back to the rectified page.
                        using (var dewarped = dewarpPlan == null ? null : dewarpPlan.Remap(rectified, false))
                        {
                            var working = dewarped ?? rectified;
                            // The mask follows the same displacement so it stays aligned with the
                            // dewarped page; the mask flag selects nearest-neighbour sampling so
                            // its values stay exactly 0 or 255.
                            if (dewarpPlan != null && warpedKeep != null) { var movedMask = dewarpPlan.Remap(warpedKeep, true); warpedKeep.Dispose(); warpedKeep = movedMask; }
                            // These notes only describe the crease setting; the crease fields
                            // themselves are computed inside EnhancePreserveInk, which runs only
                            // for the preserve shadow mode with strength above zero.
                            if (options.ShadowMode == "preserve" && options.Strength > 0 && options.CreaseMode != "off") processingNotes.Add("减淡折痕：保护细笔画和彩色墨迹，仅提亮较浅的纸面阴影；深折痕和模糊文字仍保留。");
                            else if (options.CreaseMode != "off") processingNotes.Add("减淡折痕未启用：请选择保字去阴影，并将增强基准设为大于0。");
                            // Must run before EnhanceConfigured: it writes
                            // options.EffectiveStrength, which the enhancement reads and the reply
                            // reports.
                            ResolveAdaptiveStrength(working, options, processingNotes);
                            reply["enhancementBaseStrength"] = options.Strength;
                            reply["enhancementEffectiveStrength"] = options.EffectiveStrength;
                            // enhanced is three-channel in color mode and single-channel for gray
                            // or binary output. The cleanup preview is taken from it before
                            // ApplyBorderCleanup repaints it in place, so the red overlay marks
                            // the pixels as they were before replacement.
                            using (var enhanced = EnhanceConfigured(working, options, warnings, processingNotes))
                            using (var cleanupPreview = string.IsNullOrWhiteSpace(maskPreview) ? null : ResizeForPreview(enhanced, maxEdge > 0 ? maxEdge : 1200))
                            {
                                // FinishApplied is only known after EnhanceConfigured has run,
                                // which is why it is read here rather than with the other options.
                                reply["finishApplied"] = options.FinishApplied;
                                // Conservative border cleanup is applied after enhancement so it cannot create page-sized artifacts.
                                cleanupMask = ApplyBorderCleanup(enhanced, working, warpedKeep, options, processingNotes);
                                if (!string.IsNullOrWhiteSpace(maskPreview))
                                {
                                    // With a null mask the preview is just the downscaled result
                                    // without an overlay.
                                    using (var preview = CleanupPreview(cleanupPreview, cleanupMask, maxEdge > 0 ? maxEdge : 1200)) SaveImage(preview, maskPreview, quality);
                                    reply["maskPreviewPath"] = maskPreview;
                                }
                                // ResizeForPreview with maxEdge 0 returns a full-size clone, so
                                // the saved file is the enhanced page itself unless a preview size
                                // was requested.
                                using (var final = ResizeForPreview(enhanced, maxEdge))
                                {
                                    // outputWidth and outputHeight describe the saved file;
                                    // fullOutputWidth and fullOutputHeight the enhanced page
                                    // before any downscaling.
                                    reply["outputWidth"] = final.Width; reply["outputHeight"] = final.Height; reply["fullOutputWidth"] = enhanced.Width; reply["fullOutputHeight"] = enhanced.Height; SaveImage(final, output, quality);
                                }
                            }
                        }
                    }
                }
                finally { if (keep != null) keep.Dispose(); if (warpedKeep != null) warpedKeep.Dispose(); if (cleanupMask != null) cleanupMask.Dispose(); }
                return reply;
            }
        }

        /// <summary>
        /// Returns null for a blank value so callers can treat that output as not requested; the
        /// comparison with the input uses both resolved paths and ignores case.
        /// </summary>
        private static string OptionalOutput(IDictionary<string, object> request, string key, string input)
        {
            var raw = Text(request, key, "");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var output = Program.FullPath(raw);
            if (string.Equals(output, input, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("扫描处理不能覆盖原图片。");
            var extension = Path.GetExtension(output).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg") throw new ArgumentException("扫描图片输出仅支持 PNG 或 JPG。");
            return output;
        }

        /// <summary>
        /// Decodes the file into an upright 8-bit BGR Mat that the caller owns. GDI+ opens the file
        /// with image-data validation off only to read the header size, alpha and the EXIF
        /// orientation; OpenCV decodes the pixels with its own orientation handling switched off,
        /// and the orientation is applied exactly once by the switch below. Under Mono, libgdiplus
        /// reads EXIF only from a file opened by path, and decodes the pixels on any load.
        /// </summary>
        private static Mat LoadOrientedImage(string path)
        {
            int width, height; int orientation = 1; bool withAlpha;
            using (var stream = File.OpenRead(path))
            using (var probe = Type.GetType("Mono.Runtime") == null ? Image.FromStream(stream, false, false) : Image.FromFile(path, false))
            {
                // Dimensions are checked from the header before the pixels are decoded, so an
                // oversized image is refused early.
                width = probe.Width; height = probe.Height; ValidateImageDimensions(width, height);
                // Alpha images skip OpenCV decoding (source becomes an empty Mat) so the GDI+ path
                // below composites transparent areas onto white instead of the color read simply
                // dropping the alpha channel.
                withAlpha = Image.IsAlphaPixelFormat(probe.PixelFormat) || (probe.Flags & (int)ImageFlags.HasAlpha) != 0;
                if (probe.PropertyIdList.Contains(274)) // EXIF orientation identifies how the pixels above were captured.
                {
                    // Tag 274 is the EXIF orientation; its value is read as a 16-bit integer from
                    // its first two bytes, and an unreadable property leaves orientation at 1,
                    // meaning no change.
                    try { var item = probe.GetPropertyItem(274); if (item.Value.Length >= 2) orientation = BitConverter.ToUInt16(item.Value, 0); } catch (ArgumentException) { }
                    // libgdiplus keeps a big-endian file's byte order, so its 6 arrives as 0x0600.
                    if (orientation > 0xFF) orientation >>= 8;
                }
            }
            // Images with alpha, or that OpenCV cannot decode, are flattened onto white through GDI+.
            Mat source = withAlpha ? new Mat() : Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Color | ImreadModes.IgnoreOrientation);
            // Draws the image at its header size onto a white 24-bit bitmap, then round-trips it
            // through an in-memory BMP so OpenCV receives ordinary three-channel pixels.
            if (source.Empty()) { source.Dispose(); using (var image = Image.FromFile(path, false)) using (var rgb = new Bitmap(width, height, PixelFormat.Format24bppRgb)) using (var graphics = Graphics.FromImage(rgb)) using (var stream = new MemoryStream()) { graphics.Clear(Color.White); graphics.DrawImage(image, 0, 0, width, height); rgb.Save(stream, ImageFormat.Bmp); source = Cv2.ImDecode(stream.ToArray(), ImreadModes.Color | ImreadModes.IgnoreOrientation); } }
            if (source.Empty()) { source.Dispose(); throw new InvalidDataException("图片格式无法读取，请转为 PNG 或 JPG 后重试。"); }
            // On failure the current Mat is released before rethrowing; on success only the
            // returned Mat survives.
            try
            {
                // Checked again because the decoded Mat, not the header, is what the rest of the
                // pipeline uses.
                ValidateImageDimensions(source.Width, source.Height);
                // Orientation 1 and any value outside the standard 2 to 8 leave the pixels
                // unchanged.
                if (orientation < 2 || orientation > 8) return source;
                var oriented = new Mat();
                try
                {
                    // EXIF orientations mapped to OpenCV: 2 mirrors left-right, 3 turns 180°, 4
                    // mirrors top-bottom, 5 transposes, 6 turns clockwise, 7 transposes then flips
                    // both axes, and 8, the default branch, turns counter-clockwise. Values 5 to 8
                    // swap width and height.
                    switch (orientation) { case 2: Cv2.Flip(source, oriented, FlipMode.Y); break; case 3: Cv2.Rotate(source, oriented, RotateFlags.Rotate180); break; case 4: Cv2.Flip(source, oriented, FlipMode.X); break; case 5: Cv2.Transpose(source, oriented); break; case 6: Cv2.Rotate(source, oriented, RotateFlags.Rotate90Clockwise); break; case 7: Cv2.Transpose(source, oriented); Cv2.Flip(oriented, oriented, FlipMode.XY); break; default: Cv2.Rotate(source, oriented, RotateFlags.Rotate90Counterclockwise); break; }
                    source.Dispose();
                    return oriented;
                }
                catch { oriented.Dispose(); throw; }
            }
            catch { source.Dispose(); throw; }
        }

        /// <summary>
        /// Example: 16 × 16 passes and 15 × 400 fails the minimum; 20000 × 2500 equals the
        /// 50-million limit and passes, while 20000 × 2501 fails.
        /// </summary>
        private static void ValidateImageDimensions(int width, int height)
        {
            if (width < 16 || height < 16) throw new InvalidDataException("图片尺寸过小，至少需要 16×16 像素。");
            if (width > MaximumDimension || height > MaximumDimension || (long)width * height > MaximumPixels) throw new InvalidDataException("图片超过扫描组件的尺寸限制（单边 20000 像素或总计 5000 万像素），请适当缩小后重试。");
        }

        /// <summary>
        /// Always returns a new Mat the caller must dispose, shrinking with area interpolation.
        /// Example: 4000 × 3000 with maxEdge 1400 gives scale 0.35 and 1400 × 1050; maxEdge 0, or
        /// an image already within the limit, yields a plain clone.
        /// </summary>
        private static Mat ResizeForPreview(Mat source, int maxEdge)
        {
            if (maxEdge <= 0 || Math.Max(source.Width, source.Height) <= maxEdge) return source.Clone();
            var scale = (double)maxEdge / Math.Max(source.Width, source.Height);
            var result = new Mat();
            Cv2.Resize(source, result, new OpenCvSharp.Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))), 0, 0, InterpolationFlags.Area);
            return result;
        }

        private static Point2f[] DetectCorners(Mat source, out bool detected)
        {
            using (var sample = ResizeForPreview(source, 1400))
            using (var gray = new Mat())
            using (var blurred = new Mat())
            using (var edges = new Mat())
            using (var thresholded = new Mat())
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(5, 5)))
            {
                Cv2.CvtColor(sample, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(5, 5), 0);
                Cv2.Canny(blurred, edges, 40, 120);
                Cv2.MorphologyEx(edges, edges, MorphTypes.Close, kernel);
                // Automatic thresholding is a fallback only. Fixed thresholds merge sunlight, shadow, and the page edge.
                Cv2.Threshold(blurred, thresholded, 0, 255, ThresholdTypes.Otsu);
                Point2f[] best = null; double bestScore = 0;
                FindCandidate(edges, sample.Width, sample.Height, ref best, ref bestScore);
                FindCandidate(thresholded, sample.Width, sample.Height, ref best, ref bestScore);
                detected = best != null;
                if (best == null) return FullCorners();
                ValidateCorners(best);
                return best;
            }
        }

        private static void FindCandidate(Mat image, int width, int height, ref Point2f[] best, ref double bestScore)
        {
            Point[][] contours; HierarchyIndex[] hierarchy;
            Cv2.FindContours(image, out contours, out hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            var imageArea = (double)width * height;
            foreach (var contour in contours.OrderByDescending(c => Math.Abs(Cv2.ContourArea(c))).Take(50))
            {
                var area = Math.Abs(Cv2.ContourArea(contour));
                if (area < imageArea * 0.12) continue;
                var approximated = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * 0.025, true);
                if (approximated.Length != 4 || !Cv2.IsContourConvex(approximated)) continue;
                if (approximated.Min(p => p.X) <= 2 && approximated.Min(p => p.Y) <= 2 && approximated.Max(p => p.X) >= width - 3 && approximated.Max(p => p.Y) >= height - 3) continue;
                var ordered = OrderCorners(approximated.Select(p => new Point2f((float)p.X / (width - 1), (float)p.Y / (height - 1))).ToArray());
                try { ValidateCorners(ordered); } catch (ArgumentException) { continue; }
                var minimumSide = Enumerable.Range(0, 4).Min(i => Distance(ordered[i], ordered[(i + 1) % 4]));
                if (minimumSide < 0.04) continue;
                var score = Math.Abs(SignedArea(ordered));
                if (score <= bestScore) continue;
                bestScore = score; best = ordered;
            }
        }

        /// <summary>
        /// Puts four points into the order every other method expects: top-left, top-right,
        /// bottom-right, bottom-left with positive signed area. Points are sorted by angle around
        /// their centroid, reversed if that yields negative area, then rotated so the point with
        /// the smallest x + y comes first. Example: (0.9,0.1), (0.1,0.1), (0.1,0.9), (0.9,0.9) have
        /// angles −45°, −135°, 135° and 45°, so they sort to (0.1,0.1), (0.9,0.1), (0.9,0.9),
        /// (0.1,0.9).
        /// </summary>
        private static Point2f[] OrderCorners(Point2f[] points)
        {
            var centerX = points.Average(p => p.X); var centerY = points.Average(p => p.Y);
            var ordered = points.OrderBy(p => Math.Atan2(p.Y - centerY, p.X - centerX)).ToArray();
            if (SignedArea(ordered) < 0) Array.Reverse(ordered);
            var first = Enumerable.Range(0, 4).OrderBy(i => ordered[i].X + ordered[i].Y).First();
            return Enumerable.Range(0, 4).Select(i => ordered[(first + i) % 4]).ToArray();
        }

        /// <summary>
        /// Reads optional caller corners as any enumerable of four two-number enumerables, such as
        /// nested arrays from deserialized JSON. Strings are rejected explicitly because they are
        /// enumerable too. Values are normalized coordinates; order and range are left to
        /// ValidateCorners.
        /// </summary>
        private static Point2f[] ReadCorners(IDictionary<string, object> request)
        {
            object raw;
            if (!request.TryGetValue("corners", out raw) || raw == null) return null;
            var values = raw as System.Collections.IEnumerable;
            if (values == null || raw is string) throw new ArgumentException("扫描四角格式不正确。");
            var corners = new List<Point2f>();
            foreach (var entry in values)
            {
                var pair = entry as System.Collections.IEnumerable;
                if (pair == null || entry is string) throw new ArgumentException("扫描四角需要四组坐标。");
                var coordinates = new List<double>();
                foreach (var value in pair) coordinates.Add(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                if (coordinates.Count != 2 || coordinates.Any(n => double.IsNaN(n) || double.IsInfinity(n))) throw new ArgumentException("扫描四角包含无效坐标。");
                corners.Add(new Point2f((float)coordinates[0], (float)coordinates[1]));
            }
            if (corners.Count != 4) throw new ArgumentException("扫描修正需要恰好四个角点。");
            return corners.ToArray();
        }

        /// <summary>
        /// Shared contract for caller and detector corners: four finite points inside the unit
        /// square, in top-left, top-right, bottom-right, bottom-left order, enclosing at least 0.5%
        /// of the image, convex at every vertex, with every side at least 0.008 long.
        /// </summary>
        private static void ValidateCorners(Point2f[] corners)
        {
            // Detector output and user edits use the same permissive convex-quadrilateral contract.
            if (corners.Length != 4 || corners.Any(p => float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y) || p.X < 0 || p.X > 1 || p.Y < 0 || p.Y > 1)) throw new ArgumentException("角点必须位于原图片范围内。");
            // Negative area means the corners run the other way round; a tiny area means a
            // degenerate outline.
            if (SignedArea(corners) < 0.005) throw new ArgumentException("四角不能交叉、倒置或围成过小区域，请按左上、右上、右下、左下顺序调整。");
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i]; var b = corners[(i + 1) % 4]; var c = corners[(i + 2) % 4];
                // Cross product of consecutive sides; it must be positive at every vertex for a
                // convex, correctly ordered outline. Example: at the full-frame corner (1,0) with
                // neighbours (0,0) and (1,1) it is 1 × 1 − 0 × 0 = 1.
                var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                if (cross <= 0.00001 || Distance(a, b) < 0.008) throw new ArgumentException("四角不能交叉、重叠或形成凹角，请重新调整。");
            }
        }

        /// <summary>
        /// Warps the outline to an upright rectangle whose width is the longer of the top and
        /// bottom sides and whose height the longer of the left and right sides, each plus one
        /// pixel. Example: pixel corners (300,200), (2700,200), (2700,1800), (300,1800) give a 2401
        /// × 1601 page. The transform is returned through the out parameter for the caller to
        /// dispose; on failure it is disposed and set to null.
        /// </summary>
        private static Mat Rectify(Mat source, Point2f[] normalized, out Mat transform)
        {
            ValidateCorners(normalized);
            var full = FullCorners();
            // Full-frame corners map the image onto itself at its own size, so the pixels are
            // cloned instead of resampled through a needless cubic pass; the transform is still
            // computed.
            var isFull = Enumerable.Range(0, 4).All(i => Distance(normalized[i], full[i]) < 1e-6);
            var pixels = normalized.Select(p => new Point2f(p.X * (source.Width - 1), p.Y * (source.Height - 1))).ToArray();
            var width = Math.Max(2, (int)Math.Round(Math.Max(Distance(pixels[0], pixels[1]), Distance(pixels[3], pixels[2]))) + 1);
            var height = Math.Max(2, (int)Math.Round(Math.Max(Distance(pixels[0], pixels[3]), Distance(pixels[1], pixels[2]))) + 1);
            if (width > MaximumDimension || height > MaximumDimension || (long)width * height > MaximumPixels) throw new InvalidDataException("矫正结果超过尺寸限制，请缩小图片或调整四角后重试。");
            var target = new[] { new Point2f(0, 0), new Point2f(width - 1, 0), new Point2f(width - 1, height - 1), new Point2f(0, height - 1) };
            transform = Cv2.GetPerspectiveTransform(pixels, target);
            if (isFull) return source.Clone();
            var result = new Mat();
            // Replicate border repeats edge pixels for any sample that falls outside the photo.
            try { Cv2.WarpPerspective(source, result, transform, new OpenCvSharp.Size(width, height), InterpolationFlags.Cubic, BorderTypes.Replicate); return result; }
            catch { result.Dispose(); transform.Dispose(); transform = null; throw; }
        }

        /// <summary>
        /// Encodes in memory first, so a failed encode throws before the destination is written;
        /// .png uses compression level 3 and every other extension is written as JPEG at the given
        /// quality.
        /// </summary>
        private static void SaveImage(Mat image, string path, int quality)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            byte[] encoded;
            if (extension == ".png") Cv2.ImEncode(".png", image, out encoded, new ImageEncodingParam(ImwriteFlags.PngCompression, 3));
            else Cv2.ImEncode(".jpg", image, out encoded, new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));
            if (encoded == null || encoded.Length == 0) throw new IOException("扫描结果编码失败。");
            Program.WriteAtomic(path, encoded);
        }

        private static Point2f[] FullCorners()
        {
            return new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) };
        }

        /// <summary>
        /// Shoelace formula. In image coordinates with y pointing down, the top-left, top-right,
        /// bottom-right, bottom-left order gives a positive value; the full unit square gives 1, so
        /// normalized areas read as fractions of the image.
        /// </summary>
        private static double SignedArea(Point2f[] points)
        {
            double area = 0;
            for (int i = 0; i < points.Length; i++)
            {
                var next = points[(i + 1) % points.Length];
                area += (double)points[i].X * next.Y - (double)next.X * points[i].Y;
            }
            return area / 2;
        }

        private static double Distance(Point2f a, Point2f b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Non-string values are converted with the invariant culture, so a number becomes its
        /// digits rather than an error; missing or null keys yield the fallback.
        /// </summary>
        private static string Text(IDictionary<string, object> source, string key, string fallback)
        {
            object raw;
            if (!source.TryGetValue(key, out raw) || raw == null) return fallback;
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        private static int Integer(IDictionary<string, object> source, string key, int fallback)
        {
            object raw;
            if (!source.TryGetValue(key, out raw) || raw == null) return fallback;
            var value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value) || value != Math.Truncate(value) || value < int.MinValue || value > int.MaxValue) throw new ArgumentException("扫描参数必须为有效整数：" + key);
            return (int)value;
        }

        /// <summary>
        /// Measures paper tone on a copy of at most 640 pixels, sampling every second row and
        /// column of its central 76%. Neutral pixels (chroma below 32, luma at least 65) feed the
        /// 25th and 95th luma percentiles; bright neutral pixels (luma above 210, chroma below 30)
        /// give WhiteRatio and the per-channel 65th-percentile paper color in Bgr.
        /// </summary>
        private static PaperStatistics ScanPaperStatistics(Mat image)
        {
            using (var sample = ResizeForPreview(image, 640))
            {
                int channels = sample.Channels(), width = sample.Width, height = sample.Height;
                // Tiny samples report plain white paper with no neutral samples, so
                // ResolveAdaptiveStrength adds no boost.
                if (width < 3 || height < 3) return new PaperStatistics { P25 = 255, P95 = 255 };
                var row = new byte[width * channels];
                var whiteHistograms = new[] { new int[256], new int[256], new int[256] };
                var neutralHistogram = new int[256];
                int total = 0, white = 0, neutral = 0;
                // Only the central area is sampled so that page borders and the background do not dominate.
                int left = Math.Min(width - 1, Math.Max(1, width * 12 / 100));
                // Example: a 640 × 480 sample scans x from 76 to 562 and y from 57 to 421; the Min
                // and Max guards keep the box non-empty on very small images.
                int right = Math.Min(width, Math.Max(left + 1, width * 88 / 100));
                int top = Math.Min(height - 1, Math.Max(1, height * 12 / 100));
                int bottom = Math.Min(height, Math.Max(top + 1, height * 88 / 100));
                for (int y = top; y < bottom; y += 2)
                {
                    Marshal.Copy(sample.Ptr(y), row, 0, row.Length);
                    for (int x = left; x < right; x += 2)
                    {
                        int i = x * channels, blue = row[i], green = channels == 1 ? blue : row[i + 1], red = channels == 1 ? blue : row[i + 2];
                        // Luma weights 29, 150 and 77 for blue, green and red sum to 256, so the
                        // shift keeps white at 255.
                        int light = (29 * blue + 150 * green + 77 * red) >> 8;
                        int chroma = Math.Max(blue, Math.Max(green, red)) - Math.Min(blue, Math.Min(green, red));
                        total++;
                        if (chroma < 32 && light >= 65) { neutralHistogram[light]++; neutral++; }
                        if (light > 210 && chroma < 30) { white++; whiteHistograms[0][blue]++; whiteHistograms[1][green]++; whiteHistograms[2][red]++; }
                    }
                }
                var statistics = new PaperStatistics { WhiteRatio = (double)white / Math.Max(1, total), NeutralCount = neutral };
                // Without any white samples the paper color defaults to pure white.
                for (int channel = 0; channel < 3; channel++) statistics.Bgr[channel] = white == 0 ? (byte)255 : (byte)HistogramPercentile(whiteHistograms[channel], white, .65);
                statistics.P25 = HistogramPercentile(neutralHistogram, neutral, .25);
                statistics.P95 = HistogramPercentile(neutralHistogram, neutral, .95);
                return statistics;
            }
        }

        /// <summary>
        /// Returns the smallest level whose cumulative count reaches ceil(count × fraction), at
        /// least 1. Example: 10 samples at fraction 0.65 give target 7, so the level holding the
        /// seventh-darkest sample is returned. An empty histogram, or a count above the histogram's
        /// total, yields 255.
        /// </summary>
        private static int HistogramPercentile(int[] histogram, int count, double fraction)
        {
            if (count == 0) return 255;
            var target = Math.Max(1, (int)Math.Ceiling(count * fraction));
            int sum = 0;
            for (int value = 0; value < histogram.Length; value++)
            {
                sum += histogram[value];
                if (sum >= target) return value;
            }
            return 255;
        }

        /// <summary>
        /// Sets EffectiveStrength to the base strength and, only with adaptive mode on, non-zero
        /// strength and shadow mode not off, adds up to 8 points from the spread between the 25th
        /// and 95th luma percentiles of neutral paper. Example: P25 180 and P95 240 give spread 60
        /// and boost (60 − 22) / 7 = 5 by integer division, so base 70 becomes 75; spreads up to 28
        /// add nothing, spreads of 78 or more add the full 8.
        /// </summary>
        private static void ResolveAdaptiveStrength(Mat rectified, ScanOptions options, List<string> notes)
        {
            options.EffectiveStrength = options.Strength;
            if (options.AdaptiveMode != "on" || options.Strength == 0 || options.ShadowMode == "off") return;
            var paper = ScanPaperStatistics(rectified);
            var spread = paper.P95 - paper.P25;
            // Fewer than 128 neutral samples is too little evidence, so the boost stays 0.
            var boost = paper.NeutralCount < 128 ? 0 : Math.Max(0, Math.Min(8, (spread - 22) / 7));
            options.EffectiveStrength = Math.Min(100, options.Strength + boost);
            notes.Add("逐张智能微调：增强基准 " + options.Strength.ToString(CultureInfo.InvariantCulture) + "，本图 " + options.EffectiveStrength.ToString(CultureInfo.InvariantCulture) + "；保留手动亮度、对比及色彩设置。");
        }

        /// <summary>
        /// The defaults describe plain white paper, which is what the early-return paths report.
        /// </summary>
        private sealed class PaperStatistics
        {
            internal byte[] Bgr = new byte[] { 255, 255, 255 };
            internal double WhiteRatio;
            internal int NeutralCount;
            internal int P25;
            internal int P95;
        }

        /// <summary>
        /// Packs the pixels of a frame band pixels wide around the image into one contiguous index
        /// range: top rows, then bottom rows, then the left strip, then the right strip, each
        /// row-major. Example: 10 × 8 with band 2 gives TopCount 20, SideCount 8 and Count 56;
        /// pixel (0,7) maps to 30 and (9,3) to 51. The band must stay below half of each side,
        /// which CleanupBand guarantees.
        /// </summary>
        private sealed class RimLayout
        {
            internal readonly int Width, Height, Band, TopCount, SideCount, Count;
            internal RimLayout(int width, int height, int band)
            {
                Width = width; Height = height; Band = band; TopCount = width * band; SideCount = (height - band * 2) * band; Count = TopCount * 2 + SideCount * 2;
            }

            /// <summary>
            /// Returns −1 for pixels outside the image or in its interior, so flood fills can push
            /// neighbours without separate bounds checks.
            /// </summary>
            internal int Index(int x, int y)
            {
                if (x < 0 || y < 0 || x >= Width || y >= Height) return -1;
                if (y < Band) return y * Width + x;
                if (y >= Height - Band) return TopCount + ((y - Height + Band) * Width) + x;
                if (x < Band) return TopCount * 2 + ((y - Band) * Band) + x;
                if (x >= Width - Band) return TopCount * 2 + SideCount + ((y - Band) * Band) + x - Width + Band;
                return -1;
            }

            /// <summary>
            /// Exact inverse of Index for indices 0 to Count − 1. Example: in the 10 × 8, band 2
            /// layout, 51 gives (9,3).
            /// </summary>
            internal void Point(int index, out int x, out int y)
            {
                if (index < TopCount) { x = index % Width; y = index / Width; return; }
                index -= TopCount;
                if (index < TopCount) { x = index % Width; y = Height - Band + (index / Width); return; }
                index -= TopCount;
                if (index < SideCount) { x = index % Band; y = Band + index / Band; return; }
                index -= SideCount;
                x = Width - Band + (index % Band); y = Band + index / Band;
            }
        }

        /// <summary>
        /// Result of automatic detection. Corners is what gets rendered; CandidateCorners is the
        /// suggested outline shown when NeedsReview is set; Diagnostics is an anonymous object
        /// passed straight into the reply.
        /// </summary>
        private sealed class DetectionOutcome
        {
            internal Point2f[] Corners;
            internal Point2f[] CandidateCorners;
            internal bool Detected, NeedsReview;
            internal string Method;
            internal string Reason;
            internal object Diagnostics;
        }

        /// <summary>
        /// One scored outline. Support is the mean over four sides of the share of samples with a
        /// color step of at least 16; Contrast the mean of per-side median steps; StrongEdges
        /// counts sides with median at least 18 and share at least 0.55; WeakBrightEdges counts
        /// low-contrast sides in bright surroundings; BorderEdges counts sides lying along the
        /// image border or with too few samples; LightInteriorEdges counts sides brighter inside
        /// than outside by more than 8.
        /// </summary>
        private sealed class EdgeCandidate
        {
            internal Point2f[] Corners;
            internal string Method;
            internal double Area, Score, Support, Contrast;
            internal int StrongEdges, WeakBrightEdges, BorderEdges, LightInteriorEdges;
        }

        /// <summary>
        /// A fitted line across the page. Fit holds cubic coefficients in x mapped to (x − width/2)
        /// / width; Left and Right bound the x range where the fit is used; Anchor is the median y
        /// of the curve, the line's nominal row; CharHeight is the median glyph height for text
        /// lines and stays 0 for table rules.
        /// </summary>
        private sealed class TextCurve
        {
            internal double[] Fit;
            internal double Left;
            internal double Right;
            internal double Anchor;
            internal double CharHeight;
            internal double Residual;
        }

        /// <summary>
        /// Displacement grid for flattening. Field holds, for each of the GridWidth × GridHeight
        /// points, how far down in source pixels to sample relative to the output row; FieldX, when
        /// present, does the same horizontally. Width and Height are the page size the grid was
        /// built for.
        /// </summary>
        private sealed class TextDewarpPlan
        {
            internal int Width, Height, GridWidth, GridHeight, LineCount;
            internal float[] Field;
            internal float[] FieldX;
            internal double MaximumShift;
            internal double MaximumHorizontalShift;
            internal int VerticalLineCount;
            internal string Method = "text";

            /// <summary>
            /// Builds a new image in which each pixel (x, y) samples source at (x + FieldX, y +
            /// Field), with both fields interpolated bilinearly from the grid. source must be Width
            /// × Height; masks use nearest-neighbour sampling and images cubic.
            /// </summary>
            internal Mat Remap(Mat source, bool mask)
            {
                var result = new Mat(source.Rows, source.Cols, source.Type());
                try
                {
                    // Rows are remapped in strips of 128 so the coordinate maps stay small.
                    for (int top = 0; top < Height; top += 128)
                    {
                        // Strips of at most 128 rows bound the two coordinate arrays; checked
                        // turns an overflowing size into an exception instead of a wrong
                        // allocation.
                        int rows = Math.Min(128, Height - top), count = checked(Width * rows);
                        var mapX = new float[count]; var mapY = new float[count];
                        for (int row = 0; row < rows; row++)
                        {
                            // Grid coordinates stretch the grid over the whole page. Example: with
                            // Width 2000 and GridWidth 256, x = 1000 lands at grid 127.56,
                            // blending columns 127 and 128 with weight 0.56; the Min keeps the
                            // last pixel from reading past the grid.
                            double gridY = (top + row) * (GridHeight - 1.0) / (Height - 1);
                            int y0 = (int)gridY, y1 = Math.Min(GridHeight - 1, y0 + 1);
                            for (int x = 0; x < Width; x++)
                            {
                                double gridX = x * (GridWidth - 1.0) / (Width - 1);
                                int x0 = (int)gridX, x1 = Math.Min(GridWidth - 1, x0 + 1);
                                int index = row * Width + x;
                                mapX[index] = x + (FieldX == null ? 0f : (float)SampleField(FieldX, GridWidth, x0, x1, y0, y1, gridX - x0, gridY - y0, 1, 0));
                                mapY[index] = top + row + (float)SampleField(Field, GridWidth, x0, x1, y0, y1, gridX - x0, gridY - y0, 1, 0);
                            }
                        }
                        // target is a view into the strip of result rows, so Remap writes straight
                        // into the final image.
                        using (var xMap = new Mat(rows, Width, MatType.CV_32FC1))
                        using (var yMap = new Mat(rows, Width, MatType.CV_32FC1))
                        using (var target = new Mat(result, new Rect(0, top, Width, rows)))
                        {
                            Marshal.Copy(mapX, 0, xMap.Data, count);
                            Marshal.Copy(mapY, 0, yMap.Data, count);
                            // Replicate border repeats edge pixels for samples displaced past the
                            // page edge.
                            Cv2.Remap(source, target, xMap, yMap, mask ? InterpolationFlags.Nearest : InterpolationFlags.Cubic, BorderTypes.Replicate);
                        }
                    }
                    return result;
                }
                catch { result.Dispose(); throw; }
            }
        }

        // Low-confidence automatic geometry is turned into an explicit review state. The backend never applies it silently.
        private static DetectionOutcome DetectionReply(EdgeCandidate selected, bool detected, bool needsReview, string reason, bool hadModel, bool ambiguous, bool previousAccepted, List<EdgeCandidate> candidates, List<string> warnings)
        {
            // The warning is added only for review outcomes; accepted detections add nothing here.
            if (needsReview) warnings.Add("已找到建议四角，但外纸边界仍有不确定处；请核对并确认建议四角，或手动调整后再导出。");
            // When detection is not accepted, Corners falls back to the full frame and the chosen
            // outline goes only into CandidateCorners, so a review result never crops the page by
            // itself.
            return new DetectionOutcome { Corners = detected ? selected.Corners : FullCorners(), CandidateCorners = needsReview ? selected.Corners : null, Detected = detected, NeedsReview = needsReview, Method = selected.Method, Reason = ReasonText(reason), Diagnostics = DetectionDiagnostics(hadModel, ambiguous, previousAccepted, candidates) };
        }

        /// <summary>
        /// Lists at most 20 candidates in the order they were added, with their raw edge scores;
        /// CandidateRank adjustments and the outer bonus are not included.
        /// </summary>
        private static object DetectionDiagnostics(bool hadModel, bool ambiguous, bool previousAccepted, List<EdgeCandidate> candidates)
        {
            return new
            {
                modelHadCorners = hadModel,
                modelAmbiguous = ambiguous,
                previousModelAccepted = previousAccepted,
                scoreMeaning = "Relative edge-ranking score, not a calibrated correctness probability",
                candidates = candidates.Take(20).Select(c => new { method = c.Method, area = c.Area, edgeSupport = c.Support, strongEdges = c.StrongEdges, weakBrightEdges = c.WeakBrightEdges, borderEdges = c.BorderEdges, lightInteriorEdges = c.LightInteriorEdges, score = c.Score, corners = c.Corners.Select(p => new double[] { p.X, p.Y }).ToArray() }).ToArray()
            };
        }

        /// <summary>
        /// Maps internal reason codes to user-facing text; every other code, including
        /// candidate-needs-confirmation, gets the request-for-review text.
        /// </summary>
        private static string ReasonText(string code)
        {
            if (code == "model-accepted") return "智能定位已通过外纸边缘核对。";
            if (code == "classical-recovery") return "智能定位未通过，已采用有边线支持的外轮廓。";
            if (code == "model-edge-recovery") return "已结合模型候选与外纸边线修正四角。";
            return "外纸边界仍有不确定处，请核对并确认建议四角。";
        }

        /// <summary>
        /// Accepts four points that can be ordered into a valid outline covering at least 12% of
        /// the image. The area is taken as an absolute value, so the input order does not matter
        /// here; ValidateCorners failures become false.
        /// </summary>
        private static bool TryCorners(Point2f[] points)
        {
            if (points == null || points.Length != 4) return false;
            try { ValidateCorners(OrderCorners(points)); return Math.Abs(SignedArea(points)) >= 0.12; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Root-mean-square distance between matching corners in normalized units. Example: every
        /// corner 0.01 away gives 0.01; one corner 0.02 away with the others matching also gives
        /// 0.01.
        /// </summary>
        private static double CornerRms(Point2f[] a, Point2f[] b)
        {
            return Math.Sqrt(Enumerable.Range(0, 4).Average(i => Math.Pow(Distance(a[i], b[i]), 2)));
        }

        /// <summary>
        /// Adjusts a candidate's edge score against the model outline. A candidate at least as
        /// large as the model (area ratio 0.98 to 1.65), centred within 0.08 and containing it
        /// gains 0.16; one centred more than 0.15 away or with a ratio outside 0.75 to 1.9 loses
        /// 0.35; model-derived lc100 outlines gain 0.025. Example: model area 0.5, candidate 0.6,
        /// centres 0.02 apart, containing the model: ratio 1.2, so +0.16.
        /// </summary>
        private static double CandidateRank(EdgeCandidate candidate, Point2f[] model)
        {
            var score = candidate.Score;
            if (model != null)
            {
                var modelArea = Math.Abs(SignedArea(model));
                var areaRatio = candidate.Area / Math.Max(0.01, modelArea);
                var center = new Point2f((float)candidate.Corners.Average(p => p.X), (float)candidate.Corners.Average(p => p.Y));
                var modelCenter = new Point2f((float)model.Average(p => p.X), (float)model.Average(p => p.Y));
                var centerDistance = Distance(center, modelCenter);
                if (areaRatio >= 0.98 && areaRatio <= 1.65 && centerDistance < 0.08 && Contains(candidate.Corners, model)) score += 0.16;
                if (centerDistance > 0.15 || areaRatio < 0.75 || areaRatio > 1.9) score -= 0.35;
            }
            if (candidate.Method.StartsWith("lc100", StringComparison.Ordinal)) score += 0.025;
            return score;
        }

        /// <summary>
        /// True when every inner point lies on the interior side of each outer side, within a
        /// tolerance. For outlines in the standard order the cross product is positive inside;
        /// since it is not divided by the side length, a point may sit up to 0.012 / length
        /// outside, so short sides allow more slack than long ones.
        /// </summary>
        private static bool Contains(Point2f[] outer, Point2f[] inner)
        {
            foreach (var p in inner) for (int side = 0; side < 4; side++)
            {
                var a = outer[side]; var b = outer[(side + 1) % 4];
                if ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) < -0.012) return false;
            }
            return true;
        }

        /// <summary>
        /// Only classic-contour candidates can pass. They need at least 20% of the image, three
        /// strong sides, support 0.64, two sides brighter inside than outside, fewer than three
        /// border sides, and either fewer than two weak bright sides or all four sides strong with
        /// support of at least 0.74.
        /// </summary>
        private static bool ReliableContour(EdgeCandidate c)
        {
            if (c.Method.StartsWith("classic", StringComparison.Ordinal)) return c.Area >= 0.2 && c.StrongEdges >= 3 && c.Support >= 0.64 && c.LightInteriorEdges >= 2 && (c.WeakBrightEdges < 2 || c.StrongEdges == 4 && c.Support >= 0.74 && c.LightInteriorEdges >= 2) && c.BorderEdges < 3;
            return false;
        }

        private static double OuterCandidateBonus(EdgeCandidate candidate, List<EdgeCandidate> candidates)
        {
            // A complete outer page can contain an ordinary dark mat or frame. The outer candidate gets a bonus
            // only when it properly encloses a slightly smaller model candidate.
            if (!candidates.Any(other => other != candidate && other.Method.StartsWith("lc100", StringComparison.Ordinal) && candidate.Area > other.Area * 1.03 && candidate.Area < other.Area * 1.65 && CornerRms(candidate.Corners, other.Corners) < 0.1 && Contains(candidate.Corners, other.Corners))) return 0;
            // Example: an lc100 outline of area 0.5 inside a candidate of area 0.6 (ratio 1.2,
            // corner RMS below 0.1) earns the outer candidate 0.12 in the fallback ranking.
            return 0.12;
        }

        /// <summary>
        /// Orders, scores and appends a new outline, ignoring invalid outlines and near duplicates
        /// (corner RMS below 0.012) of an outline from the same method. colors is the blurred BGR
        /// sample of width × height pixels; each side is probed at 27 points from 2/30 to 28/30 of
        /// its length by comparing pixels 3 pixels inside and outside it.
        /// </summary>
        private static void AddCandidate(List<EdgeCandidate> candidates, Point2f[] points, string method, byte[] colors, int width, int height)
        {
            if (!TryCorners(points)) return;
            points = OrderCorners(points);
            if (candidates.Any(c => c.Method == method && CornerRms(c.Corners, points) < 0.012)) return;
            var candidate = new EdgeCandidate { Corners = points, Method = method, Area = Math.Abs(SignedArea(points)) };
            var support = new List<double>(); var contrast = new List<double>();
            // A convex hull can occasionally place one corner in a bright table background while the page
            // itself has a normal contrast step below it. Do not reject the whole candidate forever for
            // one locally unlucky sample; instead, rely on the overall edge consensus below.
            for (int side = 0; side < 4; side++)
            {
                var start = Pixel(points[side], width, height);
                var end = Pixel(points[(side + 1) % 4], width, height);
                var dx = end.X - start.X; var dy = end.Y - start.Y; var length = Math.Sqrt(dx * dx + dy * dy);
                // Unit normal; with corners in the standard order it points into the outline, so
                // ColorDifference's first pixel lies inside the page. TryCorners guarantees the
                // side has non-zero length.
                var nx = -dy / length; var ny = dx / length;
                var differences = new List<double>(); var inLight = new List<double>(); var outLight = new List<double>();
                int invalid = 0;
                for (int step = 2; step <= 28; step++)
                {
                    var fraction = step / 30.0;
                    var x = start.X + dx * fraction; var y = start.Y + dy * fraction;
                    // Samples within three pixels of the image edge count as invalid; more than 18
                    // of the 27 marks the side as following the image border.
                    if (x < 3 || y < 3 || x > width - 4 || y > height - 4) invalid++;
                    double difference, a, b;
                    if (ColorDifference(colors, width, height, x, y, nx, ny, 3, out difference, out a, out b)) { differences.Add(difference); inLight.Add(a); outLight.Add(b); }
                }
                if (invalid > 18 || differences.Count < 8) { candidate.BorderEdges++; support.Add(0); contrast.Add(0); continue; }
                // The median is the step typical of the side and consistency the share of samples
                // with a step of at least 16.
                var median = Median(differences); var consistency = differences.Count(d => d >= 16) / (double)differences.Count;
                support.Add(consistency); contrast.Add(median);
                if (median >= 18 && consistency >= 0.55) candidate.StrongEdges++;
                if (Median(inLight) - Median(outLight) > 8) candidate.LightInteriorEdges++;
                // A side with little difference and bright surroundings is likely not a real paper edge.
                if ((median < 12 && Median(outLight) > 110) || (median < 32 && Median(outLight) > 120 && Median(inLight) > 120)) candidate.WeakBrightEdges++;
            }
            // Example for the score below: Support 0.8, Contrast 35, Area 0.49, four strong sides
            // and no border sides give 0.40 + 0.10 + 0.14 + 0.10 = 0.74.
            candidate.Support = support.Average(); candidate.Contrast = contrast.Average();
            // Favor edges backed by real color change rather than merely largest geometry.
            candidate.Score = 0.50 * candidate.Support + 0.20 * Math.Min(1, candidate.Contrast / 70) + 0.20 * Math.Sqrt(candidate.Area) + 0.10 * candidate.StrongEdges / 4 - 0.08 * candidate.BorderEdges;
            candidates.Add(candidate);
        }

        /// <summary>
        /// Collects classic outlines from three binary images of the blurred gray sample. For each
        /// of the 60 largest external contours covering at least 12% of the sample, three polygon
        /// tolerances (1.2%, 2% and 3.5% of the perimeter) are tried, and each convex four-point
        /// result becomes a classic-contour candidate.
        /// </summary>
        private static void CollectContourCandidates(Mat sample, List<EdgeCandidate> candidates, byte[] colors)
        {
            using (var gray = new Mat()) using (var blurred = new Mat()) using (var mask = new Mat()) using (var converted = new Mat()) using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
            {
                Cv2.CvtColor(sample, gray, ColorConversionCodes.BGR2GRAY); Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(5, 5), 0);
                for (int mode = 0; mode < 3; mode++)
                {
                    // Mode 0 uses an Otsu threshold, modes 1 and 2 closed Canny edges at two sensitivities.
                    if (mode == 0) Cv2.Threshold(blurred, mask, 0, 255, ThresholdTypes.Otsu);
                    else { Cv2.Canny(blurred, converted, mode == 1 ? 30 : 60, mode == 1 ? 90 : 160); Cv2.MorphologyEx(converted, mask, MorphTypes.Close, kernel); }
                    Point[][] contours; HierarchyIndex[] hierarchy; Cv2.FindContours(mask, out contours, out hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    foreach (var contour in contours.OrderByDescending(c => Math.Abs(Cv2.ContourArea(c))).Take(60))
                    {
                        if (Math.Abs(Cv2.ContourArea(contour)) < sample.Width * sample.Height * 0.12) continue;
                        foreach (var epsilon in new[] { 0.012, 0.02, 0.035 })
                        {
                            var approx = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * epsilon, true);
                            if (approx.Length != 4 || !Cv2.IsContourConvex(approx)) continue;
                            var ordered = OrderCorners(approx.Select(p => new Point2f((float)p.X / (sample.Width - 1), (float)p.Y / (sample.Height - 1))).ToArray());
                            // Skips an outline whose four corners all sit within 0.6% of the image
                            // corners, which is the photo frame itself rather than a page.
                            if (!ordered.All(p => (p.X < 0.006 || p.X > 0.994) && (p.Y < 0.006 || p.Y > 0.994))) AddCandidate(candidates, ordered, "classic-contour", colors, sample.Width, sample.Height);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves each side of an outline onto the strongest nearby color step, then rebuilds the
        /// corners as intersections of the moved sides. Works in pixels of the colors sample and
        /// returns normalized corners, or null when a side is too short, two lines are parallel, a
        /// corner leaves the image, or the result moves or resizes too much.
        /// </summary>
        private static Point2f[] RefineToPaperEdges(Point2f[] normalized, byte[] colors, int width, int height)
        {
            var lineStarts = new Point2f[4]; var lineEnds = new Point2f[4];
            for (int i = 0; i < 4; i++)
            {
                var from = Pixel(normalized[i], width, height); var to = Pixel(normalized[(i + 1) % 4], width, height);
                var dx = to.X - from.X; var dy = to.Y - from.Y; var length = Math.Sqrt(dx * dx + dy * dy);
                // The normal points into the outline, so positive offsets move a side inward and
                // negative ones outward. A side shorter than 16 pixels returns null.
                var nx = -dy / length; var ny = dx / length; if (length < 16) return null;
                // Example: a 1000 × 750 sample searches from 52 pixels outward to 14 pixels
                // inward.
                var maximumOutset = (int)Math.Min(52, Math.Max(width, height) * 0.1);
                var maximumInset = Math.Max(5, Math.Max(width, height) / 70);
                double bestScore = double.NegativeInfinity; int bestDistance = 0;
                for (int distance = -maximumOutset; distance <= maximumInset; distance++)
                {
                    var differences = new List<double>();
                    for (int step = 3; step <= 27; step++)
                    {
                        var fraction = step / 30.0;
                        double difference, a, b;
                        if (ColorDifference(colors, width, height, from.X + dx * fraction + nx * distance, from.Y + dy * fraction + ny * distance, nx, ny, 3, out difference, out a, out b)) differences.Add(difference);
                    }
                    if (differences.Count < 12) continue;
                    // The score favours a strong, consistent step and penalizes distance, inward
                    // moves more than outward ones. Example: median step 30 with 20 of 25 samples
                    // at 16 or more gives 30 + 9.6 = 39.6; at offset −10 it loses 0.9, at +10 it
                    // loses 2.4.
                    var score = Median(differences) + 12.0 * differences.Count(v => v >= 16) / differences.Count - Math.Abs(distance) * 0.09 - Math.Max(0, distance) * 0.15;
                    if (score > bestScore) { bestScore = score; bestDistance = distance; }
                }
                // Without a clear step, a best score below 12, the side keeps its original
                // endpoints.
                if (bestScore < 12) { lineStarts[i] = from; lineEnds[i] = to; continue; }

                // A short line fit is a safer subpixel correction than moving each corner independently.
                var t = new List<double>(); var offsets = new List<double>();
                for (int step = 3; step <= 27; step++)
                {
                    // Each sample position searches ±6 pixels around the chosen offset with a
                    // 2-pixel probe, paying 0.6 per pixel of departure; only samples reaching 12
                    // join the fit, with t running from −0.4 to 0.4 along the side.
                    var fraction = step / 30.0; double best = 0, bestOffset = bestDistance;
                    for (int refine = -6; refine <= 6; refine++)
                    {
                        var offset = bestDistance + refine; double difference, a, b;
                        if (!ColorDifference(colors, width, height, from.X + dx * fraction + nx * offset, from.Y + dy * fraction + ny * offset, nx, ny, 2, out difference, out a, out b)) continue;
                        var value = difference - Math.Abs(refine) * 0.6; if (value > best) { best = value; bestOffset = offset; }
                    }
                    if (best >= 12) { t.Add(fraction - 0.5); offsets.Add(bestOffset); }
                }
                // Least-squares line offset = intercept + slope × t, refitted up to three times
                // while dropping samples more than 3.5 pixels off; if fewer than 8 samples remain,
                // the single best offset is used without slope.
                double intercept = bestDistance, slope = 0;
                if (t.Count >= 8)
                {
                    for (int iteration = 0; iteration < 3; iteration++)
                    {
                        var meanT = t.Average(); var meanY = offsets.Average();
                        var denominator = t.Sum(value => (value - meanT) * (value - meanT)); if (denominator < .01) break;
                        slope = t.Select((value, index) => (value - meanT) * (offsets[index] - meanY)).Sum() / denominator;
                        intercept = meanY - slope * meanT;
                        if (iteration < 2) for (int point = t.Count - 1; point >= 0; point--) if (Math.Abs(offsets[point] - intercept - slope * t[point]) > 3.5) { t.RemoveAt(point); offsets.RemoveAt(point); }
                        if (t.Count < 8) { intercept = bestDistance; slope = 0; break; }
                    }
                }
                // The fitted line is evaluated at t = −0.5 and 0.5, the side's two ends, and
                // shifted along the normal.
                lineStarts[i] = new Point2f((float)(from.X + nx * (intercept - .5 * slope)), (float)(from.Y + ny * (intercept - .5 * slope)));
                lineEnds[i] = new Point2f((float)(to.X + nx * (intercept + .5 * slope)), (float)(to.Y + ny * (intercept + .5 * slope)));
            }
            var corners = new Point2f[4];
            // Vertex i is where side i − 1, which ends there, meets side i.
            for (int vertex = 0; vertex < 4; vertex++)
            {
                Point2f intersection;
                if (!IntersectLines(lineStarts[(vertex + 3) % 4], lineEnds[(vertex + 3) % 4], lineStarts[vertex], lineEnds[vertex], out intersection)) return null;
                if (intersection.X < -2 || intersection.Y < -2 || intersection.X > width + 1 || intersection.Y > height + 1) return null;
                corners[vertex] = new Point2f((float)Math.Max(0, Math.Min(1, intersection.X / (width - 1))), (float)Math.Max(0, Math.Min(1, intersection.Y / (height - 1))));
            }
            // The refined outline must stay valid, within corner RMS 0.12 of the input, and keep
            // between 90% and 175% of its area, so refinement may grow an outline much more than
            // it may shrink it.
            if (!TryCorners(corners) || CornerRms(corners, normalized) > 0.12 || SignedArea(corners) < SignedArea(normalized) * 0.90 || SignedArea(corners) > SignedArea(normalized) * 1.75) return null;
            return corners;
        }

        /// <summary>
        /// Intersects the infinite lines through a–b and c–d by solving for the parameter t along
        /// a–b; nearly parallel lines, with a determinant below 0.0001 in pixel units, return
        /// false.
        /// </summary>
        private static bool IntersectLines(Point2f a, Point2f b, Point2f c, Point2f d, out Point2f result)
        {
            var d1x = b.X - a.X; var d1y = b.Y - a.Y; var d2x = d.X - c.X; var d2y = d.Y - c.Y;
            var determinant = d1x * d2y - d1y * d2x;
            if (Math.Abs(determinant) < 0.0001) { result = new Point2f(); return false; }
            var t = ((c.X - a.X) * d2y - (c.Y - a.Y) * d2x) / determinant;
            result = new Point2f((float)(a.X + t * d1x), (float)(a.Y + t * d1y)); return true;
        }

        private static Point2f Pixel(Point2f normalized, int width, int height)
        {
            return new Point2f(normalized.X * (width - 1), normalized.Y * (height - 1));
        }

        /// <summary>
        /// Sorts the caller's list in place and returns the upper middle element for even counts;
        /// an empty list throws. C# picks this overload for List&lt;double&gt; arguments, while
        /// arrays and LINQ sequences go to the interpolating Median below, so the two can differ on
        /// even counts.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort(); return values[values.Count / 2];
        }

        /// <summary>
        /// Samples one pixel distance along the normal and one against it, rounded to whole pixels,
        /// and reports their mean absolute channel difference and each pixel's mean brightness.
        /// Example: inside (200,200,200) and outside (60,70,80) give a difference of 130. Returns
        /// false when either pixel is outside the image.
        /// </summary>
        private static bool ColorDifference(byte[] colors, int width, int height, double x, double y, double nx, double ny, double distance, out double difference, out double insideLight, out double outsideLight)
        {
            var xi = (int)Math.Round(x + nx * distance); var yi = (int)Math.Round(y + ny * distance);
            var xo = (int)Math.Round(x - nx * distance); var yo = (int)Math.Round(y - ny * distance);
            difference = insideLight = outsideLight = 0;
            if (xi < 0 || yi < 0 || xo < 0 || yo < 0 || xi >= width || xo >= width || yi >= height || yo >= height) return false;
            int inIndex = (yi * width + xi) * 3, outIndex = (yo * width + xo) * 3;
            for (int i = 0; i < 3; i++) { difference += Math.Abs(colors[inIndex + i] - colors[outIndex + i]) / 3.0; insideLight += colors[inIndex + i] / 3.0; outsideLight += colors[outIndex + i] / 3.0; }
            return true;
        }

        /// <summary>
        /// Checks the model outline on a copy of at most 900 pixels. Each side gets 17 sample pairs
        /// straddling it at max(3, longest side / 110) pixels; sides with at least 6 pairs count as
        /// useful, and useful sides with little change and bright surroundings are counted in
        /// supported. Returns true when fewer than two sides were useful or fewer than two matched
        /// that weak bright pattern; a side shorter than 8 pixels returns false.
        /// </summary>
        private static bool HasOuterEdgeEvidence(Mat image, Point2f[] corners)
        {
            using (var sample = ResizeForPreview(image, 900))
            {
                var colors = ImageBytes(sample, 3); int useful = 0, supported = 0;
                for (int side = 0; side < 4; side++)
                {
                    var from = corners[side]; var to = corners[(side + 1) % 4];
                    var x = from.X * (sample.Width - 1); var y = from.Y * (sample.Height - 1);
                    var dx = to.X * (sample.Width - 1) - x; var dy = to.Y * (sample.Height - 1) - y;
                    var length = Math.Sqrt(dx * dx + dy * dy); if (length < 8) return false;
                    var nx = -dy / length; var ny = dx / length; var differences = new List<double>(); var outside = new List<double>(); var inside = new List<double>();
                    var offset = Math.Max(3, Math.Max(sample.Width, sample.Height) / 110.0);
                    for (int step = 2; step <= 18; step++)
                    {
                        var fraction = step / 20.0; var pointX = x + dx * fraction; var pointY = y + dy * fraction;
                        int xi = (int)Math.Round(pointX + nx * offset), yi = (int)Math.Round(pointY + ny * offset), xo = (int)Math.Round(pointX - nx * offset), yo = (int)Math.Round(pointY - ny * offset);
                        if (xi < 0 || yi < 0 || xo < 0 || yo < 0 || xi >= sample.Width || xo >= sample.Width || yi >= sample.Height || yo >= sample.Height) continue;
                        int ii = (yi * sample.Width + xi) * 3, oi = (yo * sample.Width + xo) * 3;
                        differences.Add((Math.Abs(colors[ii] - colors[oi]) + Math.Abs(colors[ii + 1] - colors[oi + 1]) + Math.Abs(colors[ii + 2] - colors[oi + 2])) / 3.0);
                        // outside collects the pixel taken against the normal, beyond the outline,
                        // and inside the pixel along the normal.

                        outside.Add((colors[oi] + colors[oi + 1] + colors[oi + 2]) / 3.0);
                        inside.Add((colors[ii] + colors[ii + 1] + colors[ii + 2]) / 3.0);

                    }
                    if (differences.Count < 6) continue; useful++; differences.Sort(); outside.Sort(); inside.Sort();
                    var difference = differences[differences.Count / 2]; var outsideLight = outside[outside.Count / 2]; var insideLight = inside[inside.Count / 2];
                    if ((difference < 10 && outsideLight > 110) || (difference < 40 && outsideLight > 120 && insideLight > 120)) supported++;
                }
                return useful < 2 || supported < 2;
            }
        }

        /// <summary>
        /// Whitens smooth paper and gives neutral strokes a slight edge, tile by tile over 768 ×
        /// 512 regions with 6 pixels of context. Mode crisp applies the full correction, any other
        /// finish mode 65%. source must be 8-bit three-channel, since pixels are read and written
        /// as three bytes.
        /// </summary>
        private static Mat FinishDocument(Mat source, string mode)
        {
            var strength = mode == "crisp" ? 1.0 : 0.65;
            var result = new Mat(source.Size(), source.Type());
            try
            {
                // Tiles include 6-pixel context so background estimation and filtering have no artificial seams.
                for (int top = 0; top < source.Height; top += 512) for (int left = 0; left < source.Width; left += 768)
                {
                    int x0 = Math.Max(0, left - 6), y0 = Math.Max(0, top - 6);
                    int x1 = Math.Min(source.Width, left + 768 + 6), y1 = Math.Min(source.Height, top + 512 + 6);
                    int outWidth = Math.Min(768, source.Width - left), outHeight = Math.Min(512, source.Height - top);
                    using (var tileColor = new Mat(source, new Rect(x0, y0, x1 - x0, y1 - y0)))
                    using (var gray = new Mat()) using (var grayFloat = new Mat()) using (var blurred = new Mat()) using (var mask = new Mat(tileColor.Rows, tileColor.Cols, MatType.CV_32FC1)) using (var grown = new Mat()) using (var feathered = new Mat()) using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
                    {
                        Cv2.CvtColor(tileColor, gray, ColorConversionCodes.BGR2GRAY); gray.ConvertTo(grayFloat, MatType.CV_32FC1, 1, 0);
                        // A light blur of the gray tile is the local reference for ink contrast.
                        Cv2.GaussianBlur(grayFloat, blurred, new OpenCvSharp.Size(7, 7), .85, .85);
                        var colorBytes = ImageBytes(tileColor, 3); var grayBytes = ImageBytes(gray, 1); var background = FloatPixels(blurred, 1); var inkMask = new float[background.Length];
                        // The ink mask rises where a pixel differs from the blurred tile by more
                        // than about 0.6 levels, reaching 1 at 3.6, or where chroma exceeds 8,
                        // reaching 1 at 30.
                        for (int p = 0, c = 0; p < inkMask.Length; p++, c += 3)
                        {
                            var chroma = Math.Max(colorBytes[c], Math.Max(colorBytes[c + 1], colorBytes[c + 2])) - Math.Min(colorBytes[c], Math.Min(colorBytes[c + 1], colorBytes[c + 2]));
                            // Preserve muted pencil and stamp ink: sufficiently dark relative to paper or inherently chromatic.
                            inkMask[p] = (float)Math.Max(SmoothStep((Math.Abs(grayBytes[p] - background[p]) - .6) / 3), SmoothStep((chroma - 8) / 22));
                        }
                        // Dilating and then feathering the ink mask keeps the paper lift away from
                        // stroke edges.
                        Marshal.Copy(inkMask, 0, mask.Data, inkMask.Length); Cv2.Dilate(mask, grown, kernel); Cv2.GaussianBlur(grown, feathered, new OpenCvSharp.Size(5, 5), .65, .65);
                        var featheredInk = FloatPixels(feathered, 1); var row = new byte[outWidth * 3];
                        for (int y = 0; y < outHeight; y++)
                        {
                            for (int x = 0; x < outWidth; x++)
                            {
                                // local indexes the context-padded tile, so output pixel (left +
                                // x, top + y) is found at offset (left − x0 + x, top − y0 + y).
                                int local = (top + y - y0) * tileColor.Width + left + x - x0, color = local * 3;
                                int darkest = Math.Min(colorBytes[color], Math.Min(colorBytes[color + 1], colorBytes[color + 2]));
                                int brightest = Math.Max(colorBytes[color], Math.Max(colorBytes[color + 1], colorBytes[color + 2]));
                                // Chroma guard preserves colored marks; brightness guard protects pale paper.
                                var neutral = 1 - SmoothStep((brightest - darkest - 8) / 22);
                                // paperMask reaches 1 only for neutral pixels whose darkest
                                // channel is at least 244, fades to 0 at 208, and is 0 on ink.
                                var paperMask = SmoothStep((darkest - 208) / 36) * Math.Max(0, 1 - featheredInk[local]) * neutral;
                                // Example in crisp mode: BGR (228,230,232), gray 230, equal blur
                                // and no ink give neutral 1, paperMask ≈ 0.58 and requestedDepth =
                                // 25 × 0.58 × 0.72 ≈ 10.5 with no edge bias, so the pixel becomes
                                // about (239,241,243).
                                var requestedDepth = (255 - grayBytes[local]) * paperMask * 0.72;
                                // Negative unsharp bias is a small halo only; it avoids erasing the inner pixels of strokes.
                                var edgeBias = Math.Min(Math.Max(0, background[local] - grayBytes[local] - 1.5) * 0.85, 12) * neutral;
                                // Negative corrections darken neutral pixels lying more than 1.5
                                // levels below their blurred surroundings, by at most 12 ×
                                // strength.
                                var correction = strength * (requestedDepth - edgeBias);
                                int destination = x * 3; row[destination] = Byte(colorBytes[color] + correction); row[destination + 1] = Byte(colorBytes[color + 1] + correction); row[destination + 2] = Byte(colorBytes[color + 2] + correction);
                            }
                            // Writes straight into the result row at the tile's own columns,
                            // leaving the context pixels to their own tiles.
                            Marshal.Copy(row, 0, new IntPtr(result.Ptr(top + y).ToInt64() + left * 3), row.Length);
                        }
                    }
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Applies the steps in a fixed order: shadow handling at EffectiveStrength, optional
        /// denoise, optional finish, brightness and contrast, then color, gray or
        /// adaptive-threshold output. working always holds a Mat this method owns; each step
        /// replaces and disposes it, and the finally block releases whatever is still owned.
        /// </summary>
        private static Mat EnhanceConfigured(Mat image, ScanOptions options, List<string> warnings, List<string> notes)
        {
            Mat working = null, denoised = null;
            var strength = options.EffectiveStrength;
            try
            {
                // The model result is blended back with the input by strength; example strength 60
                // gives 40% input and 60% model output.
                if (options.ShadowMode == "model" && strength > 0) { warnings.Add("强去阴影可能淡化底纹、淡章和照片细节；证书、照片与深色封皮建议使用保真预设。"); working = ScanAiBridge.RemoveShadows(image, options.ModelsDirectory, options.ShadowModelsDirectory); if (strength < 100) Cv2.AddWeighted(image, 1 - strength / 100.0, working, strength / 100.0, 0, working); }
                else if (options.ShadowMode == "preserve" && strength > 0) working = EnhancePreserveInk(image, strength, options.CreaseMode);
                else if (options.ShadowMode == "local" && strength > 0) working = EnhanceLocalColor(image, strength);
                else working = image.Clone();
                // Ownership moves from denoised to working, and denoised is cleared so finally
                // cannot free the image twice.
                if (options.Denoise == "light") { denoised = new Mat(); Cv2.BilateralFilter(working, denoised, 5, 10, 3); working.Dispose(); working = denoised; denoised = null; }
                else if (options.Denoise == "strong") { warnings.Add("较强去噪会柔化细小笔画、底纹和照片纹理，可切换轻度或关闭后比较。"); denoised = DenoiseTiled(working); working.Dispose(); working = denoised; denoised = null; }
                // FinishApplied is set only when FinishDocument actually ran; Execute reports it.
                if (options.FinishMode != "off")
                {
                    if (options.BaseStyle == "photo" || options.BaseStyle == "certificate" || Math.Min(working.Width, working.Height) < 16) notes.Add("清晰净白已跳过：保真预设或图片过小，保留原有细节。");
                    else { denoised = FinishDocument(working, options.FinishMode); working.Dispose(); working = denoised; denoised = null; options.FinishApplied = true; notes.Add("清晰净白：轻度增强中性笔画边缘、提亮平滑纸面；彩色墨迹受保护，不重建模糊文字。"); }
                }
                ApplyTone(working, options.Brightness, options.Contrast);
                // Clearing working hands the Mat to the caller instead of disposing it in finally.
                if (options.ColorMode == "color") { var colorResult = working; working = null; return colorResult; }
                using (var gray = new Mat())
                {
                    Cv2.CvtColor(working, gray, ColorConversionCodes.BGR2GRAY);
                    // Cloned because gray is disposed when the using block ends.
                    if (options.ColorMode == "gray") return gray.Clone();
                    using (var binary = new Mat())
                    {
                        // Window scales with the page so the same slider produces comparable text thickness.
                        var window = Math.Max(15, (int)Math.Round(Math.Min(image.Width, image.Height) / 22.0)); if (window % 2 == 0) window++;
                        // Pixels brighter than their Gaussian-weighted local mean minus 10 become
                        // white, the rest black.
                        Cv2.AdaptiveThreshold(gray, binary, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, window, 10);
                        return binary.Clone();
                    }
                }
            }
            finally { if (working != null) working.Dispose(); if (denoised != null) denoised.Dispose(); }
        }

        // Normalizes the local paper brightness and scales all three channels by one gain, so ink hue is kept.
        private static Mat EnhanceLocalColor(Mat source, int strength)
        {
            using (var gray = new Mat()) using (var meanGray = new Mat())
            {
                Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
                // A small box blur is the local reference that tells whether a pixel is darker than its neighbours.
                Cv2.Blur(gray, meanGray, new OpenCvSharp.Size(3, 3), new Point(-1, -1), BorderTypes.Default);
                // meanBytes is the 3 × 3 mean of gray; notDarker below stays 1 unless a pixel is
                // more than one level below that mean and reaches 0 at seven levels below, so fine
                // dark details get no faintMark lift.
                var colorBytes = ImageBytes(source, 3); var grayBytes = ImageBytes(gray, 1); var meanBytes = ImageBytes(meanGray, 1);
                using (var paper = EstimateLocalPaper(colorBytes, gray))
                {
                    var paperValues = new float[checked(source.Width * source.Height)];
                    Marshal.Copy(paper.Data, paperValues, 0, paperValues.Length);
                    var result = new byte[colorBytes.Length]; double proportion = strength / 100.0;
                    for (int pixel = 0, color = 0; pixel < paperValues.Length; pixel++, color += 3)
                    {
                        double b = colorBytes[color], g = colorBytes[color + 1], r = colorBytes[color + 2];
                        double localGray = grayBytes[pixel], max = Math.Max(b, Math.Max(g, r)), min = Math.Min(b, Math.Min(g, r));
                        // localPaper is the estimated paper gray, floored at 48; relative near 1
                        // means the pixel matches the paper.
                        double localPaper = Math.Max(48, paperValues[pixel]), relative = localGray / localPaper;
                        double localBalance = Math.Min(r - g, r - b);
                        double notDarker = 1 - SmoothStep((meanBytes[pixel] - localGray - 1) / 6);
                        double neutral = 1 - SmoothStep((max - min - 8) / 24);
                        double pinkish = SmoothStep((localBalance - 2) / 8);
                        double faintMark = SmoothStep((relative - 0.87) / 0.12) * notDarker * neutral * (1 - pinkish);
                        // The gain lifts paper toward 250 but stays within 0.8 to 2.2 and never
                        // pushes the brightest channel past 253.
                        double paperGain = Math.Min(Clamp(250 / localPaper, .8, 2.2), 253 / Math.Max(1, max));
                        double scanned = localGray * paperGain;
                        // After removing a 4-level black offset, a gentle curve maps paper-level
                        // gray to about 250.
                        double normalized = Math.Pow(Clamp((scanned - 4) / 246, 0, 1), 1.035) * 250;
                        // Faint neutral marks close to the paper tone are lifted further toward white.
                        normalized += .35 * faintMark * Math.Max(0, 250 - normalized);
                        // target is one factor applied to all three channels, so hue is kept,
                        // capped so no channel exceeds 255. Example ignoring the faintMark lift:
                        // BGR (178,180,182) on paper 200 gives gain 1.25, scanned 225, normalized
                        // ≈ 224 and a factor of about 1.24, so at strength 100 the first channel
                        // becomes about 221.
                        double target = Math.Min(paperGain * normalized / Math.Max(.01, scanned), 255 / Math.Max(1, max));
                        // proportion blends between factor 1, the unchanged pixel, and target.
                        result[color] = Byte(b * ((1 - proportion) + proportion * target));
                        result[color + 1] = Byte(g * ((1 - proportion) + proportion * target));
                        result[color + 2] = Byte(r * ((1 - proportion) + proportion * target));
                    }
                    var dst = new Mat(source.Height, source.Width, MatType.CV_8UC3);
                    Marshal.Copy(result, 0, dst.Data, result.Length);
                    return dst;
                }
            }
        }

        /// <summary>
        /// Builds a float paper-brightness field the size of gray. A close (dilate then erode) with
        /// a small elliptical kernel removes dark marks narrower than the kernel; a broader close
        /// gives a smoother estimate. Example: a 2400-pixel longest side gives kernels of 31 and
        /// 101 pixels.
        /// </summary>
        private static Mat EstimateLocalPaper(byte[] bgr, Mat gray)
        {
            var smallKernel = Math.Max(9, (int)Math.Round(Math.Max(gray.Width, gray.Height) / 80.0)); if (smallKernel % 2 == 0) smallKernel++;
            var broadKernel = Math.Max(smallKernel, (int)Math.Round(Math.Max(gray.Width, gray.Height) / 24.0)); if (broadKernel % 2 == 0) broadKernel++;
            using (var smallMax = new Mat()) using (var smallSmoothed = new Mat()) using (var broadMax = new Mat()) using (var broadSmoothed = new Mat())
            using (var smallKernelMat = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(smallKernel, smallKernel)))
            using (var broadKernelMat = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(broadKernel, broadKernel)))
            {
                Cv2.MorphologyEx(gray, smallMax, MorphTypes.Close, smallKernelMat, new Point(-1, -1), 1, BorderTypes.Default);
                Cv2.GaussianBlur(smallMax, smallSmoothed, new OpenCvSharp.Size(0, 0), smallKernel / 9.0, smallKernel / 9.0, BorderTypes.Default);
                Cv2.MorphologyEx(gray, broadMax, MorphTypes.Close, broadKernelMat, new Point(-1, -1), 1, BorderTypes.Default);
                Cv2.GaussianBlur(broadMax, broadSmoothed, new OpenCvSharp.Size(0, 0), Math.Max(1, broadKernel / 12.0), Math.Max(1, broadKernel / 12.0), BorderTypes.Default);
                var small = ImageBytes(smallSmoothed, 1); var broad = ImageBytes(broadSmoothed, 1); var field = new float[small.Length];
                for (int index = 0, color = 0; index < field.Length; index++, color += 3)
                {
                    // Reddish pixels lean toward the broad estimate so creamy or aged paper is kept.
                    var reddish = SmoothStep((Math.Min(bgr[color + 2] - bgr[color + 1], bgr[color + 2] - bgr[color]) - 2) / 8.0);
                    // Pixels whose third channel exceeds both others by more than 2 start taking
                    // the broad estimate, fully at 10 more; the broad value only counts where it
                    // is brighter than the small one.
                    field[index] = (float)(small[index] + reddish * Math.Max(0, broad[index] - small[index]));
                }
                var result = new Mat(gray.Height, gray.Width, MatType.CV_32FC1);
                Marshal.Copy(field, 0, result.Data, field.Length);
                return result;
            }
        }

        /// <summary>
        /// Runs colored non-local-means (filter strength 3 for luminance and color, 7-pixel
        /// template, 21-pixel search window) on 768-pixel tiles padded by up to 16 pixels, and
        /// copies only each tile's own region into the result. source must be 8-bit three-channel.
        /// </summary>
        private static Mat DenoiseTiled(Mat source)
        {
            // Colored NLM runs tile by tile with 16 pixels of context, which keeps memory bounded without seams.
            var result = new Mat(source.Height, source.Width, MatType.CV_8UC3);
            try
            {
                for (int top = 0; top < source.Height; top += 768) for (int left = 0; left < source.Width; left += 768)
                {
                    int x0 = Math.Max(0, left - 16), y0 = Math.Max(0, top - 16), x1 = Math.Min(source.Width, left + 768 + 16), y1 = Math.Min(source.Height, top + 768 + 16);
                    int width = Math.Min(768, source.Width - left), height = Math.Min(768, source.Height - top);
                    using (var tile = new Mat(source, new Rect(x0, y0, x1 - x0, y1 - y0)))
                    using (var denoisedTile = new Mat())
                    using (var target = new Mat(result, new Rect(left, top, width, height)))
                    {
                        Cv2.FastNlMeansDenoisingColored(tile, denoisedTile, 3f, 3f, 7, 21);
                        using (var crop = new Mat(denoisedTile, new Rect(left - x0, top - y0, width, height))) crop.CopyTo(target);
                    }
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Edits the image in place. Contrast scales the distance from mid-gray by 1.025 per step
        /// and brightness adds 2 levels per step. Example: contrast 10 and brightness 5 turn 200
        /// into (200 − 127.5) × 1.28 + 127.5 + 10 ≈ 230. With both zero the pixels are untouched.
        /// The image must be continuous 8-bit three-channel, since the bytes are copied back in one
        /// block.
        /// </summary>
        private static void ApplyTone(Mat image, int brightness, int contrast)
        {
            if (brightness == 0 && contrast == 0) return;
            double factor = Math.Pow(1.025, contrast); double offset = brightness * 2.0;
            var bytes = ImageBytes(image, 3);
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Byte((bytes[i] - 127.5) * factor + 127.5 + offset);
            Marshal.Copy(bytes, 0, image.Data, bytes.Length);
        }

        /// <summary>
        /// Copies pixels into a packed byte array, dropping any row padding; channels must match
        /// the 8-bit Mat's channel count.
        /// </summary>
        internal static byte[] ImageBytes(Mat image, int channels)
        {
            var rowBytes = checked(image.Width * channels); var bytes = new byte[checked(rowBytes * image.Height)];
            if (image.IsContinuous()) Marshal.Copy(image.Data, bytes, 0, bytes.Length);
            else for (int row = 0; row < image.Height; row++) Marshal.Copy(new IntPtr(image.Data.ToInt64() + (long)row * image.Step()), bytes, row * rowBytes, rowBytes);
            return bytes;
        }

        /// <summary>
        /// Cubic ease 3x² − 2x³ of the clamped input: 0 at or below 0, 1 at or above 1, 0.5 at 0.5
        /// and about 0.16 at 0.25.
        /// </summary>
        private static double SmoothStep(double value) { var x = Clamp(value, 0, 1); return x * x * (3 - 2 * x); }
        private static double Clamp(double value, double minimum, double maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }
        /// <summary>
        /// Rounds and clamps to 0..255.
        /// </summary>
        private static byte Byte(double value) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value))); }

        // Conservative color normalization: preserve ink hue, lift surrounding paper locally,
        // and keep the configurable shadow/denoise/tone controls usable.
        private static Mat EnhancePreserveInk(Mat source, int strength, string creaseMode)
        {
            // The paper color is estimated on a copy of at most 2048 pixels, then sampled
            // bilinearly for every full-resolution pixel, so the estimate's memory stays bounded.
            using (var sample = ResizeForPreview(source, 2048))
            using (var paper = EstimateColorPaper(sample))
            {
                int width = sample.Width, height = sample.Height;
                var broad = FloatPixels(paper, 3);
                float[] fine = null, protection = null;
                // Crease fields need a sample of at least 16 × 16 pixels.
                if (creaseMode != "off" && width >= 16 && height >= 16)
                {
                    // A finer paper estimate catches local creases; the protection field keeps marks and colored ink out of it.
                    EstimateCreaseFields(sample, broad, out fine, out protection);
                }
                var result = new Mat(source.Height, source.Width, MatType.CV_8UC3);
                try
                {
                    var input = new byte[source.Width * 3]; var output = new byte[input.Length];
                    double proportion = strength / 100.0;
                    // Crease lifting uses 70% weight for every enabled crease mode except strong,
                    // which uses the full weight.
                    double creaseProportion = creaseMode == "strong" ? 1 : .7;
                    for (int y = 0; y < source.Height; y++)
                    {
                        Marshal.Copy(source.Ptr(y), input, 0, input.Length);
                        // Maps a full-resolution pixel centre onto the sample grid and clamps it,
                        // so pixels at the edges reuse the outermost sample.
                        double sampleY = Math.Max(0, Math.Min(height - 1, (y + .5) * height / source.Height - .5));
                        int y0 = (int)sampleY, y1 = Math.Min(height - 1, y0 + 1); double fy = sampleY - y0;
                        for (int x = 0; x < source.Width; x++)
                        {
                            double sampleX = Math.Max(0, Math.Min(width - 1, (x + .5) * width / source.Width - .5));
                            int x0 = (int)sampleX, x1 = Math.Min(width - 1, x0 + 1); double fx = sampleX - x0;
                            int i = x * 3;
                            // Each channel is divided by the matching channel of the broad paper
                            // estimate, so paper goes to white while ink keeps its channel ratios.
                            double blue = PreserveTone(input[i], SampleField(broad, width, x0, x1, y0, y1, fx, fy, 3, 0));
                            double green = PreserveTone(input[i + 1], SampleField(broad, width, x0, x1, y0, y1, fx, fy, 3, 1));
                            double red = PreserveTone(input[i + 2], SampleField(broad, width, x0, x1, y0, y1, fx, fy, 3, 2));
                            if (fine != null)
                            {
                                double guard = SampleField(protection, width, x0, x1, y0, y1, fx, fy, 1, 0);
                                // Only results that are already light (above 190, fully above 235)
                                // and unguarded by the protection field are lifted further toward
                                // the finer paper estimate; Max(0, …) means creases can only be
                                // brightened. Example: lowest channel 212.5, guard 0.2 and weight
                                // 0.7 give 0.5 × 0.8 × 0.7 = 0.28.
                                double foreground = Clamp((Math.Min(blue, Math.Min(green, red)) - 190) / 45, 0, 1) * (1 - guard) * creaseProportion;
                                blue += foreground * Math.Max(0, PreserveTone(input[i], SampleField(fine, width, x0, x1, y0, y1, fx, fy, 3, 0)) - blue);
                                green += foreground * Math.Max(0, PreserveTone(input[i + 1], SampleField(fine, width, x0, x1, y0, y1, fx, fy, 3, 1)) - green);
                                red += foreground * Math.Max(0, PreserveTone(input[i + 2], SampleField(fine, width, x0, x1, y0, y1, fx, fy, 3, 2)) - red);
                            }
                            // The output moves from the input toward the corrected value by
                            // strength / 100.
                            output[i] = Byte(input[i] + proportion * (blue - input[i]));
                            output[i + 1] = Byte(input[i + 1] + proportion * (green - input[i + 1]));
                            output[i + 2] = Byte(input[i + 2] + proportion * (red - input[i + 2]));

                        }
                        Marshal.Copy(output, 0, result.Ptr(y), output.Length);
                    }
                    return result;
                }
                catch { result.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Ratio to paper with a 3.5% black offset, scaled to 0..255. Example: value 200 on paper
        /// 220 gives (0.909 − 0.035) / 0.955 × 255 ≈ 233, while a pixel equal to its paper reaches
        /// 255. Paper below 45 is treated as 45.
        /// </summary>
        private static double PreserveTone(double value, double paper) { return Clamp((value / Math.Max(45, paper) - .035) / .955, 0, 1) * 255; }
        /// <summary>
        /// Returns a smoothed per-channel paper estimate as a 32-bit float three-channel Mat.
        /// Example: a 2048-pixel longest side gives a 59-pixel kernel and a blur sigma of 5.9.
        /// </summary>
        private static Mat EstimateColorPaper(Mat sample)
        {
            var kernel = Math.Max(3, ((int)Math.Round(Math.Max(sample.Width, sample.Height) / 35.0)) | 1);
            using (var kernelMat = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(kernel, kernel)))
            using (var max = new Mat()) using (var floatMax = new Mat()) using (var result = new Mat())
            {
                // Closing estimates the surrounding paper while removing dark ink narrower than the kernel.
                Cv2.MorphologyEx(sample, max, MorphTypes.Close, kernelMat, new Point(-1, -1), 1, BorderTypes.Default);
                max.ConvertTo(floatMax, MatType.CV_32FC3);
                Cv2.GaussianBlur(floatMax, result, new OpenCvSharp.Size(0, 0), Math.Max(.8, kernel / 10.0), Math.Max(.8, kernel / 10.0));
                return result.Clone();
            }
        }

        // The fine estimate tracks small creases; the protection mask marks darker strokes and locally tinted
        // pixels that must not be lifted.
        private static void EstimateCreaseFields(Mat sample, float[] broad, out float[] fine, out float[] protection)
        {
            // Example: a 2048-pixel sample uses a 15-pixel kernel, about a quarter of the broad
            // estimate's.
            var size = Math.Max(3, ((int)Math.Round(Math.Max(sample.Width, sample.Height) / 150.0)) | 1);
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(size, size)))
            using (var max = new Mat()) using (var floatMax = new Mat()) using (var smoothed = new Mat())
            using (var graySource = new Mat()) using (var grayFloat = new Mat()) using (var closedGray = new Mat()) using (var mask = new Mat(sample.Height, sample.Width, MatType.CV_32FC1)) using (var dilated = new Mat()) using (var protectedMask = new Mat()) using (var mini = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
            {
                Cv2.MorphologyEx(sample, max, MorphTypes.Close, kernel, new Point(-1, -1), 1, BorderTypes.Default);
                max.ConvertTo(floatMax, MatType.CV_32FC3);
                // Sigma 0.7 horizontally; a zero vertical sigma makes OpenCV use the same value.
                Cv2.GaussianBlur(floatMax, smoothed, new OpenCvSharp.Size(0, 0), .7, 0);
                fine = FloatPixels(smoothed, 3);
                Cv2.CvtColor(sample, graySource, ColorConversionCodes.BGR2GRAY); graySource.ConvertTo(grayFloat, MatType.CV_32FC1);
                Cv2.MorphologyEx(grayFloat, closedGray, MorphTypes.Close, kernel, new Point(-1, -1), 1, BorderTypes.Default);
                var closedValues = FloatPixels(closedGray, 1); var grayBytes = ImageBytes(graySource, 1); var colors = ImageBytes(sample, 3); var artifact = new float[closedValues.Length];
                for (int pixel = 0, color = 0; pixel < artifact.Length; pixel++, color += 3)
                {
                    var paperB = colors[color] / Math.Max(45.0, broad[color]); var paperG = colors[color + 1] / Math.Max(45.0, broad[color + 1]); var paperR = colors[color + 2] / Math.Max(45.0, broad[color + 2]);
                    // darkStroke measures how much darker a pixel is than its closed surroundings,
                    // reaching 1 at 6.5 levels; localTint measures how unevenly the channels
                    // differ from the broad paper, reaching 1 at a spread of 8%.
                    var darkStroke = Clamp((closedValues[pixel] - grayBytes[pixel] - 1.5) / 5, 0, 1);
                    var localTint = Clamp((Math.Max(paperB, Math.Max(paperG, paperR)) - Math.Min(paperB, Math.Min(paperG, paperR)) - .025) / .055, 0, 1);
                    artifact[pixel] = (float)Math.Max(darkStroke, localTint);
                }
                // The protection mask is dilated by one pixel and slightly blurred so stroke edges
                // are covered as well.
                Marshal.Copy(artifact, 0, mask.Data, artifact.Length); Cv2.Dilate(mask, dilated, mini); Cv2.GaussianBlur(dilated, protectedMask, new OpenCvSharp.Size(0, 0), .7, 0); protection = FloatPixels(protectedMask, 1);
            }
        }

        /// <summary>
        /// Copies a float Mat into a packed array row by row, which also copes with padded rows;
        /// channels must match the Mat.
        /// </summary>
        private static float[] FloatPixels(Mat matrix, int channels)
        {
            var width = matrix.Width * channels; var result = new float[checked(width * matrix.Height)];
            for (int y = 0; y < matrix.Height; y++) Marshal.Copy(matrix.Ptr(y), result, y * width, width);
            return result;
        }

        /// <summary>
        /// Bilinear interpolation in an interleaved float field. Example: corner values 0, 4, 2 and
        /// 6 with fx 0.5 and fy 0.25 give 2 along the top, 4 along the bottom and 2.5 overall.
        /// </summary>
        private static double SampleField(float[] field, int width, int x0, int x1, int y0, int y1, double fx, double fy, int channels, int channel)
        {
            double a = field[(y0 * width + x0) * channels + channel], b = field[(y0 * width + x1) * channels + channel], c = field[(y1 * width + x0) * channels + channel], d = field[(y1 * width + x1) * channels + channel];
            return (a + fx * (b - a)) * (1 - fy) + (c + fx * (d - c)) * fy;
        }

        /// <summary>
        /// Extracts a band depth pixels deep along one image side as BGR bytes laid out sample by
        /// sample, with position 0 always the outermost pixel. Side 0 is left, 1 top, 2 right, 3
        /// bottom; single-channel images are expanded to three equal channels.
        /// </summary>
        private static byte[] SmartBorderStrip(Mat image, int side, int depth)
        {
            int channels = image.Channels();
            int samples = side % 2 == 0 ? image.Height : image.Width;
            var output = new byte[samples * depth * 3];
            if (side % 2 == 0)
            {
                var row = new byte[depth * channels];
                for (int sample = 0; sample < samples; sample++)
                {
                    // Left and right strips copy depth pixels of each row; the right side is read
                    // in reverse so position 0 is the last column.
                    Marshal.Copy(IntPtr.Add(image.Ptr(sample), (side == 0 ? 0 : image.Width - depth) * channels), row, 0, row.Length);
                    for (int pixel = 0; pixel < depth; pixel++)
                    {
                        int source = (side == 0 ? pixel : depth - 1 - pixel) * channels;
                        int target = (sample * depth + pixel) * 3;
                        for (int channel = 0; channel < 3; channel++) output[target + channel] = row[source + (channels == 1 ? 0 : channel)];
                    }
                }
            }
            else
            {
                var row = new byte[image.Width * channels];
                for (int band = 0; band < depth; band++)
                {
                    Marshal.Copy(image.Ptr(side == 1 ? band : image.Height - 1 - band), row, 0, row.Length);
                    for (int sample = 0; sample < samples; sample++) for (int channel = 0; channel < 3; channel++)
                        output[(sample * depth + band) * 3 + channel] = row[sample * channels + (channels == 1 ? 0 : channel)];
                }
            }
            return output;
        }

        private static int SmartLight(byte[] bgr, int pixel)
        {
            int i = pixel * 3;
            return (29 * bgr[i] + 150 * bgr[i + 1] + 77 * bgr[i + 2]) >> 8;
        }

        // Each edge is judged independently from its adjacent paper.
        private static Mat ApplySmartBorder(Mat image, Mat original, ScanOptions options, List<string> notes)
        {
            var effectiveStyle = options.BaseStyle;
            if (effectiveStyle == "photo" || effectiveStyle == "certificate" || Math.Min(image.Width, image.Height) < 96) { notes.Add("智能清边：照片、证书保真或尺寸过小，保留全部边缘。"); return null; }
            // Smart mode compares enhanced pixels with the pre-enhancement page at the same
            // coordinates, so the two must have the same size.
            if (original == null || original.Size() != image.Size()) throw new InvalidOperationException("智能清边的原像素与增强结果坐标不一致。");
            // Per side, the strip covers band pixels that may be cleaned plus depth pixels of
            // reference paper just inside them. owner records which side claimed each rim pixel,
            // so where two sides meet at a corner the first side keeps it; replacement holds each
            // side's 75th-percentile paper color from the enhanced reference zone.
            var band = CleanupBand(image, options); int removed = 0; var layout = new RimLayout(image.Width, image.Height, band); var owner = new byte[layout.Count]; var replacement = new byte[4][]; string[] names = { "左", "上", "右", "下" };
            var evidence = new List<string>();
            for (int side = 0; side < 4; side++)
            {
                int samples = side % 2 == 0 ? image.Height : image.Width;
                int crossSize = side % 2 == 0 ? image.Width : image.Height;
                // Example: band 20 on a 1000-pixel-wide page gives depth 20 and a 40-pixel strip
                // on the left and right; a band of 3 still gets 6 reference pixels.
                int depth = Math.Min(crossSize - band, Math.Max(6, band)), exposedDepth = band + depth;
                var originalStrip = SmartBorderStrip(original, side, exposedDepth);
                var enhancedStrip = SmartBorderStrip(image, side, exposedDepth);
                var histogram = new int[256]; var histogramAfter = new int[256]; var colorHistograms = new[] { new int[256], new int[256], new int[256] };
                for (int sample = 0; sample < samples; sample++) for (int pixel = band; pixel < exposedDepth; pixel++)
                {
                    int index = sample * exposedDepth + pixel; histogram[SmartLight(originalStrip, index)]++; histogramAfter[SmartLight(enhancedStrip, index)]++;
                    for (int channel = 0; channel < 3; channel++) colorHistograms[channel][enhancedStrip[index * 3 + channel]]++;
                }
                // paperLight is the 75th-percentile enhanced luma of the reference zone and
                // paperDark the same for the original; a side whose reference zone is too dark is
                // left alone.
                int paperLight = HistogramPercentile(histogramAfter, samples * depth, .75), paperDark = HistogramPercentile(histogram, samples * depth, .75);
                replacement[side] = new byte[3]; for (int channel = 0; channel < 3; channel++) replacement[side][channel] = (byte)HistogramPercentile(colorHistograms[channel], samples * depth, .75);
                if (paperLight < 170 || paperDark < 85) { evidence.Add(names[side] + "侧纸面证据不足"); continue; }
                var candidate = new byte[samples * band]; var edgeClear = new bool[samples]; var paperLike = new int[samples];
                for (int sample = 0; sample < samples; sample++)
                {
                    int clear = 0; for (int pixel = 0; pixel < exposedDepth; pixel++)
                    {
                        int index = sample * exposedDepth + pixel, originalLight = SmartLight(originalStrip, index), enhancedLight = SmartLight(enhancedStrip, index), color = index * 3;
                        // In the reference zone, a pixel dark both before and after enhancement
                        // counts toward that sample's edgeClear, and one near paper brightness
                        // toward paperLike.
                        if (pixel >= band) { if (enhancedLight < 90 && originalLight < 70) clear++; if (enhancedLight > paperLight - 25) paperLike[sample]++; continue; }
                        var chroma = Math.Max(originalStrip[color], Math.Max(originalStrip[color + 1], originalStrip[color + 2])) - Math.Min(originalStrip[color], Math.Min(originalStrip[color + 1], originalStrip[color + 2]));
                        // A band pixel becomes a candidate when it is clearly darker than paper in
                        // both images and either nearly neutral or very dark.
                        if (enhancedLight < paperLight - 30 && originalLight < paperDark - 22 && (chroma < 45 || originalLight < 55)) candidate[sample * band + pixel] = 1;
                    }
                    // edgeClear marks samples whose reference zone is more than 70% dark, meaning
                    // the dark area continues into the page; such samples and their neighbours are
                    // never cleared.
                    edgeClear[sample] = clear > depth * .7;
                }
                var queue = new int[candidate.Length]; var touchesEdge = new bool[samples]; int accepted = 0, rejected = 0;
                for (int start = 0; start < candidate.Length; start++)
                {
                    // Breadth-first flood fill over candidate pixels connected across the depth
                    // and along the side; filled pixels are marked 2 so each is queued only once.
                    int tail = 0; void Push(int position) { if (position >= 0 && position < candidate.Length && candidate[position] == 1) { candidate[position] = 2; queue[tail++] = position; } }
                    if (candidate[start] != 1) continue;
                    int head = 0, minimumSample = samples, maximumSample = -1; Push(start);
                    while (head < tail)
                    {
                        int item = queue[head++], sample = item / band, pixel = item % band;
                        minimumSample = Math.Min(minimumSample, sample); maximumSample = Math.Max(maximumSample, sample);
                        // touchesEdge records samples where the group reaches the outer two pixels,
                        // that is, touches the image edge.
                        if (pixel <= 1) touchesEdge[sample] = true;
                        if (pixel > 0) Push(item - 1); if (pixel + 1 < band) Push(item + 1); Push(item - band); Push(item + band);
                    }
                    int span = maximumSample - minimumSample + 1, coverage = 0, light = 0, gaps = 0, gap = 0;
                    // Runs one past the last sample so a gap still open there is closed;
                    // touchesEdge is reset along the way for the next group.

                    for (int sample = minimumSample; sample <= maximumSample + 1; sample++)
                    {
                        if (sample <= maximumSample) { if (touchesEdge[sample]) coverage++; touchesEdge[sample] = false; light += paperLike[sample]; }
                        // Only short clear runs, at most max(5, 1.2% of the side) samples, count
                        // as gaps.
                        if (sample <= maximumSample && edgeClear[sample]) gap++;
                        else if (gap > 0) { if (gap <= Math.Max(5, samples * .012)) gaps++; gap = 0; }
                    }
                    // A group is kept only if it runs along enough of the side (at least max(18,
                    // 8%); 160 samples on a 2000-pixel side), touches the edge over 60% of that
                    // run, averages 1.5 pixels deep, has at least 65% of its reference pixels near
                    // paper brightness and fewer than two short gaps.
                    if (span < Math.Max(18, samples * .08) || coverage < span * .6 || tail < span * 1.5 || light < span * depth * .65 || gaps >= 2) { rejected++; continue; }
                    for (int i = 0; i < tail; i++)
                    {
                        int sample = queue[i] / band, pixel = queue[i] % band; bool hasEvidence = false;
                        // Pixels within two samples of an edgeClear sample stay, so content
                        // continuing into the page is not cut.
                        for (int neighbour = Math.Max(0, sample - 2); neighbour <= Math.Min(samples - 1, sample + 2); neighbour++) if (edgeClear[neighbour]) { hasEvidence = true; break; }
                        // Strip coordinates are turned back into image x and y for this side
                        // before indexing the rim layout.
                        if (hasEvidence) continue; int x = side % 2 == 0 ? (side == 0 ? pixel : image.Width - 1 - pixel) : sample, y = side % 2 == 0 ? sample : (side == 1 ? pixel : image.Height - 1 - pixel), index = layout.Index(x, y);
                        if (owner[index] != 0) continue; owner[index] = (byte)(side + 1); accepted++;
                    }
                }
                removed += accepted;
                evidence.Add(names[side] + "侧" + (accepted > 0 ? "已清理" : rejected > 0 ? "保留疑似内容" : "无明显残边"));
            }
            notes.Add("智能清边：" + string.Join("，", evidence.ToArray()) + "；最大外沿 " + options.BorderWidth.ToString("0.##", CultureInfo.InvariantCulture) + "%，使用邻侧纸色填充。");
            // No accepted pixels means no mask, which Execute reports as no cleanup.
            if (removed == 0) return null;
            var coverageMask = new Mat(image.Height, image.Width, MatType.CV_8UC1, Scalar.All(0));
            try
            {
                int channels = image.Channels(); var row = new byte[image.Width * channels]; var coverage = new byte[image.Width];
                for (int y = 0; y < image.Height; y++)
                {
                    Marshal.Copy(image.Ptr(y), row, 0, row.Length);
                    Array.Clear(coverage, 0, coverage.Length);
                    for (int x = 0; x < image.Width; x++)
                    {
                        // Interior rows jump from the end of the left band straight to the right
                        // band; the loop's x++ lands on Width − band.
                        int index = layout.Index(x, y); if (index < 0) { x = image.Width - band - 1; continue; }
                        int side = owner[index]; if (side == 0) continue;
                        coverage[x] = 255;
                        // For gray images only the first channel of the side's replacement color
                        // is written.
                        for (int channel = 0; channel < channels; channel++) row[x * channels + channel] = replacement[side - 1][channel];
                    }
                    Marshal.Copy(row, 0, image.Ptr(y), row.Length);
                    Marshal.Copy(coverage, 0, coverageMask.Ptr(y), coverage.Length);
                }
                return coverageMask;
            }
            catch { coverageMask.Dispose(); throw; }
        }

        // Width in pixels of the border strip that cleanup may touch.
        private static int CleanupBand(Mat image, ScanOptions options)
        {
            // Example: a 1000 × 1400 page with BorderWidth 2 gives ceil(20) = 20 pixels; the band
            // stays between 1 and one less than half the shorter side, as RimLayout requires.
            return Math.Max(1, Math.Min(Math.Min(image.Width, image.Height) / 2 - 1, (int)Math.Ceiling(Math.Min(image.Width, image.Height) * options.BorderWidth / 100.0)));
        }
        /// <summary>
        /// Light cleanup: needs at least 55% white paper in the page centre, marks rim pixels that
        /// differ from the paper color by more than 30 on some channel and are either darker than
        /// 220 or clearly colored, keeps only those connected to the image edge, and gives up if
        /// they exceed min(8%, BorderWidth × 2.5% + 1.2%) of the image. fill receives the paper
        /// color even when null is returned.
        /// </summary>
        private static Mat LightBorderMask(Mat image, ScanOptions options, List<string> notes, out Scalar fill)
        {
            var paper = ScanPaperStatistics(image);
            fill = new Scalar(paper.Bgr[0], paper.Bgr[1], paper.Bgr[2]);
            if (paper.WhiteRatio < 0.55) { notes.Add("轻度去残边：白纸证据不足，保留本图外沿。"); return null; }
            var layout = new RimLayout(image.Width, image.Height, CleanupBand(image, options));
            var candidate = new byte[layout.Count]; var selected = new byte[layout.Count]; int channels = image.Channels();
            var row = new byte[image.Width * channels];
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(image.Ptr(y), row, 0, row.Length);
                for (int x = 0; x < image.Width; x++)
                {
                    int index = layout.Index(x, y); if (index < 0) { x = image.Width - layout.Band - 1; continue; }
                    int i = x * channels, blue = row[i], green = channels == 1 ? blue : row[i + 1], red = channels == 1 ? blue : row[i + 2];
                    int light = (29 * blue + 150 * green + 77 * red) >> 8;
                    int distance = Math.Max(Math.Abs(blue - paper.Bgr[0]), Math.Max(Math.Abs(green - paper.Bgr[1]), Math.Abs(red - paper.Bgr[2])));
                    if (distance <= 30) continue;
                    if (light < 220 || (Math.Max(blue, Math.Max(green, red)) - Math.Min(blue, Math.Min(green, red)) > 38 && light < 245)) candidate[index] = 255;
                }
            }
            int[] queue = new int[layout.Count]; int tail = 0;
            Action<int> Push = p => { if (p >= 0 && candidate[p] != 0 && selected[p] == 0) { selected[p] = 255; queue[tail++] = p; } };
            // Seeds come only from the outermost rows and columns, so dark content in the band
            // that does not touch the edge is kept.
            for (int x = 0; x < image.Width; x++) { Push(layout.Index(x, 0)); Push(layout.Index(x, image.Height - 1)); }
            for (int y = 0; y < image.Height; y++) { Push(layout.Index(0, y)); Push(layout.Index(image.Width - 1, y)); }
            for (int q = 0; q < tail; q++) { int x, y; layout.Point(queue[q], out x, out y); Push(layout.Index(x - 1, y)); Push(layout.Index(x + 1, y)); Push(layout.Index(x, y - 1)); Push(layout.Index(x, y + 1)); }
            if (tail == 0) { notes.Add("轻度去残边：未发现与图边连通的明显暗色或彩色残边。"); return null; }
            // Example: BorderWidth 2 allows 6.2% of the image; BorderWidth 3 already hits the 8%
            // cap.
            var maximumFraction = Math.Min(.08, options.BorderWidth * .025 + .012);
            if (tail > (double)image.Width * image.Height * maximumFraction) { notes.Add("轻度去残边：候选区域较大，已保留原外沿；请先核对四角。"); return null; }
            var mask = new Mat(image.Height, image.Width, MatType.CV_8UC1, Scalar.All(0));
            try
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // Top and bottom band rows are whole image rows stored contiguously in the rim
                    // layout, so each copies in one block; other rows copy the left and right
                    // strips separately.
                    if (y < layout.Band || y >= image.Height - layout.Band) Marshal.Copy(selected, layout.Index(0, y), mask.Ptr(y), image.Width);
                    else { Marshal.Copy(selected, layout.Index(0, y), mask.Ptr(y), layout.Band); Marshal.Copy(selected, layout.Index(image.Width - layout.Band, y), IntPtr.Add(mask.Ptr(y), image.Width - layout.Band), layout.Band); }
                }
                notes.Add("轻度去残边：仅清理与图边连通的 " + options.BorderWidth.ToString("0.##", CultureInfo.InvariantCulture) + "% 外沿，中心内容保持。");
                return mask;
            }
            catch { mask.Dispose(); throw; }
        }

        /// <summary>
        /// Warps the photo-space keep mask with the page transform using nearest-neighbour
        /// sampling; anything mapped from outside the photo becomes 0, marking it for removal.
        /// </summary>
        private static Mat WarpSourceKeepMask(Mat sourceMask, Mat transform, OpenCvSharp.Size size)
        {
            var result = new Mat();
            try { Cv2.WarpPerspective(sourceMask, result, transform, size, InterpolationFlags.Nearest, BorderTypes.Constant, Scalar.All(0)); return result; }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Model cleanup: the keep mask must cover at least 82% of the page, and its removal area
        /// inside the band-inset interior may not exceed 0.2% of the page; otherwise cleanup stops.
        /// Example: on a 1000 × 1400 page the interior limit is 2800 pixels.
        /// </summary>
        private static Mat ModelBorderMask(Mat warpedKeep, Mat image, ScanOptions options, List<string> notes)
        {
            if (warpedKeep == null) { notes.Add("原照分割：模型没有给出可采用的纸张范围，已保留外沿。"); return null; }
            if (warpedKeep.Type() != MatType.CV_8UC1 || warpedKeep.Size() != image.Size()) throw new InvalidOperationException("纸张分割蒙版格式或尺寸无效。");
            using (var keep = new Mat()) using (var removal = new Mat())
            {
                Cv2.Threshold(warpedKeep, keep, 127, 255, ThresholdTypes.Binary);
                var area = (double)image.Width * image.Height;
                if (Cv2.CountNonZero(keep) < area * .82) { notes.Add("原照分割：模型保留的纸面不足，已停止清理，避免大块内容被误删。"); return null; }
                Cv2.BitwiseNot(keep, removal);
                var band = CleanupBand(image, options); var interior = new Rect(band, band, image.Width - band * 2, image.Height - band * 2);
                using (var inside = new Mat(removal, interior)) if (Cv2.CountNonZero(inside) > area * .002) { notes.Add("原照分割：候选进入纸张内部，已停止清理；可调整四角或改用轻度档。"); return null; }
                // Only the border strip may be cleared, so the interior of the removal mask is zeroed.
                var cleanup = removal.Clone();
                try
                {
                    using (var interiorCleanup = new Mat(cleanup, interior)) interiorCleanup.SetTo(Scalar.All(0));
                    if (Cv2.CountNonZero(cleanup) == 0) { cleanup.Dispose(); notes.Add("原照分割：当前外沿范围内没有需要清理的区域。"); return null; }
                    notes.Add("原照分割（实验）：蒙版先在原照片生成，仅清理所设 " + options.BorderWidth.ToString("0.##", CultureInfo.InvariantCulture) + "% 外沿；请对照清理蒙版。");
                    return cleanup;
                }
                catch { cleanup.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Dispatches by border mode and paints in place: model and light modes fill the returned
        /// mask with one color (white for model, the measured paper color for light), while smart
        /// mode paints per side internally. The returned mask belongs to the caller and is null
        /// when nothing was cleared.
        /// </summary>
        private static Mat ApplyBorderCleanup(Mat image, Mat original, Mat warpedKeep, ScanOptions options, List<string> notes)
        {
            if (options.BorderMode == "off") return null;
            if (image.Width < 3 || image.Height < 3) { notes.Add("去残边：矫正区域过窄，已保留外沿，避免误清内容。"); return null; }
            if (options.BorderMode == "smart") return ApplySmartBorder(image, original, options, notes);
            Scalar fill = Scalar.All(255);
            var mask = options.BorderMode == "model" ? ModelBorderMask(warpedKeep, image, options, notes) : LightBorderMask(image, options, notes, out fill);
            try { if (mask != null) image.SetTo(fill, mask); return mask; }
            catch { if (mask != null) mask.Dispose(); throw; }
        }

        /// <summary>
        /// Builds a three-channel preview with removed pixels tinted: they become 35% of the
        /// preview plus 65% of BGR (35,35,255). Example: a white pixel becomes (112,112,255).
        /// </summary>
        private static Mat CleanupPreview(Mat image, Mat removeMask, int maxEdge)
        {
            using (var sample = ResizeForPreview(image, maxEdge > 0 ? maxEdge : 1200))
            {
                var result = new Mat();
                try
                {
                    if (sample.Channels() == 1) Cv2.CvtColor(sample, result, ColorConversionCodes.GRAY2BGR); else sample.CopyTo(result);
                    if (removeMask == null) return result;
                    using (var scaled = new Mat()) using (var overlay = result.Clone())
                    {
                        // Nearest-neighbour resizing keeps the mask binary.
                        Cv2.Resize(removeMask, scaled, result.Size(), 0, 0, InterpolationFlags.Nearest);
                        // A semi-transparent red shade marks the removed region.
                        overlay.SetTo(new Scalar(35, 35, 255), scaled);
                        Cv2.AddWeighted(result, .35, overlay, .65, 0, overlay);
                        // Only masked pixels take the blended color; the rest of the preview is
                        // unchanged.
                        overlay.CopyTo(result, scaled);
                    }
                    return result;
                }
                catch { result.Dispose(); throw; }
            }
        }
        /// <summary>
        /// Chooses page corners in stages. Full mode returns the whole frame, undetected and
        /// without review. Auto mode asks the local model; its outline is accepted at once when
        /// valid, unambiguous, covering at least 35% and passing HasOuterEdgeEvidence. Otherwise
        /// outlines from the model, edge refinement and classic contours are filtered and ranked;
        /// if none is reliable, a best guess is offered for review while the rendered corners stay
        /// full.
        /// </summary>
        private static DetectionOutcome DetectConfiguredCorners(Mat source, ScanOptions options, List<string> warnings)
        {
            if (options.DetectMode == "full") return new DetectionOutcome { Corners = FullCorners(), Method = "full", Reason = "已选择保留完整图片。", Diagnostics = new object[0] };
            var candidates = new List<EdgeCandidate>(); bool ambiguous = false;
            // Only auto mode consults the model; other modes that are not full rely on classic
            // contours alone.
            Point2f[] model = null; if (options.DetectMode == "auto") model = ScanAiBridge.Detect(source, options.ModelsDirectory, out ambiguous);
            var modelGeometry = TryCorners(model);
            bool accepted = modelGeometry && !ambiguous && SignedArea(model) >= .35 && HasOuterEdgeEvidence(source, model);
            using (var sample = ResizeForPreview(source, 1000)) using (var blurred = new Mat())
            {
                // All candidate scoring uses one 3 × 3-blurred copy of at most 1000 pixels.
                Cv2.GaussianBlur(sample, blurred, new OpenCvSharp.Size(3, 3), 0); var colors = ImageBytes(blurred, 3);
                // The model outline goes in as lc100 and, when edge refinement succeeds, also as
                // lc100-edge.
                if (modelGeometry) { model = OrderCorners(model); AddCandidate(candidates, model, "lc100", colors, sample.Width, sample.Height); var refined = RefineToPaperEdges(model, colors, sample.Width, sample.Height); if (refined != null) AddCandidate(candidates, refined, "lc100-edge", colors, sample.Width, sample.Height); }
                CollectContourCandidates(sample, candidates, colors);
                if (accepted)
                {
                    var modelCandidate = candidates.First(c => c.Method == "lc100");
                    var refined = candidates.FirstOrDefault(c => c.Method == "lc100-edge");
                    // The refined outline replaces the model one only when it barely differs (area
                    // from −4% to +6%, corner RMS at most 0.035) yet scores more than 0.035 higher
                    // without losing strong sides.
                    if (refined != null && refined.Area >= modelCandidate.Area * 0.96 && refined.Area <= modelCandidate.Area * 1.06 && CornerRms(refined.Corners, modelCandidate.Corners) <= 0.035 && refined.Score > modelCandidate.Score + 0.035 && refined.StrongEdges >= Math.Min(3, modelCandidate.StrongEdges)) modelCandidate = refined;
                    return DetectionReply(modelCandidate, true, false, "model-accepted", modelGeometry, ambiguous, accepted, candidates, warnings);
                }
                // Without direct acceptance, a reliable classic contour or a well-supported
                // model-derived outline is taken, best CandidateRank first; such a result is still
                // applied without review.
                var selected = candidates.Where(c => ReliableContour(c) || (modelGeometry && !ambiguous && c.Method.StartsWith("lc100", StringComparison.Ordinal) && c.StrongEdges >= 3 && c.Support >= 0.64 && c.WeakBrightEdges < 2 && c.BorderEdges < 3)).OrderByDescending(c => CandidateRank(c, modelGeometry ? model : null)).FirstOrDefault();
                if (selected != null) return DetectionReply(selected, true, false, selected.Method.StartsWith("classic", StringComparison.Ordinal) ? "classical-recovery" : "model-edge-recovery", modelGeometry, ambiguous, accepted, candidates, warnings);
                if (options.DetectMode == "auto" && !modelGeometry)
                {
                    // When the model finds no page, retry on the image rotated by 90 degrees either way and map the
                    // corners back before they are ranked with the other candidates.
                    foreach (int rotation in new[] { 1, 3 })
                    {
                        using (var rotated = new Mat())
                        {
                            Cv2.Rotate(source, rotated, rotation == 1 ? RotateFlags.Rotate90Clockwise : RotateFlags.Rotate90Counterclockwise);
                            bool retryAmbiguous;
                            var rotatedCorners = ScanAiBridge.Detect(rotated, options.ModelsDirectory, out retryAmbiguous);
                            // A null result from the model skips that rotation.
                            if (rotatedCorners == null) continue;
                            for (int i = 0; i < 4; i++)
                            {
                                var p = rotatedCorners[i];
                                // Example for the clockwise turn: point (u, v) in the rotated
                                // image is (v, 1 − u) in the original, so the rotated top-left
                                // (0,0) maps back to the original bottom-left (0,1).
                                rotatedCorners[i] = rotation == 1 ? new Point2f(p.Y, 1 - p.X) : new Point2f(1 - p.Y, p.X);
                            }
                            rotatedCorners = OrderCorners(rotatedCorners); if (!TryCorners(rotatedCorners)) continue;
                            AddCandidate(candidates, rotatedCorners, "lc100-rotate" + (rotation * 90), colors, sample.Width, sample.Height);
                            var refined = RefineToPaperEdges(rotatedCorners, colors, sample.Width, sample.Height);
                            if (refined != null) AddCandidate(candidates, refined, "lc100-rotate" + (rotation * 90) + "-edge", colors, sample.Width, sample.Height);
                        }
                    }
                }
                // The review fallback admits any model-derived outline, any outline with two
                // strong sides and fewer than three weak bright ones, or a supported outline
                // enclosing the model, and adds the outer bonus when ranking.
                var fallback = candidates.Where(c => (c.Method.StartsWith("lc100", StringComparison.Ordinal) || c.StrongEdges >= 2 && c.WeakBrightEdges < 3) || (modelGeometry && c.Area >= Math.Abs(SignedArea(model)) && Contains(c.Corners, model) && c.Support >= 0.45)).OrderByDescending(c => CandidateRank(c, modelGeometry ? model : null) + OuterCandidateBonus(c, candidates)).FirstOrDefault();
                if (fallback != null) return DetectionReply(fallback, false, true, "candidate-needs-confirmation", modelGeometry, ambiguous, accepted, candidates, warnings);
                warnings.Add("没有取得完整可靠的外纸边界，已保留整图；请在原件上拖动四角，或明确选择保留全图。");
                // No candidate at all: the whole frame is kept, review is requested and Method is
                // full.
                return new DetectionOutcome { Corners = FullCorners(), Method = "full", Reason = "未找到完整外纸边界，请手动修正或选择保留全图。", NeedsReview = true, Diagnostics = DetectionDiagnostics(modelGeometry, ambiguous, accepted, candidates) };
            }
        }
        // Straighten table rules on curved pages. The horizontal and vertical lines are traced independently,
        // then each output pixel samples through both interpolated displacement fields, so text and signatures
        // move with the same grid.
        private static TextDewarpPlan PlanTableDewarp(Mat source, Mat sample, Mat normalized, List<string> notes, out bool found)
        {
            // found is set as soon as enough long rules are seen, even if the plan is refused
            // later, so PlanTextDewarp never falls back to text lines on a detected table.
            found = false; var width = sample.Width; var height = sample.Height;
            using (var converted = new Mat()) using (var mask = new Mat(height, width, MatType.CV_8UC1)) using (var transposed = new Mat())
            {
                // Rules are neutral pixels darker than 220 in the normalized sample, ignoring a
                // 5-pixel margin; chroma comes from the unnormalized sample.
                Cv2.CvtColor(normalized, converted, ColorConversionCodes.BGR2GRAY);
                var light = ImageBytes(converted, 1); var color = ImageBytes(sample, 3); var ink = new byte[width * height];
                for (int y = 5; y < height - 5; y++) for (int x = 5; x < width - 5; x++)
                {
                    int position = y * width + x, i = position * 3, chroma = Math.Max(color[i], Math.Max(color[i + 1], color[i + 2])) - Math.Min(color[i], Math.Min(color[i + 1], color[i + 2]));
                    if (light[position] < 220 && chroma < 35) ink[position] = 255;
                }
                Marshal.Copy(ink, 0, mask.Data, ink.Length);
                Cv2.Transpose(mask, transposed);
                var horizontal = FindRuleCurves(mask); var vertical = FindRuleCurves(transposed);
                // A table needs at least six horizontal and three vertical rules, each set
                // spanning at least 40% of the sample; the rule lists are sorted by Anchor.
                if (horizontal.Count < 6 || vertical.Count < 3 || horizontal.Last().Anchor - horizontal[0].Anchor < height * .4 || vertical.Last().Anchor - vertical[0].Anchor < width * .4) return null;
                found = true;
                var gridWidth = Math.Min(256, source.Width); var gridHeight = Math.Min(256, source.Height);
                // Fields are built in sample pixels and scaled to source pixels; the vertical
                // field is built on the transposed geometry, so it comes back column-major.
                var horizontalField = RuleField(horizontal, width, height, gridWidth, gridHeight, (double)source.Height / height);
                var verticalField = RuleField(vertical, height, width, gridHeight, gridWidth, (double)source.Width / width);
                var verticalFlat = new float[gridWidth * gridHeight];
                // Transposes the vertical field into the same row-major grid layout as the
                // horizontal field.
                for (int y = 0; y < gridHeight; y++) for (int x = 0; x < gridWidth; x++) verticalFlat[y * gridWidth + x] = verticalField[x * gridHeight + y];
                var maximumX = verticalFlat.Max(v => Math.Abs(v)); var maximumY = horizontalField.Max(v => Math.Abs(v));
                // If 95% of grid points would move less than 1.2 source pixels in both directions,
                // the table is treated as flat.
                if (Math.Max(Percentile(verticalField.Select(v => Math.Abs((double)v)), .95), Percentile(horizontalField.Select(v => Math.Abs((double)v)), .95)) < 1.2) { notes.Add("表格线展平已跳过：横竖线已接近平直，保留原始像素。"); return null; }
                // The mapping must stay close to a local identity: no strong stretch, shear or fold anywhere on the grid.
                var sourceXStep = (source.Width - 1.0) / (gridWidth - 1); var sourceYStep = (source.Height - 1.0) / (gridHeight - 1); bool stable = maximumX <= source.Width * .025 && maximumY <= source.Height * .025;
                // Example: a 2000-pixel-wide page on a 256-column grid has 7.84 pixels between
                // columns; neighbouring FieldX values 1 pixel apart give a stretch of 1.13
                // (allowed), 2.5 pixels apart 1.32 (refused). Any shift above 2.5% of the page
                // size is refused outright.
                for (int y = 1; y < gridHeight && stable; y++) for (int x = 1; x < gridWidth; x++)
                {
                    int index = y * gridWidth + x, previous = index - 1, up = index - gridWidth;
                    var xxRatio = 1 + (verticalFlat[index] - verticalFlat[previous]) / sourceXStep;
                    var xy = (verticalFlat[index] - verticalFlat[up]) / sourceYStep;
                    var yx = (horizontalField[index] - horizontalField[previous]) / sourceXStep;
                    var yyRatio = 1 + (horizontalField[index] - horizontalField[up]) / sourceYStep;
                    var flip = xxRatio * yyRatio - xy * yx;
                    if (xxRatio < .72 || xxRatio > 1.28 || yyRatio < .72 || yyRatio > 1.28 || Math.Abs(xy) > .22 || Math.Abs(yx) > .22 || flip < .65 || flip > 1.4) { stable = false; break; }
                }
                if (!stable) { notes.Add("表格线展平已跳过：局部变形过大，保留原图避免拉伸签名与文字。"); return null; }
                notes.Add("表格线展平：依据 " + horizontal.Count + " 条横线、" + vertical.Count + " 条竖线校正整页；文字、签名随同一网格移动，不重画线条。");
                return new TextDewarpPlan { Width = source.Width, Height = source.Height, GridWidth = gridWidth, GridHeight = gridHeight, Field = horizontalField, FieldX = verticalFlat, LineCount = horizontal.Count, VerticalLineCount = vertical.Count, MaximumShift = maximumY, MaximumHorizontalShift = maximumX, Method = "table" };
            }
        }

        /// <summary>
        /// Interpolates a dense grid from sorted rules: each grid row lies between the nearest
        /// rules above and below and blends their offsets at that column linearly by distance, with
        /// the page edge acting as a zero-offset line beyond the first and last rule. The grid is
        /// lightly blurred and its first and last rows zeroed so the top and bottom page edges stay
        /// fixed. Example: halfway between rules with offsets 4 and −2 gives 1, times scale.
        /// </summary>
        private static float[] RuleField(List<TextCurve> lines, int width, int height, int gridWidth, int gridHeight, double scale)
        {
            var field = new float[gridWidth * gridHeight];
            for (int gy = 0; gy < gridHeight; gy++)
            {
                var y = gy * (height - 1.0) / (gridHeight - 1); int next = 0; while (next < lines.Count && lines[next].Anchor < y) next++;
                var upper = next == 0 ? 0 : lines[next - 1].Anchor; var lower = next == lines.Count ? height - 1.0 : lines[next].Anchor;
                var vertical = Clamp((y - upper) / Math.Max(.001, lower - upper), 0, 1);
                for (int gx = 0; gx < gridWidth; gx++)
                {
                    var x = gx * (width - 1.0) / (gridWidth - 1);
                    // CurveOffset is where the rule runs relative to its anchor; sampling at y +
                    // offset pulls a bent rule back onto its anchor row. Example: a rule anchored
                    // at 300 that passes 306 at some column makes output row 300 read source row
                    // 306 there.
                    var top = next == 0 ? 0 : CurveOffset(lines[next - 1], x, width); var bottom = next == lines.Count ? 0 : CurveOffset(lines[next], x, width);
                    field[gy * gridWidth + gx] = (float)((top + vertical * (bottom - top)) * scale);
                }
            }
            using (var source = new Mat(gridHeight, gridWidth, MatType.CV_32FC1)) using (var smoothed = new Mat())
            {
                Marshal.Copy(field, 0, source.Data, field.Length); Cv2.GaussianBlur(source, smoothed, new OpenCvSharp.Size(0, 0), .5, .5, BorderTypes.Default); field = FloatPixels(smoothed, 1);
            }
            for (int x = 0; x < gridWidth; x++) { field[x] = 0; field[(gridHeight - 1) * gridWidth + x] = 0; }
            return field;
        }

        // Finds long, thin horizontal rules and fits a cubic curve to each one.
        private static List<TextCurve> FindRuleCurves(Mat mask)
        {
            var width = mask.Width; var height = mask.Height;
            // The horizontal opening kernel is max(15, 7% of the width) pixels long and odd, so
            // only runs at least that long survive; the 9 × 3 closing then bridges small breaks.
            using (var horizontal = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(Math.Max(15, (int)(width * .07) | 1), 1)))
            using (var vertical = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(9, 3)))
            using (var opened = new Mat()) using (var joined = new Mat()) using (var labels = new Mat()) using (var stats = new Mat()) using (var unusedCentroids = new Mat())
            {
                Cv2.MorphologyEx(mask, opened, MorphTypes.Open, horizontal); Cv2.MorphologyEx(opened, joined, MorphTypes.Close, vertical);
                int count = Cv2.ConnectedComponentsWithStats(joined, labels, stats, unusedCentroids, PixelConnectivity.Connectivity8, MatType.CV_32SC1);
                var labelData = IntPixels(labels); var statData = IntPixels(stats); var pixels = ImageBytes(opened, 1);
                var result = new List<TextCurve>();
                for (int label = 1; label < count; label++)
                {
                    int left = statData[label * 5], top = statData[label * 5 + 1], boundingWidth = statData[label * 5 + 2], boundingHeight = statData[label * 5 + 3];
                    // Keeps components spanning at least 48% of the width and no taller than 3.5%
                    // of the height.
                    if (boundingWidth < width * .48 || boundingHeight > height * .035 || boundingHeight < 1) continue;
                    var xs = new List<double>(); var ys = new List<double>();
                    for (int sample = 0; sample < 60; sample++)
                    {
                        // 60 evenly spaced columns; in each, the median row of rule pixels inside
                        // a 5-pixel window gives the rule's position, and at least 46 such samples
                        // are required.
                        var x = left + 3 + (boundingWidth - 7.0) * sample / 59;
                        int x0 = Math.Max(left, (int)x - 2), x1 = Math.Min(left + boundingWidth, (int)x + 3); var found = new List<double>();
                        for (int y = top; y < top + boundingHeight; y++) for (int ix = x0; ix < x1; ix++) if (labelData[y * width + ix] == label && pixels[y * width + ix] > 0) found.Add(y);
                        // x is normalized to roughly −0.5..0.5 around the centre so the cubic fit
                        // stays well conditioned.
                        if (found.Count > 0) { xs.Add((x - width * .5) / width); ys.Add(Median(found)); }
                    }
                    if (xs.Count < 46) continue;
                    double[] fit; bool[] keep = Enumerable.Repeat(true, xs.Count).ToArray();
                    if (!FitCubic(xs, ys, keep, out fit)) continue;
                    for (int iteration = 0; iteration < 3; iteration++)
                    {
                        // Refit without samples far from the median absolute residual.
                        var errors = xs.Select((x, i) => ys[i] - Poly(fit, x)).ToArray();
                        // Samples off by more than three times the median absolute residual, and
                        // by at least 1.2 pixels, are dropped before refitting.
                        var threshold = Math.Max(1.2, Median(errors.Select(e => Math.Abs(e))) * 3);
                        keep = errors.Select(e => Math.Abs(e) < threshold).ToArray();
                        if (keep.Count(v => v) < 46 || !FitCubic(xs, ys, keep, out fit)) break;
                    }
                    if (fit == null || keep.Count(v => v) < 46) continue;
                    var rms = Math.Sqrt(xs.Select((x, i) => keep[i] ? Math.Pow(ys[i] - Poly(fit, x), 2) : 0).Sum() / keep.Count(v => v));
                    var curveRange = Enumerable.Range(0, 64).Select(i => Poly(fit, (left + (boundingWidth - 1.0) * i / 63 - width * .5) / width)).ToArray();
                    // Fits with a residual above 0.85 pixels or bending more than 2.5% of the
                    // height are rejected.
                    if (rms > .85 || curveRange.Max() - curveRange.Min() > height * .025) continue;
                    // Left and Right reach 12% of the width beyond the component, so CurveOffset
                    // uses the cubic slightly past the detected ends.
                    result.Add(new TextCurve { Fit = fit, Left = Math.Max(0, left - width * .12), Right = Math.Min(width - 1, left + boundingWidth - 1 + width * .12), Anchor = Median(curveRange), Residual = rms });
                }
                var merged = new List<TextCurve>();
                // A rule anchored within 4 pixels of the previous kept one is treated as a
                // duplicate; the first in anchor order wins.
                foreach (var line in result.OrderBy(l => l.Anchor)) if (merged.Count == 0 || line.Anchor - merged.Last().Anchor > 4) merged.Add(line);
                return merged;
            }
        }

        /// <summary>
        /// Returns null, with a note, unless dewarp is auto, the short side is at least 96 pixels,
        /// the style is not photo or certificate, and a stable table or text-line plan exists.
        /// Detection runs on a copy of at most 1100 pixels normalized by EnhancePreserveInk at full
        /// strength with creases off.
        /// </summary>
        private static TextDewarpPlan PlanTextDewarp(Mat source, ScanOptions options, List<string> notes)
        {
            if (options.DewarpMode != "auto") return null;
            if (Math.Min(source.Width, source.Height) < 96 || options.BaseStyle == "photo" || options.BaseStyle == "certificate") { notes.Add("文字行展平已跳过：保真内容或短边过小，保留原始形状。"); return null; }
            using (var sample = ResizeForPreview(source, 1100)) using (var enhanced = EnhancePreserveInk(sample, 100, "off"))
            {
                // A detected table decides the outcome alone, even when its plan is null.
                bool tableFound; var table = PlanTableDewarp(source, sample, enhanced, notes, out tableFound); if (tableFound) return table;
                var detected = FindTextCurves(sample, enhanced);
                // Median glyph height across the detected lines, used both to merge near
                // duplicates and to set the flatness threshold.
                var heights = detected.Count == 0 ? 0 : Median(detected.Select(l => l.CharHeight));
                detected = detected.OrderBy(l => l.Anchor).ToList();
                // Curves closer than most of a text line height are treated as the same line.
                var curves = new List<TextCurve>();
                foreach (var line in detected) if (curves.Count == 0 || line.Anchor - curves.Last().Anchor > heights * .7) curves.Add(line);
                // Needs four distinct lines spread over at least 15% of the sample height.
                if (curves.Count < 4 || curves.Last().Anchor - curves.First().Anchor < sample.Height * .15) { notes.Add("文字行展平已跳过：没有足够可靠且分布分散的文字行。"); return null; }
                var gridWidth = Math.Min(256, source.Width); var gridHeight = Math.Min(256, source.Height);
                var field = new float[gridWidth * gridHeight];
                var scale = (double)source.Height / sample.Height;
                var samples = new List<double>();
                for (int gy = 0; gy < gridHeight; gy++)
                {
                    var y = gy * (sample.Height - 1.0) / (gridHeight - 1);
                    int next = 0; while (next < curves.Count && curves[next].Anchor < y) next++;
                    var upper = next == 0 ? 0 : curves[next - 1].Anchor; var lower = next == curves.Count ? sample.Height - 1.0 : curves[next].Anchor;
                    var vertical = Clamp((y - upper) / Math.Max(.001, lower - upper), 0, 1);
                    for (int gx = 0; gx < gridWidth; gx++)
                    {
                        var x = gx * (sample.Width - 1.0) / (gridWidth - 1);
                        var top = next == 0 ? 0 : CurveOffset(curves[next - 1], x, sample.Width);
                        var bottom = next == curves.Count ? 0 : CurveOffset(curves[next], x, sample.Width);
                        // Same interpolation as RuleField, with the top and bottom page edges as
                        // zero-offset lines.
                        var value = (top + vertical * (bottom - top)) * scale;
                        field[gy * gridWidth + gx] = (float)value; samples.Add(Math.Abs(value));
                    }
                }
                // Example: glyph height 20 sample pixels and scale 3 give a threshold of max(1.2,
                // 4.8); if 95% of grid points would move less than 4.8 source pixels the page is
                // left alone.
                if (Percentile(samples, .95) < Math.Max(1.2, heights * scale * .08)) { notes.Add("文字行展平已跳过：行线已接近平直，无需再次重采样。"); return null; }
                using (var original = new Mat(gridHeight, gridWidth, MatType.CV_32FC1)) using (var smoothed = new Mat())
                {
                    Marshal.Copy(field, 0, original.Data, field.Length);
                    // The blur sigma grows with the grid: 256 columns and rows give about 1.8
                    // cells horizontally and 1.5 vertically.
                    Cv2.GaussianBlur(original, smoothed, new OpenCvSharp.Size(0, 0), Math.Max(.5, gridWidth * .007), Math.Max(.5, gridHeight * .006), BorderTypes.Default);
                    field = FloatPixels(smoothed, 1);
                }
                // Zeroing the first and last grid rows keeps the top and bottom edges fixed after
                // blurring.
                for (int x = 0; x < gridWidth; x++) { field[x] = 0; field[(gridHeight - 1) * gridWidth + x] = 0; }
                double maximumSampleError = 0, stepY = (source.Height - 1.0) / (gridHeight - 1);
                for (int gy = 0; gy < gridHeight; gy++) for (int gx = 0; gx < gridWidth; gx++)
                {
                    int value = gy * gridWidth + gx; maximumSampleError = Math.Max(maximumSampleError, Math.Abs(field[value]));
                    // vertical is the local stretch between adjacent grid rows; outside 0.72 to
                    // 1.28, or with any shift above 2.5% of the page height, the plan is refused.
                    var vertical = gy == 0 ? 1 : 1 + (field[value] - field[value - gridWidth]) / stepY;
                    if (vertical < .72 || vertical > 1.28 || maximumSampleError > source.Height * .025) { notes.Add("文字行展平已跳过：局部拉伸或压缩过大，保留原图避免误变形。"); return null; }
                }
                notes.Add("文字行展平：依据 " + curves.Count + " 条文字行作小幅修正；请对照原件，折损或模糊笔画不会重建。");
                return new TextDewarpPlan { Width = source.Width, Height = source.Height, GridWidth = gridWidth, GridHeight = gridHeight, Field = field, LineCount = curves.Count, MaximumShift = maximumSampleError };
            }
        }

        /// <summary>
        /// Clamping x to Left..Right holds the offset constant beyond a line's ends instead of
        /// extrapolating the cubic further.
        /// </summary>
        private static double CurveOffset(TextCurve line, double x, int width)
        {
            var clampedX = Clamp(x, line.Left, line.Right);
            return Poly(line.Fit, (clampedX - width / 2.0) / width) - line.Anchor;
        }

        // Finds dark, neutral glyphs of ordinary size, joins them into text lines and fits a cubic to each line's
        // baseline. Missing segments remain unmodified; no characters are regenerated.
        private static List<TextCurve> FindTextCurves(Mat original, Mat normalized)
        {
            var w = original.Width; var h = original.Height;
            int pixels = checked(w * h);
            // A margin of 4% of the width, at least 3 pixels, keeps page edges and border residue
            // out of the glyph mask.
            var margin = Math.Max(3, (int)(w * .04));
            var colors = ImageBytes(original, 3);
            var foreground = new byte[pixels];
            using (var gray = new Mat()) using (var mask = new Mat(h, w, MatType.CV_8UC1)) using (var labels = new Mat()) using (var stats = new Mat()) using (var centroids = new Mat())
            {
                Cv2.CvtColor(normalized, gray, ColorConversionCodes.BGR2GRAY); var grayValues = ImageBytes(gray, 1);
                for (int y = margin; y < h - margin; y++) for (int x = margin; x < w - margin; x++)
                {
                    int p = y * w + x, i = p * 3; var chroma = Math.Max(colors[i], Math.Max(colors[i + 1], colors[i + 2])) - Math.Min(colors[i], Math.Min(colors[i + 1], colors[i + 2]));
                    // Foreground is neutral pixels darker than 205 in the normalized image;
                    // colored marks are ignored.
                    if (grayValues[p] < 205 && chroma < 38) foreground[p] = 255;
                }
                Marshal.Copy(foreground, 0, mask.Data, pixels);
                int count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids, PixelConnectivity.Connectivity8, MatType.CV_32SC1);
                if (count < 16) return new List<TextCurve>();
                int[] componentLabels = IntPixels(labels); int[] componentStats = IntPixels(stats);
                var heights = new List<double>();
                // Plausible glyphs for the height estimate have area above 5, height from 5 pixels
                // to under 4% of the page and width under 6% of the page; at least 16 are
                // required.
                for (int i = 1; i < count; i++) if (componentStats[i * 5 + 4] > 5 && componentStats[i * 5 + 3] > 4 && componentStats[i * 5 + 3] < h * .04 && componentStats[i * 5 + 2] < w * .06) heights.Add(componentStats[i * 5 + 3]);
                if (heights.Count < 16) return new List<TextCurve>();
                var medianHeight = Median(heights);
                bool[] keepComponent = new bool[count];
                for (int i = 1; i < count; i++)
                {
                    int cw = componentStats[i * 5 + 2], ch = componentStats[i * 5 + 3], area = componentStats[i * 5 + 4];
                    // Keep components of ordinary character size; large blobs and rules are excluded.
                    keepComponent[i] = area >= 3 && ch >= medianHeight * .32 && ch <= medianHeight * 2.7 && cw < medianHeight * 4.0 && area < medianHeight * medianHeight * 5.0;
                }
                var cleaned = new byte[pixels];
                for (int i = 0; i < pixels; i++) if (keepComponent[componentLabels[i]]) cleaned[i] = 255;
                Marshal.Copy(cleaned, 0, mask.Data, pixels);
                // A small, wide dilation joins the glyphs of one line without bridging adjacent lines.
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(Math.Max(3, (int)Math.Round(medianHeight * 1.2) | 1), Math.Max(1, (int)Math.Round(medianHeight * .18)))))
                using (var closed = new Mat()) using (var lineLabels = new Mat()) using (var lineStats = new Mat()) using (var unusedCentroids = new Mat())
                {
                    // Example: a median glyph height of 20 gives a 25 × 4 dilation kernel.
                    Cv2.Dilate(mask, closed, kernel); int labeled = Cv2.ConnectedComponentsWithStats(closed, lineLabels, lineStats, unusedCentroids, PixelConnectivity.Connectivity8, MatType.CV_32SC1);
                    var labeledPixels = IntPixels(lineLabels); int[] lineStatValues = IntPixels(lineStats);
                    var result = new List<TextCurve>();
                    for (int i = 1; i < labeled; i++)
                    {
                        int left0 = lineStatValues[i * 5], top0 = lineStatValues[i * 5 + 1], cw0 = lineStatValues[i * 5 + 2], ch0 = lineStatValues[i * 5 + 3];
                        // A line must span 32% of the width, stand between 0.45 and 3.2 glyph
                        // heights tall and be at least five times wider than tall.
                        if (cw0 < w * .32 || ch0 < medianHeight * .45 || ch0 > medianHeight * 3.2 || (double)cw0 / ch0 < 5) continue;
                        var relativeX = new List<double>(); var anchors = new List<double>();
                        // Columns are sampled every 0.75 glyph heights, at least 3 pixels apart,
                        // each using a window about 1.1 glyph heights wide.
                        for (double sx = left0 + medianHeight * .3; sx < left0 + cw0 - medianHeight * .3; sx += Math.Max(3, medianHeight * .75))
                        {
                            int x0b = Math.Max(left0, (int)(sx - medianHeight * .55)), x1b = Math.Min(left0 + cw0, (int)(sx + medianHeight * .55) + 1);
                            var rows = new List<double>(); for (int yy = top0; yy < top0 + ch0; yy++) for (int xx = x0b; xx < x1b; xx++) if (cleaned[yy * w + xx] > 0 && labeledPixels[yy * w + xx] == i) rows.Add(yy);
                            if (rows.Count <= Math.Max(4, medianHeight * .6)) continue;
                            // The 90th-percentile row of glyph pixels sits near the bottom of the
                            // glyphs, approximating the baseline.
                            relativeX.Add((sx - w / 2.0) / w); anchors.Add(Percentile(rows, .9));
                        }
                        if (relativeX.Count < 10) continue;
                        var keep = Enumerable.Repeat(true, relativeX.Count).ToArray(); double[] fit;
                        if (!FitCubic(relativeX, anchors, keep, out fit)) continue;
                        for (int iteration = 0; iteration < 3; iteration++)
                        {
                            var errors = relativeX.Select((x, n) => anchors[n] - Poly(fit, x)).ToArray();
                            // Robust refit: residuals are compared with their median using the
                            // median absolute deviation scaled by 1.4826, at least 0.6, and
                            // samples beyond 2.5 deviations or 1.4 pixels are dropped.
                            var center = Median(errors); var mad = Math.Max(.6, Median(errors.Select(e => Math.Abs(e - center))) * 1.4826);
                            keep = errors.Select(error => Math.Abs(error - center) < Math.Max(1.4, mad * 2.5)).ToArray();
                            if (keep.Count(v => v) < 10 || !FitCubic(relativeX, anchors, keep, out fit)) break;
                        }
                        if (fit == null || keep.Count(v => v) < 10) continue;
                        var rms = Math.Sqrt(relativeX.Select((x, n) => keep[n] ? Math.Pow(anchors[n] - Poly(fit, x), 2) : 0).Sum() / keep.Count(v => v));
                        // Lines fitting worse than 20% of a glyph height, or bending more than 1.2
                        // glyph heights across their span, are rejected.
                        if (rms > medianHeight * .2) continue;
                        var range = Enumerable.Range(0, 64).Select(n => Poly(fit, (left0 + (cw0 - 1) * n / 63.0 - w / 2.0) / w)).ToArray();
                        if (range.Max() - range.Min() > medianHeight * 1.2) continue;
                        result.Add(new TextCurve { Fit = fit, Left = left0, Right = left0 + cw0 - 1, Anchor = Median(range), CharHeight = medianHeight, Residual = rms });
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Copies a single-channel 32-bit integer Mat row by row; the stats Mat from
        /// ConnectedComponentsWithStats has five columns per label: left, top, width, height and
        /// area.
        /// </summary>
        private static int[] IntPixels(Mat mat)
        {
            var result = new int[checked(mat.Rows * mat.Cols)];
            for (int row = 0; row < mat.Rows; row++) Marshal.Copy(mat.Ptr(row), result, row * mat.Cols, mat.Cols);
            return result;
        }

        /// <summary>
        /// Linearly interpolated percentile of a sorted copy; empty input gives 0. Example: 1, 2,
        /// 3, 4 at 0.95 gives index 2.85 and value 3.85.
        /// </summary>
        private static double Percentile(IEnumerable<double> values, double fraction)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            if (sorted.Length == 0) return 0;
            double index = (sorted.Length - 1) * fraction; int lower = (int)index;
            return sorted[lower] + (index - lower) * (sorted[Math.Min(sorted.Length - 1, lower + 1)] - sorted[lower]);
        }

        private static double Median(IEnumerable<double> values) { return Percentile(values, .5); }
        /// <summary>
        /// Horner evaluation of c[0] + c[1]x + c[2]x² + c[3]x³.
        /// </summary>
        private static double Poly(double[] c, double x) { return ((c[3] * x + c[2]) * x + c[1]) * x + c[0]; }
        /// <summary>
        /// Least-squares cubic through the kept points: builds the 4 × 4 normal equations with the
        /// right-hand side in column 4, then solves them by Gauss–Jordan elimination with partial
        /// pivoting. Returns false when a pivot is near zero, as with fewer than four distinct x
        /// values, or when a coefficient is not finite.
        /// </summary>
        private static bool FitCubic(List<double> x, List<double> y, bool[] keep, out double[] coefficients)
        {
            coefficients = null; double[,] sums = new double[4, 5];
            for (int point = 0; point < x.Count; point++) if (keep[point])
            {
                double[] power = new double[7]; power[0] = 1; for (int n = 1; n < 7; n++) power[n] = power[n - 1] * x[point];
                for (int row = 0; row < 4; row++) { for (int column = 0; column < 4; column++) sums[row, column] += power[row + column]; sums[row, 4] += power[row] * y[point]; }
            }
            for (int pivot = 0; pivot < 4; pivot++)
            {
                int best = pivot; for (int row = pivot + 1; row < 4; row++) if (Math.Abs(sums[row, pivot]) > Math.Abs(sums[best, pivot])) best = row;
                if (Math.Abs(sums[best, pivot]) < .0000000001) return false;
                for (int column = pivot; column <= 4; column++) { double swap = sums[pivot, column]; sums[pivot, column] = sums[best, column]; sums[best, column] = swap; }
                double denominator = sums[pivot, pivot]; for (int column = pivot; column <= 4; column++) sums[pivot, column] /= denominator;
                for (int row = 0; row < 4; row++) if (row != pivot) { double factor = sums[row, pivot]; for (int column = pivot; column <= 4; column++) sums[row, column] -= factor * sums[pivot, column]; }
            }
            coefficients = new double[4]; for (int n = 0; n < 4; n++) coefficients[n] = sums[n, 4];
            return coefficients.All(v => !double.IsNaN(v) && !double.IsInfinity(v));
        }
    }
}
