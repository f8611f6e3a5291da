/*
 * Static helpers shared by the updater: MD5 file hashing, size formatting, the config, data and
 * version folders under the application base directory, conversion of a tree node into a change
 * entry, a disk write probe, and one cached set of JSON options.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;

namespace UpdaterCore
{
    public class UpdaterUtil
    {
        public UpdaterUtil() { }
        public static string DialogFixLengthString { get; } = "\r\n                                                                                     ";

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex digits with BitConverter's dashes removed, or "" for
        /// a null path or any open or read error.
        /// </summary>
        public static string GetFileMd5Hash(string filePath)
        {
            if (filePath == null) return "";

            try
            {
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    MD5 md5 = MD5.Create();
                    byte[] retVal = md5.ComputeHash(file);
                    return BitConverter.ToString(retVal).Replace("-", "").ToLower();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static async Task<string> GetFileMd5HashAsync(string filePath)
        {
            if(filePath == null) return "";

            try
            {
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    MD5 md5 = MD5.Create();
                    byte[] retVal = await md5.ComputeHashAsync(file);
                    // This variant keeps BitConverter's uppercase hex, so its result differs in
                    // letter case from GetFileMd5Hash for the same file; any error also gives "".
                    var s = BitConverter.ToString(retVal).Replace("-", "");
                    md5.Dispose();
                    return s;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string GetFileSizeString(long size)
        {
            // Zero or negative sizes give "0.000  B", and anything below 1 MB is shown in kB: 500
            // bytes reads "0.488 kB" and 1536 reads "1.500 kB".
            if(size <= 0) return "0.000  B";
            if(size < 1024 * 1024) return string.Format("{0:0.000} kB", size / 1024.0);
            if(size < 1024 * 1024 * 1024) return string.Format("{0:0.000} MB", size / (1024.0 * 1024.0));
            return string.Format("{0:0.000} GB", size / (1024.0 * 1024.0 * 1024.0));
        }

        public static string GetConfigDirectoryPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "config");
        }

        public static string GetDataDirectoryPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "data");
        }

        public static string GetVersionLibPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "_vers");
        }

        public static DifferenceItem CreateItemFromFileInfo(UpdaterCore.FileInfo info, FileDifferenceType type)
        {
            // Children is shared with the source node, and Parent is not copied.
            return new DifferenceItem()
            {
                Name = info.Name,
                Size = info.Size,
                Hash = info.Hash,
                Path = info.Path,
                CreateTime = info.CreateTime,
                UpdateTime = info.UpdateTime,
                IsDirectory = info.IsDirectory,
                Children = info.Children,
                Difference = type,
            };
        }

        /// <summary>
        /// 测试文件夹访问权限
        /// </summary>
        /// <returns>错误原因</returns>
        public static string DiskAccessTest()
        {
            try
            {
                // Creates the data and version folders if missing, then writes and deletes a probe
                // file in the data folder. Any failure returns the exception message; success
                // returns "".
                Directory.CreateDirectory(UpdaterUtil.GetDataDirectoryPath());
                Directory.CreateDirectory(UpdaterUtil.GetVersionLibPath());

                var file = Path.Combine(UpdaterUtil.GetDataDirectoryPath(), "__AUTH_TEST--.txt");
                File.WriteAllText(file, "文件权限测试文件，看到此文件说明更新器没有删除权限", Encoding.UTF8);
                File.Delete(file);
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// 获取 GB 换算成字节大小
        /// </summary>
        /// <param name="GBCount"></param>
        /// <returns></returns>
        public static long GigaBytes(int GBCount)
        {
            // For 2, the first two products are int (2097152), and the final * 1024L makes the
            // result long: 2147483648.
            return GBCount * 1024 * 1024 * 1024L;
        }

        private static JsonSerializerOptions? jsonOptions;
        public static JsonSerializerOptions GetJsonSerializerOptions()
        {
            if(jsonOptions == null)
            {
                jsonOptions = new JsonSerializerOptions();
                jsonOptions.PropertyNameCaseInsensitive = true;
                jsonOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                jsonOptions.WriteIndented = true;
                jsonOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All);
            }
            return jsonOptions;
        }
    }
}
