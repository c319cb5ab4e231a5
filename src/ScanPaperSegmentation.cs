/*
 * Scores each pixel of a photo as page or background with an ONNX segmentation model and returns
 * the scores as an 8-bit single-channel mask the size of the photo. The photo is shrunk to 320 by
 * 320, scaled by its brightest byte, normalised into planar RGB and run through a session built
 * for this call. The output is stretched to 0 to 255 and resized back to the photo size.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PdfWorkbench.ScanHelper
{
    static class ScanPaperSegmentation
    {
        /// <summary>
        /// Returns a new Mat that the caller must dispose, or null when the photo is all black or
        /// the output is flat; a missing model file throws before any work.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Mat KeepMask(Mat source, string directory)
        {
            string modelPath = Path.Combine(directory, "models", "u2netp.onnx");
            if (!File.Exists(modelPath))
            {
                throw new InvalidOperationException("原照纸张分割模型缺失，请重新导入完整纸张分割依赖包。");
            }
            using (var options = new SessionOptions())
            {
                // Keeps intra-op threads between one and four, so a 16-core machine uses 4 and a
                // single-core machine uses 1.
                options.IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount));
                options.InterOpNumThreads = 1;
                options.EnableCpuMemArena = false;
                options.EnableMemoryPattern = false;
                options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                using (var session = new InferenceSession(modelPath, options))
                using (var resized = new Mat())
                {
                    Cv2.Resize(source, resized, new Size(320, 320), 0, 0, InterpolationFlags.Lanczos4);
                    byte[] bgr = new byte[320 * 320 * 3];
                    Marshal.Copy(resized.Data, bgr, 0, bgr.Length);
                    // The brightest byte in any channel becomes the scale, so a dim photo that
                    // peaks at 128 is treated as if 128 were full white.
                    int max = 0;
                    for (int index = 0; index < bgr.Length; index++)
                    {
                        max = Math.Max(max, bgr[index]);
                    }
                    // Returning null here keeps the division below from using zero.
                    if (max == 0)
                    {
                        return null;
                    }
                    var input = new float[3 * 320 * 320];
                    // Bytes arrive interleaved as B,G,R and go to separate planes in R,G,B order;
                    // a red byte equal to max becomes (1 - 0.485) / 0.229, about 2.25.
                    for (int i = 0; i < 320 * 320; i++)
                    {
                        input[i] = ((bgr[i * 3 + 2] / (float)max) - 0.485f) / 0.229f;
                        input[320 * 320 + i] = ((bgr[i * 3 + 1] / (float)max) - 0.456f) / 0.224f;
                        input[2 * 320 * 320 + i] = ((bgr[i * 3] / (float)max) - 0.406f) / 0.225f;
                    }
                    if (!session.InputMetadata.ContainsKey("input.1") || !session.OutputMetadata.ContainsKey("1959"))
                    {
                        throw new InvalidDataException("纸张分割模型签名与锁定版本不一致。");
                    }
                    var tensor = new DenseTensor<float>(input, new[] { 1, 3, 320, 320 });
                    using (var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor("input.1", tensor) }, new[] { "1959" }))
                    {
                        float[] values = results.First().AsTensor<float>().ToArray();
                        // Requires exactly one finite score per cell of the 320 grid.
                        if (values.Length != 320 * 320 || values.Any(v => float.IsNaN(v) || float.IsInfinity(v)))
                        {
                            throw new InvalidDataException("纸张分割模型返回无效数据。");
                        }
                        float min = values.Min();
                        float range = values.Max() - min;
                        // A near-constant output would divide by almost zero, so it yields null.
                        if (range <= 1e-6f)
                        {
                            return null;
                        }
                        byte[] bytes = new byte[320 * 320];
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            // The lowest score maps to 0, the highest to 255, and one a quarter of
                            // the way between maps to 63.
                            bytes[i] = (byte)Math.Max(0, Math.Min(255, (int)((values[i] - min) / range * 255f)));
                        }
                        using (var alpha = new Mat(320, 320, MatType.CV_8UC1))
                        {
                            Marshal.Copy(bytes, 0, alpha.Data, bytes.Length);
                            // Disposed only if resizing fails; otherwise the caller owns it.
                            var fullSize = new Mat();
                            try
                            {
                                Cv2.Resize(alpha, fullSize, source.Size(), 0, 0, InterpolationFlags.Linear);
                                return fullSize;
                            }
                            catch
                            {
                                fullSize.Dispose();
                                throw;
                            }
                        }
                    }
                }
            }
        }
    }
}
