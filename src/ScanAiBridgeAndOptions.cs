/*
 * Runs the learned parts of page scanning and reads the per-request scan settings. ScanAiBridge
 * first checks and loads the ONNX Runtime files from a configured folder, then hands each image to
 * ScanAiModels (corner heatmaps, shadow removal) or to paper segmentation. Every model call
 * converts between OpenCV's interleaved pixels and the planar 0..1 float tensors the sessions
 * take, and checks the output's length and values. ScanOptions turns a loose key/value request
 * into checked settings, filling in per-style defaults and throwing on unknown choices or
 * out-of-range numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PdfWorkbench.ScanHelper
{
    internal static class ScanAiBridge
    {
        /// <summary>
        /// Runtime folder fixed by the first successful Prepare for the rest of the process; the
        /// assembly resolver reads it, and later calls must name the same folder.
        /// </summary>
        static string runtimeRoot;
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern bool SetDllDirectory(string path);
        /// <summary>
        /// Checks that the three runtime files are present, either directly in the folder or in its
        /// lib subfolder. On first use it also hooks assembly resolution and the native DLL search
        /// path to that folder and loads the managed runtime. Returns the resolved full folder, not
        /// the lib folder, so model lookups stay under it.
        /// </summary>
        static string Prepare(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("此扫描方式需要增强模型组件，请先在依赖组件中配置或导入扫描模型包。");
            var full = Program.FullPath(directory);
            var root = File.Exists(Path.Combine(full, "Microsoft.ML.OnnxRuntime.dll")) ? full : Path.Combine(full, "lib");
            foreach (var name in new[] { "Microsoft.ML.OnnxRuntime.dll", "onnxruntime.dll", "onnxruntime_providers_shared.dll" })
                if (!File.Exists(Path.Combine(root, name)))
                    throw new InvalidOperationException("扫描模型运行库不完整，请重新配置或导入扫描模型组件。");
            // Comparison ignores case, so the same folder written with different casing still
            // counts as the same runtime.
            if (runtimeRoot != null && !string.Equals(runtimeRoot, root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("同一次扫描不能混用不同的模型运行库。");
            if (runtimeRoot == null)
            {
                runtimeRoot = root;
                // Registered once; it answers only for the runtime assembly and returns null for
                // anything else so other resolvers still run.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args) {
                    return new AssemblyName(args.Name).Name == "Microsoft.ML.OnnxRuntime"
                        ? Assembly.LoadFrom(Path.Combine(runtimeRoot, "Microsoft.ML.OnnxRuntime.dll")) : null;
                };
                // Points native DLL loading at the runtime folder before the managed assembly
                // loads, so its native libraries are found there.
                if (!SetDllDirectory(root)) throw new InvalidOperationException("无法载入扫描模型运行目录，请检查组件完整性。");
                Assembly.LoadFrom(Path.Combine(root, "Microsoft.ML.OnnxRuntime.dll"));
            }
            return full;
        }
        /// <summary>
        /// NoInlining keeps each bridge method compiled on its own. The methods it calls name
        /// runtime types, and the bridge body must not need them until Prepare has installed the
        /// resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Point2f[] Detect(Mat image, string directory, out bool ambiguous)
        { var root = Prepare(directory); return ScanAiModels.Detect(image, root, out ambiguous); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Mat RemoveShadows(Mat image, string directory, string shadowDirectory)
        { var root = Prepare(directory); return ScanAiModels.RemoveShadows(image, string.IsNullOrWhiteSpace(shadowDirectory) ? root : Program.FullPath(shadowDirectory)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Mat SegmentPaper(Mat image, string directory, string maskDirectory)
        {
            // Run only for its loading side effect; its return value is not used here.
            Prepare(directory);
            if (string.IsNullOrWhiteSpace(maskDirectory)) throw new InvalidOperationException("原照纸张分割模型未配置，请先导入纸张分割依赖包。");
            return ScanPaperSegmentation.KeepMask(image, Program.FullPath(maskDirectory));
        }
    }
    internal static class ScanAiModels
    {
        /// <summary>
        /// Models live under the models subfolder as name plus .onnx; a missing file fails before
        /// any session is created.
        /// </summary>
        static string Model(string directory, string name)
        {
            string path = Path.Combine(directory, "models", name + ".onnx");
            if (!File.Exists(path)) throw new InvalidOperationException("扫描模型 " + name + " 缺失，请重新导入完整模型组件。");
            return path;
        }
        /// <summary>
        /// Caps intra-op threads between 1 and 4, so an 8-core machine gets 4 and a single core
        /// gets 1.
        /// </summary>
        static SessionOptions Options()
        { return new SessionOptions { IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount)), InterOpNumThreads = 1 }; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Point2f[] Detect(Mat source, string directory, out bool ambiguous)
        {
            ambiguous = false;
            using (var options = Options())
            using (var session = new InferenceSession(Model(directory, "lc100"), options))
            using (var small = new Mat())
            {
                Cv2.Resize(source, small, new Size(256, 256), 0, 0, InterpolationFlags.Linear);
                var tensor = new DenseTensor<float>(ToNchw(small), new[] { 1, 3, 256, 256 });
                // 65536 floats are four 128x128 heatmaps stored one after another.
                var output = Forward(session, tensor, 65536);
                int longSide = Math.Max(source.Width, source.Height);
                // The heatmap is enlarged to a mask whose long side is at most 1400 and each side
                // at least 16; a 4000x3000 photo gives ratio 0.35 and a 1400x1050 mask.
                double ratio = Math.Min(1, 1400 / (double)longSide);
                int maskWidth = Math.Max(16, (int)Math.Round(source.Width * ratio)), maskHeight = Math.Max(16, (int)Math.Round(source.Height * ratio));
                var points = new List<Point2f>();
                for (int corner = 0; corner < 4; corner++)
                using (var heatmap = new Mat(128, 128, MatType.CV_32FC1))
                using (var resized = new Mat())
                using (var mask = new Mat(maskHeight, maskWidth, MatType.CV_8UC1))
                {
                    // Copies the slice for this corner, starting at corner*16384, into a freshly
                    // allocated continuous 128x128 float Mat.
                    Marshal.Copy(output, corner * 128 * 128, heatmap.Data, 128 * 128);
                    Cv2.Resize(heatmap, resized, new Size(maskWidth, maskHeight), 0, 0, InterpolationFlags.Linear);
                    float[] mapValues = new float[maskWidth * maskHeight];
                    Marshal.Copy(resized.Data, mapValues, 0, mapValues.Length);
                    byte[] bytes = new byte[mapValues.Length];
                    float maximum = 0;
                    for (int i = 0; i < mapValues.Length; i++)
                    { float v = mapValues[i]; if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("四角模型返回了无效数据。"); maximum = Math.Max(maximum, v); bytes[i] = v < 0.3f ? (byte)0 : (byte)Math.Min(255, Math.Max(0, (int)(v * 255))); }
                    // A peak below 0.3 means this corner was not found, and the whole result is
                    // null.
                    if (maximum < 0.3f) return null;
                    Marshal.Copy(bytes, 0, mask.Data, bytes.Length);
                    // With Otsu the given threshold of 0 is ignored and OpenCV picks the cut from
                    // the histogram.
                    Cv2.Threshold(mask, mask, 0, 255, ThresholdTypes.Otsu);
                    Cv2.FindContours(mask, out var contours, out var hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    var candidates = contours.Where(c => c.Length >= 3 && Cv2.ContourArea(c) > 0).OrderByDescending(c => Cv2.ContourArea(c)).ToArray();
                    if (candidates.Length == 0) return null;
                    double total = candidates.Sum(c => Cv2.ContourArea(c));
                    if (Cv2.ContourArea(candidates[0]) / total < 0.82) ambiguous = true;
                    Moments moment = Cv2.Moments(candidates[0]);
                    if (moment.M00 <= 0) return null;
                    // The centroid of the largest blob is divided by size minus one, so the last
                    // pixel column maps to exactly 1.
                    points.Add(new Point2f((float)(moment.M10 / moment.M00 / (maskWidth - 1)), (float)(moment.M01 / moment.M00 / (maskHeight - 1))));
                }
                return points.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Mat RemoveShadows(Mat source, string directory)
        {
            using (var options = Options())
            using (var backgroundSession = new InferenceSession(Model(directory, "gcnet"), options))
            using (var refineSession = new InferenceSession(Model(directory, "drnet"), options))
            {
                int longSide = Math.Max(source.Width, source.Height);
                const int maximumDimension = 768;
                // Long side is capped at 768; a 3000x2000 photo gives ratio 0.256 and a 768x512
                // input, while smaller images keep ratio 1.
                double ratio = Math.Min(1, maximumDimension / (double)longSide);
                using (var inputMat = new Mat())
                {
                    Cv2.Resize(source, inputMat, new Size(Math.Max(1, (int)Math.Round(source.Width * ratio)), Math.Max(1, (int)Math.Round(source.Height * ratio))), 0, 0, ratio < 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
                    // Pads each side up to a multiple of 32; a height of 700 gives 4 extra rows,
                    // and a height already divisible by 32 gives 0.
                    int top = (32 - inputMat.Height % 32) % 32, left = (32 - inputMat.Width % 32) % 32;
                    using (var padded = new Mat())
                    {
                        // The first and third margin arguments are top and left, so the replicated
                        // rows and columns go at the top-left. Crops below therefore start at
                        // offset (left, top).
                        Cv2.CopyMakeBorder(inputMat, padded, top, 0, left, 0, BorderTypes.Replicate);
                        var tensor = new DenseTensor<float>(ToNchw(padded), new[] { 1, 3, padded.Height, padded.Width });
                        var background = Forward(backgroundSession, tensor, padded.Width * padded.Height * 3);
                        float[] nchw;
                        float[] guided;
                        // Ratio 1 means no resize happened, so the padded input already has the
                        // source's full detail.
                        if (ratio == 1)
                        {
                            nchw = ToNchw(padded);
                            guided = Combine(nchw, background);
                            var refined = Forward(refineSession,
                                new DenseTensor<float>(guided, new[] { 1, 6, padded.Height, padded.Width }), nchw.Length);
                            // Crops away the top-left padding and returns the refined image at the
                            // source size.
                            return FromNchw(refined, padded.Width, padded.Height, left, top, source.Width, source.Height);
                        }
                        // Strips the padding from the planar background and keeps it as float BGR
                        // at the reduced size before upscaling.
                        using (var smallBackground = FloatBgr(background, padded.Width, padded.Height, left, top, inputMat.Width, inputMat.Height))
                        using (var backgroundFloat = new Mat())
                        {
                            Cv2.Resize(smallBackground, backgroundFloat, source.Size(), 0, 0, InterpolationFlags.Linear);
                            return RefineTiled(source, backgroundFloat, refineSession);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Splits the image into 512-pixel tiles. Each tile is run with up to 64 pixels of context
        /// on every side, clipped at the image edges, and only the tile's own area is written back.
        /// For x=512 the crop starts at 448, so the tile begins 64 columns into the crop, plus any
        /// padding.
        /// </summary>
        static Mat RefineTiled(Mat source, Mat background, InferenceSession session)
        {
            // The caller owns the returned Mat; it is disposed here only if a tile fails.
            var output = new Mat(source.Height, source.Width, MatType.CV_8UC3);
            try
            {
                const int tile = 512, overlap = 64;
                for (int y = 0; y < source.Height; y += tile)
                    for (int x = 0; x < source.Width; x += tile)
                    {
                        int x0 = Math.Max(0, x - overlap), y0 = Math.Max(0, y - overlap);
                        int x1 = Math.Min(source.Width, x + tile + overlap), y1 = Math.Min(source.Height, y + tile + overlap);
                        // Edge tiles shrink; on a 1100-wide image the tiles start at 0, 512 and
                        // 1024, and the last is 76 wide with its crop running 960..1100.
                        int width = Math.Min(tile, source.Width - x), height = Math.Min(tile, source.Height - y);
                        using (var sourceRect = new Mat(source, new Rect(x0, y0, x1 - x0, y1 - y0)))
                        using (var backgroundRect = new Mat(background, new Rect(x0, y0, x1 - x0, y1 - y0)))
                        using (var sourcePadded = new Mat())
                        using (var backgroundPadded = new Mat())
                        using (var outputTile = new Mat(output, new Rect(x, y, width, height)))
                        {
                            // Each crop is padded on its own because crops at the edges vary in
                            // size.
                            int top = (32 - sourceRect.Height % 32) % 32, left = (32 - sourceRect.Width % 32) % 32;
                            Cv2.CopyMakeBorder(sourceRect, sourcePadded, top, 0, left, 0, BorderTypes.Replicate);
                            Cv2.CopyMakeBorder(backgroundRect, backgroundPadded, top, 0, left, 0, BorderTypes.Replicate);
                            var sourceValues = ToNchw(sourcePadded);
                            var guidanceNchw = FloatNchw(backgroundPadded);
                            var result = Forward(session, new DenseTensor<float>(Combine(sourceValues, guidanceNchw), new[] { 1, 6, sourcePadded.Height, sourcePadded.Width }), sourceValues.Length);
                            // The offset skips both the top-left padding and the context margin
                            // before the tile.
                            using (var refined = FromNchw(result, sourcePadded.Width, sourcePadded.Height, left + x - x0, top + y - y0, width, height))
                                refined.CopyTo(outputTile);
                        }
                    }
                return output;
            }
            catch { output.Dispose(); throw; }
        }
        /// <summary>
        /// Builds a 6-plane input: the three source planes unchanged, then source divided by
        /// background per value, clamped to 0..1. A denominator floor of 1e-6 avoids division by
        /// zero, so source 0.4 over background 0.8 gives 0.5.
        /// </summary>
        static float[] Combine(float[] source, float[] background)
        {
            if (source.Length != background.Length) throw new InvalidDataException("去阴影模型尺寸不一致。");
            // checked makes an oversized image throw instead of wrapping to a negative length.
            var guided = new float[checked(source.Length * 2)];
            Array.Copy(source, guided, source.Length);
            for (int i = 0; i < source.Length; i++)
            { if (float.IsNaN(background[i]) || float.IsInfinity(background[i])) throw new InvalidDataException("去阴影模型返回无效数据。"); guided[source.Length + i] = Math.Min(1, Math.Max(0, source[i] / Math.Max(1e-6f, background[i]))); }
            return guided;
        }
        /// <summary>
        /// Feeds the tensor to the session's first input and reads only the first output. Throws if
        /// that output's length differs from the expected size or holds NaN or infinity.
        /// </summary>
        static float[] Forward(InferenceSession session, DenseTensor<float> input, int expectedLength)
        {
            string inputName = session.InputMetadata.Keys.First();
            using (var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) }))
            {
                var output = results.First().AsTensor<float>().ToArray();
                if (output.Length != expectedLength || output.Any(v => float.IsNaN(v) || float.IsInfinity(v))) throw new InvalidDataException("扫描模型返回的尺寸或数据无效。");
                return output;
            }
        }
        /// <summary>
        /// Converts interleaved 8-bit pixels to planar floats in 0..1, with channel order kept as
        /// packed; 255 becomes 1.0.
        /// </summary>
        static float[] ToNchw(Mat image)
        {
            byte[] packed = ScanProcessor.ImageBytes(image, 3); int pixels = image.Width * image.Height; var values = new float[pixels * 3];
            for (int channel = 0; channel < 3; channel++) for (int i = 0; i < pixels; i++) values[channel * pixels + i] = packed[i * 3 + channel] / 255f;
            return values;
        }
        /// <summary>
        /// Like ToNchw but for a 3-channel float Mat, with values copied unscaled. A non-continuous
        /// Mat is read row by row using its step.
        /// </summary>
        static float[] FloatNchw(Mat image)
        {
            int pixels = image.Width * image.Height;
            var packed = new float[pixels * 3]; var values = new float[packed.Length];
            if (image.IsContinuous()) Marshal.Copy(image.Data, packed, 0, packed.Length);
            else for (int y = 0; y < image.Height; y++) Marshal.Copy(new IntPtr(image.Data.ToInt64() + y * image.Step()), packed, y * image.Width * 3, image.Width * 3);
            for (int color = 0; color < 3; color++) for (int i = 0; i < pixels; i++) values[color * pixels + i] = packed[i * 3 + color];
            return values;
        }
        /// <summary>
        /// Cuts the window starting at (x, y) of size width x height out of planar floats. It turns
        /// it into an 8-bit interleaved Mat, scaling by 255, rounding and clamping; 0.5 becomes
        /// 127.5 and rounds to even 128.
        /// </summary>
        static Mat FromNchw(float[] values, int sourceWidth, int sourceHeight, int x, int y, int width, int height)
        {
            byte[] packed = new byte[width * height * 3]; int sourcePixels = sourceWidth * sourceHeight;
            for (int row = 0; row < height; row++) for (int col = 0; col < width; col++) for (int channel = 0; channel < 3; channel++)
                { float value = values[channel * sourcePixels + (row + y) * sourceWidth + col + x]; packed[(row * width + col) * 3 + channel] = (byte)Math.Min(255, Math.Max(0, (int)Math.Round(value * 255))); }
            var mat = new Mat(height, width, MatType.CV_8UC3); Marshal.Copy(packed, 0, mat.Data, packed.Length); return mat;
        }
        /// <summary>
        /// Same crop as FromNchw but keeps unscaled floats in a 3-channel float Mat, so the
        /// background can be resized without losing precision.
        /// </summary>
        static Mat FloatBgr(float[] values, int sourceWidth, int sourceHeight, int x, int y, int width, int height)
        {
            var packed = new float[width * height * 3]; int sourcePixels = sourceWidth * sourceHeight;
            for (int row = 0; row < height; row++) for (int col = 0; col < width; col++) for (int channel = 0; channel < 3; channel++) packed[(row * width + col) * 3 + channel] = values[channel * sourcePixels + (row + y) * sourceWidth + col + x];
            var mat = new Mat(height, width, MatType.CV_32FC3); Marshal.Copy(packed, 0, mat.Data, packed.Length); return mat;
        }
    }

    internal sealed class ScanOptions
    {
        /// <summary>
        /// Mode fields hold one of the strings accepted in Read; the folder fields default to empty
        /// when not sent.
        /// </summary>
        internal string Style, BaseStyle, ColorMode, Denoise, ShadowMode, DetectMode, ModelsDirectory, ShadowModelsDirectory, MaskModelsDirectory, BorderMode, AdaptiveMode, CreaseMode, DewarpMode, FinishMode;
        internal bool FinishApplied;
        internal double BorderWidth;
        internal int Strength, EffectiveStrength, Brightness, Contrast;

        /// <summary>
        /// Reads every setting and fills in defaults that depend on the chosen style. With custom,
        /// the style keeps custom and the base comes from scanStyleBase. For example, receipt
        /// defaults to strength 35, denoise off, shadow local, border off with width 1 and adaptive
        /// off.
        /// </summary>
        internal static ScanOptions Read(IDictionary<string, object> request)
        {
            string style = Choice(request, "scanStyle", "natural", "natural", "paper", "text", "clean", "receipt", "certificate", "photo", "bw", "custom");
            // The photo style shares the certificate defaults for denoise, shadow handling and the
            // strength fallback.
            bool isCertificate = style == "certificate" || style == "photo";
            bool isNaturalPaper = style == "natural" || style == "paper";
            string baseStyle = style == "custom" ? Choice(request, "scanStyleBase", "natural", "natural", "paper", "text", "clean", "receipt", "certificate", "photo", "bw") : style;
            var options = new ScanOptions
            {
                Style = style, BaseStyle = baseStyle == "paper" ? "natural" : baseStyle,
                ColorMode = Choice(request, "colorMode", style == "bw" ? "bw" : "color", "color", "gray", "bw"),
                Strength = Number(request, "strength", style == "text" || style == "clean" ? 100 : style == "photo" ? 0 : style == "receipt" ? 35 : isCertificate ? 30 : style == "bw" ? 85 : 90, 0, 100),
                Denoise = Choice(request, "denoise", isCertificate || style == "receipt" || style == "text" || style == "clean" ? "off" : "light", "off", "light", "strong"),
                ShadowMode = Choice(request, "shadowMode", style == "text" || style == "clean" ? "preserve" : isCertificate ? "off" : style == "receipt" ? "local" : "model", "off", "local", "preserve", "model"),
                CreaseMode = Choice(request, "creaseMode", style == "text" || style == "clean" ? "gentle" : "off", "off", "gentle", "strong"),
                FinishMode = Choice(request, "finishMode", isNaturalPaper || style == "clean" ? "gentle" : "off", "off", "gentle", "crisp"),
                DewarpMode = Choice(request, "dewarpMode", isNaturalPaper ? "auto" : "off", "off", "auto"),
                Brightness = Number(request, "brightness", 0, -30, 30), Contrast = Number(request, "contrast", 0, -30, 30), DetectMode = Choice(request, "detectMode", "auto", "auto", "classic", "full"),
                ModelsDirectory = Value(request, "modelsDirectory", ""), ShadowModelsDirectory = Value(request, "shadowModelsDirectory", ""), MaskModelsDirectory = Value(request, "maskModelsDirectory", ""),
                BorderMode = Choice(request, "borderMode", isNaturalPaper ? "light" : "off", "off", "light", "smart", "model"),
                BorderWidth = DecimalNumber(request, "borderWidth", isNaturalPaper ? 3 : 1, 0.5, 3),
                AdaptiveMode = Choice(request, "adaptiveMode", isNaturalPaper ? "on" : "off", "on", "off")
            };
            // Starts equal to Strength so later steps have their own value to change.
            options.EffectiveStrength = options.Strength;
            return options;
        }
        /// <summary>
        /// Missing or null keys give the fallback without a range check. Values convert with
        /// invariant culture, so "2.5" parses the same on any locale. Non-finite or out-of-range
        /// numbers throw.
        /// </summary>
        static double DecimalNumber(IDictionary<string, object> source, string key, double fallback, double minimum, double maximum)
        {
            object value; if (!source.TryGetValue(key, out value) || value == null) return fallback;
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (double.IsNaN(number) || double.IsInfinity(number) || number < minimum || number > maximum) throw new ArgumentException("扫描参数 " + key + " 应在 " + minimum + "～" + maximum + " 之间。");
            return number;
        }
        static int Number(IDictionary<string, object> source, string key, int fallback, int minimum, int maximum)
        {
            object value; if (!source.TryGetValue(key, out value) || value == null) return fallback;
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // Whole numbers only: 40 and "40" pass, but 12.5 throws even when within range.
            if (double.IsNaN(number) || double.IsInfinity(number) || number != Math.Truncate(number) || number < minimum || number > maximum) throw new ArgumentException("扫描参数 " + key + " 应在 " + minimum + "～" + maximum + " 之间。");
            return (int)number;
        }
        /// <summary>
        /// The fallback is checked like a sent value, and the match is case-sensitive, so "Color"
        /// is rejected.
        /// </summary>
        static string Choice(IDictionary<string, object> source, string key, string fallback, params string[] choices)
        { string value = Value(source, key, fallback); if (Array.IndexOf(choices, value) < 0) throw new ArgumentException("扫描参数 " + key + " 不受支持。"); return value; }
        static string Value(IDictionary<string, object> source, string key, string fallback)
        { object value; if (!source.TryGetValue(key, out value) || value == null) return fallback; return Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}
