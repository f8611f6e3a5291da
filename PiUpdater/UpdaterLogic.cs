/*
 * Drives the client update: it loads the local server address, checks the install location and
 * disk, fetches configuration, status, version list and news from the server, and downloads or
 * removes files to bring the data directory up to date. Callers use the single Instance: Init runs
 * the environment checks, ConnectServer fills the server data and raises OnConnectResult, and
 * StartUpdate computes a difference and applies it item by item. StartUpdate reports through
 * MainProgress and FileProgress and returns the collected errors. Fetched change logs are stored
 * as .vertemp files and become .piver only after an error-free update, and parseLocalLatestVersion
 * reads the .piver files to decide the local version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UpdaterCore;
using Application = System.Windows.Application;

namespace PiUpdater
{
    class UpdaterLogic
    {
        public bool ServerConnected { get; set; } = false;

        /// <summary>
        /// Empty when the last environment check passed; otherwise it holds the user-facing reason,
        /// set together with CheckSuccess.
        /// </summary>
        public string CheckMessage { get; set; } = "";

        /// <summary>
        /// Shape of config.json beside the executable; loadConfig fills it and trims a trailing
        /// slash from ServerUrl so callers can append paths such as "/config".
        /// </summary>
        public class UpConfig {
            public string ServerUrl { get; set; }

            public UpConfig() {
            }

        }

        /// <summary>
        /// Progress callbacks the UI assigns; every call site invokes them null-conditionally, so
        /// leaving one unassigned only drops its reports. FileProgress carries per-file progress,
        /// and MainProgress carries the overall message and percent.
        /// </summary>
        public Action<string, int> FileProgress = null!;
        public Action<string, int> MainProgress = null!;

        #region initialize

        /// <summary>
        /// single instance 
        /// </summary>
        public static UpdaterLogic Instance { get; } = new UpdaterLogic();

        /// <summary>
        /// Turns a set of change logs into a file difference for both compare methods.
        /// </summary>
        private Updater updater = new Updater();

        private UpdaterLogic()
        {
            // These options are used for every read of server JSON, config.json and .piver files.
            _jsonOptions = UpdaterUtil.GetJsonSerializerOptions();
        }

        /// <summary>
        /// Reads config.json first so later calls have a server address, then sets CheckSuccess and
        /// CheckMessage.
        /// </summary>
        public void Init() {
            loadConfig();
            checkEnvironment();
        }

        /// <summary>
        /// Checks run in order, and the first failure sets CheckSuccess to false with its message
        /// and returns, so at most one reason is reported.
        /// </summary>
        private void checkEnvironment() {
            CheckSuccess = true;
            CheckMessage = "";
            string basePath = AppContext.BaseDirectory;
            // Any install under C:\Users\ is rejected regardless of free space, compared
            // case-insensitively.
            if (basePath.StartsWith(@"C:\Users\", StringComparison.OrdinalIgnoreCase))
            {
                CheckSuccess = false;
                CheckMessage = "本程序需要下载完整客户端，不建议在桌面或者下载或者用户文件夹下部署\r\n 当前路径 " + basePath;
                return;
            }

            DriveInfo? di = new DriveInfo(basePath);
            if (di == null) {
                CheckSuccess = false;
                CheckMessage = "解析运行路径的盘符失败";
                return;
            }

            // The install drive must have at least the byte count returned for 20 gigabytes free;
            // the message shows both values as formatted sizes.
            long needBytes = UpdaterUtil.GigaBytes(20);
            if (di.AvailableFreeSpace < needBytes) {
                CheckSuccess = false;
                CheckMessage = $"磁盘 {di.Name} 剩余空间 {UpdaterUtil.GetFileSizeString(di.AvailableFreeSpace)} 小于最低要求 {UpdaterUtil.GetFileSizeString(needBytes)}";
                return;
            }

            // DiskAccessTest reports failure as a non-empty description and success as an empty
            // string.
            string disk_access_check = UpdaterUtil.DiskAccessTest();
            if (disk_access_check.Length > 0) {
                CheckSuccess = false;
                CheckMessage = "文件权限检查失败\r\n" + disk_access_check;
                return;
            }

        }

        /// <summary>
        /// Fetches a URL and deserializes its body as T. Any failure, from a non-success status to
        /// malformed JSON, is caught and yields null, which callers treat as the data being
        /// unavailable.
        /// </summary>
        public async Task<T?> readServerDataObject<T>(string httpUrl) where T:class
        {
            HttpClient httpClient = new HttpClient();
            try
            {
                var response = await httpClient.GetAsync(httpUrl);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();

                return JsonSerializer.Deserialize<T>(json, _jsonOptions);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Streams a response into savePath in 102,400-byte chunks after creating the folder and
        /// deleting any existing file. Percent is reported only when its integer value changes: for
        /// a 1,000,000-byte body the first chunk reports 10. It returns an empty string on success,
        /// or the path plus the exception message, and in both cases it reports 100 at the end so a
        /// progress display completes.
        /// </summary>
        public async Task<string> downloadFile(string httpUrl, string savePath, Action<string, int>? progressCallback = null)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                var response = await httpClient.GetAsync(httpUrl);
                response.EnsureSuccessStatusCode();

                string dir = Path.GetDirectoryName(savePath) ?? "";
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
                using (FileStream? ws = new FileStream(savePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    if (ws!=null) {
                        Stream bodyStream = response.Content.ReadAsStream();
                        long fileSize = bodyStream.Length;
                        byte[]? buffer = new byte[102400];
                        long processed = 0;
                        int lastPercent = 0;
                        while (processed < fileSize) {
                            int len = (int)Math.Min(fileSize - processed, buffer.Length);
                            await bodyStream.ReadAsync(buffer, 0, len);
                            await ws.WriteAsync(buffer, 0, len);
                            await ws.FlushAsync();
                            processed += len;
                            int p = (int)(processed * 100 / fileSize);
                            if (p != lastPercent) { 
                                progressCallback?.Invoke(httpUrl, p);
                                FileProgress?.Invoke(httpUrl, p);
                                lastPercent = p;
                            }
                            // Adds to the same byte counter StartUpdate uses for its overall
                            // progress.
                            updatedBytes += len;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                progressCallback?.Invoke(httpUrl, 100);
                FileProgress?.Invoke(httpUrl, 100);
                return savePath + " " + e.Message;
            }

            progressCallback?.Invoke(httpUrl, 100);
            FileProgress?.Invoke(httpUrl, 100);
            return "";
        }

        /// <summary>
        /// Reads config.json from the application folder. A missing or unreadable file, or an empty
        /// ServerUrl, is replaced by the built-in default address and written back as UTF-8.
        /// </summary>
        protected void loadConfig()
        {
            string baseDir = AppContext.BaseDirectory;

            string configPath = baseDir + "config.json";
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    config = JsonSerializer.Deserialize<UpConfig>(json, _jsonOptions);
                }
                catch
                {
                }
            }
            if (string.IsNullOrEmpty(config?.ServerUrl))
            {
                config = new UpConfig();
                config.ServerUrl = "http://updates.example:5010";
                string saveJson = JsonSerializer.Serialize(config, _jsonOptions);
                File.WriteAllText(configPath, saveJson, Encoding.UTF8);
            }
            if (config != null && config.ServerUrl != null && config.ServerUrl.EndsWith('/')) 
            {
                config.ServerUrl = config.ServerUrl.Substring(0, config.ServerUrl.Length - 1);
            }
        }

        public int LocalLatestVer { get; set; } = 0;

        /// <summary>
        /// Returns the highest VerId among .piver files in the version library folder, creating the
        /// folder if it is absent. Files that fail to read or parse are skipped, and an empty
        /// folder gives 0. Only error-free updates rename .vertemp files to .piver, so this value
        /// reflects the last completed update.
        /// </summary>
        private async Task<int> parseLocalLatestVersion()
        {
            LocalLatestVer = 0;
            var localVers = new ChangeLogSet();
            Directory.CreateDirectory(UpdaterUtil.GetVersionLibPath());
            string[] localVerFiles = Directory.GetFiles(UpdaterUtil.GetVersionLibPath());
            foreach (var f in localVerFiles) {
                string ext = Path.GetExtension(f);
                if (ext.Equals(".piver", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string jsonString = await File.ReadAllTextAsync(f, Encoding.UTF8);
                        var v = JsonSerializer.Deserialize<ChangeLog>(jsonString, _jsonOptions);
                        if (v == null) continue;
                        localVers.VersionList.Add(v);
                    }
                    catch { }
                }
            }
            localVers.VersionList.Sort((a, b) => a.VerId.CompareTo(b.VerId));
            LocalLatestVer = localVers.VersionList.Count>0? localVers.VersionList[localVers.VersionList.Count-1].VerId : 0;
            return LocalLatestVer;
        }


        /// <summary>
        /// Reloads the config, then requests /config, /status, /verlist and /news in sequence. Each
        /// failed request is replaced by a default object, so later code can read their properties
        /// without null checks. The method returns 0 only when config is null and 1 otherwise, even
        /// if the server was unreachable; ServerConnected and OnConnectResult carry the real
        /// outcome.
        /// </summary>
        public async Task<int> ConnectServer()
        {
            loadConfig();
            if (config == null)
            {
                return 0;
            }

            this.serverConfig = await readServerDataObject<ServerConfig>(config.ServerUrl+"/config");
            this.status = await readServerDataObject<ServerStatus>(config.ServerUrl+"/status");
            this.changes = await readServerDataObject<ChangeLogSetCompact>(config.ServerUrl+"/verlist");
            this.newsList = await readServerDataObject<ProductNewsList>(config.ServerUrl + "/news");

            // A config whose ListenPort is above zero counts as a connection; a failed /config
            // request leaves null here, which compares as false.
            ServerConnected = serverConfig?.ListenPort > 0;
            await parseLocalLatestVersion();

            if (serverConfig == null) { 
                serverConfig = new ServerConfig();
            }
            if (status == null) { 
                status = new ServerStatus();  
            }
            if (changes == null) { 
                changes = new ChangeLogSetCompact();
            }
            if (this.newsList == null)
            {
                this.newsList = new ProductNewsList();
                this.newsList.List = new List<ProductNews>();
            }

            // 设置界面主题色
            if (serverConfig.ClientAccentColor != null) { 
                // Accepts six hex digits without "#" or seven characters taken to include it, so
                // "1E90FF" becomes "#1E90FF"; other lengths or unparsable strings keep the current
                // colors. The progress colors reuse the accent RGB, with alpha 160 for the main
                // bar and 80 for the file bar.
                if (serverConfig.ClientAccentColor.Length == 6 || serverConfig.ClientAccentColor.Length == 7) {
                    string acc = serverConfig.ClientAccentColor.Length == 6?  "#" + serverConfig.ClientAccentColor : serverConfig.ClientAccentColor;
                    try { 
                        var c = (Color?)ColorConverter.ConvertFromString(acc);
                        if (c!=null)
                        {
                            AccentColor = c.Value;
                            // progress bar color
                            MainProgColor = Color.FromArgb(160, c.Value.R, c.Value.G, c.Value.B);
                            SubProgColor = Color.FromArgb(80, c.Value.R, c.Value.G, c.Value.B);
                        }
                    }
                    catch { }
                }
            }

            // Counts the versions between the server's latest and the local latest, clamped to
            // 0..99: server 12 and local 9 give 3, and a local version ahead of the server gives
            // 0.
            VersionDistance = 0;
            int latest = status.LatestVersion?.VerId ?? 0;
            VersionDistance = latest - LocalLatestVer;
            VersionDistance = Math.Clamp(VersionDistance, 0, 99);

            // The fast comparison runs here for its side effects: it sets MustUpdate and writes
            // .vertemp files for newer versions. Its returned difference is not kept.
            if (ServerConnected)
            {
                await compareChangesFast();
            }
            OnConnectResult?.Invoke(ServerConnected);
            return 1;
        }

        public int VersionDistance { get; set; } = 0;

        #endregion
        #region colors
        public Color AccentColor { get; set; }
        public Color MainProgColor { get; set; }
        public Color SubProgColor { get; set; }
        #endregion 

        #region getter & setter
        private ServerStatus? status = null;
        private ServerConfig? serverConfig = null;
        private ChangeLogSetCompact? changes = null;
        private ProductNewsList? newsList = null;

        /// <summary>
        /// For Reading server infomations
        /// </summary>
        public ChangeLogSetCompact? Changes
        {
            get { return changes; }
        }

        /// <summary>
        /// For Reading server infomations
        /// </summary>
        public ServerStatus? Status {
            get { return status; }
        }

        /// <summary>
        /// For Reading server infomations
        /// </summary>
        public ServerConfig? ServerConfig { 
            get { return serverConfig; }
        }

        public ProductNewsList? NewsList
        {
            get { return newsList; }
        }

        /// <summary>
        /// Progress counters for the current StartUpdate run, reset when it starts; downloadFile
        /// also adds to updatedBytes.
        /// </summary>
        private long updatedBytes = 0;
        private long totalBytesToUpdate = 0;
        private int downloaded = 0, totalCount = 0;
        private int percent = 0;
        private JsonSerializerOptions _jsonOptions = new JsonSerializerOptions();
        private UpConfig? config = null;

        public UpConfig? Config { get { return config; } }

        public bool MustUpdate { get; set; } = false;

        /// <summary>
        /// Difference last computed by StartUpdate; OnDifferenceUpdated fires after it is replaced,
        /// and each item's Progress and Status change while files are processed.
        /// </summary>
        public DirectoryDifference? curDiff = null;

        public bool CheckSuccess { get; set; } = false;
        #endregion

        /// <summary>
        /// Raised at the end of ConnectServer with the value of ServerConnected.
        /// </summary>
        public event Action<bool>? OnConnectResult;

        public event Action? OnDifferenceUpdated;


        /// <summary>
        /// Returns an empty string without doing anything when the server is not connected or the
        /// client is running. Otherwise it recomputes the difference (fast mode uses only versions
        /// newer than the local one, slow mode uses all server versions) and processes every item,
        /// collecting per-item errors; the returned text is empty on full success. A file that
        /// still fails verification in slow mode ends the run at once with that item's status,
        /// skipping changes.csv and the version rename.
        /// </summary>
        public async Task<string> StartUpdate(bool fastMode = true) {
            if (!ServerConnected) { 
                return "";
            }
            if (IsGameRunning())
            {
                MainProgress?.Invoke("请关闭孪大师客户端后再尝试更新", 0);
                return "";
            }
            MainProgress?.Invoke("对比中", 0);
            if (fastMode)
            {
                curDiff = await compareChangesFast();
            }
            else { 
                curDiff = await compareChangesSlow();
            }
            if (OnDifferenceUpdated != null) {
                OnDifferenceUpdated();
            }
            MainProgress?.Invoke("", 0);
            if (curDiff == null)
            {
                MainProgress?.Invoke("获取版本更新列表失败，请检查网络!", 0);
                return "获取版本更新列表失败";
            }

            // Traverse file list on remote
            totalCount = curDiff?.Items?.Count ?? 0;
            downloaded = 0;
            percent = 0;
            updatedBytes = 0;
            totalBytesToUpdate = 0;
            // Declared item sizes are summed before any work, so the progress message can show
            // bytes done against the total.
            if (curDiff?.Items != null) { 
                foreach (var item in curDiff.Items) {
                    totalBytesToUpdate += item.Size;
                }
            }

            StringBuilder errorSb = new StringBuilder();

            if (curDiff?.Items == null)
            {
                MainProgress?.Invoke("已是最新版", 0);
                return "";
            }
            if (config == null)
            {
                MainProgress?.Invoke("错误，更新器文件缺失", 0);
                return errorSb.ToString();
            }

            string saveDir = UpdaterUtil.GetDataDirectoryPath();

            Stopwatch watch = Stopwatch.StartNew();
            foreach (var item in curDiff.Items)
            {
                // The message shows the state before this item, because counts and percent advance
                // only at the end of the loop body.
                string mainProgMsg = $"文件 {downloaded} / {totalCount} 数据 {UpdaterUtil.GetFileSizeString(updatedBytes)} / {UpdaterUtil.GetFileSizeString(totalBytesToUpdate)} 进度 {percent}%";
                MainProgress?.Invoke(mainProgMsg, percent);
                string downloadUrl = "";
                // Files come from the server's /data path unless the server config names a CDN
                // directory, in which case the fixed CDN host is put before it. The item path is
                // expected to start with "/".
                if (string.IsNullOrEmpty(serverConfig?.CdnDir))
                {
                    downloadUrl = config.ServerUrl + "/data"+ item.Path;
                }
                else {
                    downloadUrl = "https://cdn.example" + serverConfig.CdnDir + item.Path;
                }
                string savePath = saveDir + item.Path;
                // The joined path is resolved and must lie inside the data directory plus a
                // separator. An item such as "/../x" resolves outside it, is recorded as an error
                // and skipped, and does not count toward progress.
                if (!Path.GetFullPath(savePath).StartsWith(Path.GetFullPath(saveDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    errorSb.AppendLine($"{item.Path} 路径超出数据目录");
                    item.Status = "错误: 路径超出数据目录";
                    continue;
                }
                watch.Restart();
                if (item.Difference == FileDifferenceType.Add
                || item.Difference == FileDifferenceType.Update)
                {
                    string error = "";
                    // Directory items are only created, and an existing folder is left as it is.
                    if (item.IsDirectory) {
                        try
                        {
                            if (!Directory.Exists(savePath))
                            {
                                Directory.CreateDirectory(savePath);
                            }
                            item.Progress = 100;
                            item.Status = "创建完成";
                        }
                        catch (Exception e)
                        {
                            error = $"{item.Path} " + e.Message;
                            item.Status = "错误: " + e.Message;
                        }
                    }
                    else {
                        WebClient wc = new WebClient();
                        // Each progress event updates the item and forwards the file percent
                        // together with the current overall counts.
                        wc.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e) {
                            item.Progress = e.ProgressPercentage;
                            string subProgMsg = $"文件 {downloaded} / {totalCount} 总进度 {percent}% 文件进度 {e.ProgressPercentage}%";
                            FileProgress?.Invoke(subProgMsg, e.ProgressPercentage);
                        };

                        try
                        {
                            int TryTimes = 0;
                            item.Status = "下载中";
                            item.Progress = 0;
                            bool NeedDownload = true;
                            // A file already on disk whose MD5 matches the item's hash, compared
                            // case-insensitively, is kept and marked complete without a download.
                            if (File.Exists(savePath))
                            {
                                var md5 = await UpdaterUtil.GetFileMd5HashAsync(savePath);
                                if (md5.Equals(item.Hash, StringComparison.OrdinalIgnoreCase)) { 
                                    NeedDownload = false;
                                }
                            }
                            if (NeedDownload)
                            {
                                bool downloadOk = false;
                                // Fast mode accepts the first download without hashing. Slow mode
                                // rehashes and retries: TryTimes++ <= 2 passes for 0, 1 and 2, so
                                // a file is downloaded at most four times before the run returns
                                // the failure status.
                                do
                                {
                                    await wc.DownloadFileTaskAsync(new Uri(downloadUrl), savePath);
                                    if (fastMode) { 
                                        downloadOk = true;
                                        break;
                                    }
                                    item.Status = "校验中";
                                    var md5New = await UpdaterUtil.GetFileMd5HashAsync(savePath);
                                    if (md5New.Equals(item.Hash, StringComparison.OrdinalIgnoreCase)) {
                                        downloadOk = true;
                                        break;
                                    }
                                } while (TryTimes++ <= 2);
                                if (!downloadOk) {
                                    item.Status = "文件下载失败，请检查网络!";
                                    return item.Status;
                                }
                            }
                            item.Status = "下载完成";
                            item.Progress = 100;
                        }
                        catch (Exception e)
                        {
                            errorSb.AppendLine($"{item.Path} " + e.Message);
                            item.Status = "错误: " + e.Message;
                        }
                    }
                    if (error.Length>0) {
                        errorSb.AppendLine(error);
                    }
                }
                else if(item.Difference == FileDifferenceType.Remove) { 
                    // delete file
                    // DO NOT DELETE FILES out of "LorreLin/Plugins" & "LorreLin/Binaries" directory
                    if (item.Path.StartsWith("/LorreLin/Binaries/") || item.Path.StartsWith("/LorreLin/Plugins/")) { 
                        try
                        {
                            if (item.IsDirectory)
                            {
                                if (Directory.Exists(savePath))
                                {
                                    Directory.Delete(savePath, true);
                                }
                            }
                            else {
                                if (File.Exists(savePath))
                                {
                                    File.Delete(savePath);
                                }
                            }
                        }
                        catch (Exception e) {
                            errorSb.AppendLine($"{item.Path} " + e.Message);
                            item.Status = "错误: " + e.Message;
                        }
                    }
                    // Removal items are marked 100 whether or not anything was deleted, including
                    // paths outside the two allowed prefixes, which stay on disk.
                    item.Progress = 100;
                }

                watch.Stop();

                downloaded++;
                updatedBytes += item.Size;  
                // Percent comes from the item count, not bytes: 3 of 8 items gives 37.5, truncated
                // to 37.
                percent = (int)(downloaded * 100.0 / totalCount);
            }

            // changes.csv is written even when errors occurred, so each item's final status can be
            // inspected.
            dumpChanges();

            string[] verFiles = Directory.GetFiles(UpdaterUtil.GetVersionLibPath());
            foreach (var f in verFiles) {
                // Only an error-free run promotes .vertemp files to .piver, which raises the local
                // version seen by the next parseLocalLatestVersion. After any error they stay
                // temporary, and the same versions are fetched again next time; a failed move is
                // ignored.
                if (errorSb.Length == 0 && f.EndsWith(".vertemp", StringComparison.OrdinalIgnoreCase)) { 
                    string nf = Path.GetDirectoryName(f) + "/" + Path.GetFileNameWithoutExtension(f) + ".piver";
                    try { 
                        File.Move(f, nf);
                    }
                    catch { }
                }
            }

            FileProgress?.Invoke("更新完成", 100);

            if (errorSb.Length > 0)
            {
                MainProgress?.Invoke("更新完成，日志记录在changes.csv。有点错误记录在了update_error.txt中", 100);
            }
            else
            {
                MainProgress?.Invoke("更新完成，日志记录在changes.csv。", 100);
            }
            return errorSb.ToString();
        }

        /// <summary>
        /// Overwrites changes.csv in the current working directory with a header row and one row
        /// per difference item.
        /// </summary>
        private void dumpChanges()
        {
            if (curDiff?.Items == null)
            {
                return;
            }
            StreamWriter sw = new StreamWriter("changes.csv", false, Encoding.UTF8);
            sw.WriteLine("路径,操作,进度,状态,修改时间,大小字节,大小,哈希");
            foreach (var item in curDiff.Items) {
                sw.WriteLine($"{item.Path},{item.Difference},{item.Progress},{item.Status},{item.UpdateTime},{item.Size},{item.SizeStr},{item.Hash}");
            }
            sw.Close();
        }

        #region Do Update


        /// <summary>
        /// 每个版本更新一个文件，性能很好，但可能会有错误
        /// compare each version and update a file
        /// better performance but may have error
        /// </summary>
        private async Task<DirectoryDifference?> compareChangesFast()
        {
            // Returns an empty difference when config, the latest status or the version list is
            // missing. It returns null when any newer change log cannot be fetched, which
            // StartUpdate reports as a failure to get the update list.
            DirectoryDifference diff = new DirectoryDifference();

            if (config == null)
            {
                return diff;
            }

            if (status?.LatestVersion == null || changes?.VersionList == null)
            {
                return diff;
            }

            UpdaterCore.FileInfo fileInfo = new UpdaterCore.FileInfo();

            MustUpdate = false;
            ChangeLogSet changeSet = new ChangeLogSet();
            foreach (var ver in changes.VersionList)
            {
                // Only versions above LocalLatestVer are fetched, and any of them flagged
                // ForceUpdate sets MustUpdate. Each is saved as <VerId>.vertemp in the version
                // library before being added to the set.
                if (ver.VerId > LocalLatestVer)
                {
                    if (ver.ForceUpdate)
                    {
                        MustUpdate = true;
                    }
                    ChangeLog? cl = await readServerDataObject<ChangeLog>(config.ServerUrl+$"/vers/{ver.VerId}.piver");
                    if (cl == null)
                    {
                        return null;
                    }
                    string json = JsonSerializer.Serialize(cl);
                    File.WriteAllText($"{UpdaterUtil.GetVersionLibPath()}/{ver.VerId}.vertemp", json);
                    changeSet.VersionList.Add(cl);
                }

            }

            // The difference is computed from the collected change logs with a newly constructed
            // FileInfo.
            diff = updater.CalculateChangeList(fileInfo, changeSet, false);

            return diff;
        }

        /// <summary>
        /// 对比服务器上所有版本的文件状态
        /// compare file changes over all versions on the server
        /// </summary>
        private async Task<DirectoryDifference?> compareChangesSlow()
        {
            DirectoryDifference diff = new DirectoryDifference();

            if (config == null)
            {
                return diff;
            }

            if (status?.LatestVersion == null || changes?.VersionList == null)
            {
                return diff;
            }

            UpdaterCore.FileInfo fileInfo = new UpdaterCore.FileInfo();

            MustUpdate = false;
            ChangeLogSet changeSet = new ChangeLogSet();
            // Unlike the fast path, every server version is fetched and saved. MustUpdate
            // therefore reflects any forced version, including ones already installed, and the
            // difference covers all versions.
            foreach (var ver in changes.VersionList)
            {
                if (ver.ForceUpdate)
                {
                    MustUpdate = true;
                }
                ChangeLog? cl = await readServerDataObject<ChangeLog>(config.ServerUrl+$"/vers/{ver.VerId}.piver");
                if (cl == null)
                {
                    return null;
                }
                string json = JsonSerializer.Serialize(cl);
                File.WriteAllText($"{UpdaterUtil.GetVersionLibPath()}/{ver.VerId}.vertemp", json);
                changeSet.VersionList.Add(cl);
            }

            diff = updater.CalculateChangeList(fileInfo, changeSet, false);

            return diff;
        }
        #endregion


        #region game executable
        /// <summary>
        /// Compares the full executable path of each process with the name in the call against the
        /// configured launch path inside the data directory, with both paths using forward slashes.
        /// A missing server config or launch path gives false.
        /// </summary>
        public bool IsGameRunning() { 
            if (serverConfig == null) { 
                return false;
            }
            if (string.IsNullOrEmpty(serverConfig.LaunchPath)) { 
                return false;
            }
            string lp = serverConfig.LaunchPath;
            // A launch path without a leading slash gets one, so "bin/a.exe" becomes "/bin/a.exe"
            // and joins the data directory path correctly.
            if (lp.Length>0 && lp[0]!='/') { 
                lp = "/" + lp;
            }
            string exePath = (UpdaterUtil.GetDataDirectoryPath() + lp).Replace("\\", "/");
            Process[] p = System.Diagnostics.Process.GetProcessesByName("LORRELIN");
            foreach (Process proc in p)
            {
                string path = (proc.MainModule.FileName).Replace("\\", "/");
                if (path == exePath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the configured executable through the shell and returns an empty string. It
        /// returns a user-facing reason instead when the config, launch path or file is missing or
        /// the start throws. If the server config sets ExitAfterLaunch, the application shuts down
        /// right after the start.
        /// </summary>
        public string Launch(bool quitAfterLaunch = true) {
            if (serverConfig == null)
            {
                return "服务器配置有误";
            }
            if (string.IsNullOrEmpty(serverConfig.LaunchPath))
            {
                return "服务器未配置启动项";
            }
            string lp = serverConfig.LaunchPath;
            if (lp.Length > 0 && lp[0] != '/')
            {
                lp = "/" + lp;
            }
            string exePath = UpdaterUtil.GetDataDirectoryPath() + lp;
            if (!File.Exists(exePath))
            {
                return  "启动项 " + lp + " 未找到";
            }
            try
            {
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                if (ServerConfig?.ExitAfterLaunch??false) {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }
        #endregion
    }
}
