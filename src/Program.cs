/*
 * Runs one scan request from the command line and returns 0 on success or 1 on failure. Main
 * checks two absolute paths, reads the request as a JSON dictionary and passes it to
 * ScanProcessor.Execute. It then serializes the result through WriteAtomic. Any exception becomes
 * a short message, written as {ok=false,error} to the same output path through the same
 * WriteAtomic route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PdfWorkbench.ScanHelper
{
    internal static class Program
    {
        /// <summary>
        /// These limits apply both when reading the request and when writing the result, so a
        /// result whose JSON is longer than 1 MiB also fails and is reported as an error.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 32 };

        [STAThread]
        private static int Main(string[] arguments)
        {
            // It is declared outside the try so the catch can tell whether an output path was
            // resolved. It stays null when the argument count or the first path is rejected, and
            // then no error file is written.
            string outputPath = null;
            try
            {
                if (arguments.Length != 2)
                {
                    throw new ArgumentException("扫描组件需要请求文件与结果文件两个参数。");
                }

                string requestPath = FullPath(arguments[0]);
                outputPath = FullPath(arguments[1]);
                // Both paths are already full paths, so C:\x\..\r.json and c:\R.json count as the
                // same file here.
                if (string.Equals(requestPath, outputPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("扫描请求与结果路径不能相同。");
                }
                // The size is checked before reading, so anything over 1,048,576 bytes is never
                // loaded.
                if (!File.Exists(requestPath) || new FileInfo(requestPath).Length > 1024L * 1024L)
                {
                    throw new InvalidDataException("扫描请求不存在或过大。");
                }

                var request = Json.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(requestPath, Encoding.UTF8));
                if (request == null)
                {
                    throw new InvalidDataException("扫描请求为空。");
                }

                var result = ScanProcessor.Execute(request);
                WriteAtomic(outputPath, Encoding.UTF8.GetBytes(Json.Serialize(result)));
                return 0;
            }
            catch (Exception exception)
            {
                // Library load failures, and FileNotFoundException only when its message names
                // OpenCv or System.Memory, get the install message. Out of memory gets the memory
                // message. Anything else reports its innermost exception's message.
                string message = exception is DllNotFoundException ||
                                 exception is BadImageFormatException ||
                                 exception is TypeInitializationException ||
                                 (exception is FileNotFoundException &&
                                  (exception.Message.IndexOf("OpenCv", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   exception.Message.IndexOf("System.Memory", StringComparison.OrdinalIgnoreCase) >= 0))
                    ? "扫描组件未完整安装或所需运行库不可用，请重新导入完整扫描依赖包。"
                    : exception is OutOfMemoryException
                        ? "图片过大，扫描处理内存不足；请缩小图片或关闭其它占用内存的程序后重试。"
                        : exception.GetBaseException().Message;
                // If the output already exists, this write throws again and is swallowed, so the
                // process exits with 1 and leaves no new file.
                if (!string.IsNullOrWhiteSpace(outputPath))
                {
                    try
                    {
                        WriteAtomic(outputPath, Encoding.UTF8.GetBytes(
                            Json.Serialize(new { ok = false, error = message })));
                    }
                    catch (Exception)
                    {
                    }
                }
                return 1;
            }
        }

        internal static string FullPath(string value)
        {
            // Relative paths are rejected rather than resolved against the working directory.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
            {
                throw new ArgumentException("扫描组件需要绝对文件路径。");
            }
            return Path.GetFullPath(value);
        }

        internal static void WriteAtomic(string destination, byte[] bytes)
        {
            if (File.Exists(destination))
            {
                throw new IOException("扫描输出已存在，未覆盖现有文件。");
            }
            string directory = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(directory);
            // The temporary file sits in the same directory so the move stays on one volume, and
            // its random name keeps concurrent workers apart.
            string temporary = Path.Combine(directory, ".scan-" + Guid.NewGuid().ToString("N") + ".part");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                // On .NET Framework, File.Move throws if the destination exists, so a file that
                // appears after the earlier check is still not overwritten.
                File.Move(temporary, destination);
            }
            finally
            {
                // The temporary file still exists only if the write or the move failed. Cleanup
                // errors are ignored so the original exception propagates.
                if (File.Exists(temporary))
                {
                    try { File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
