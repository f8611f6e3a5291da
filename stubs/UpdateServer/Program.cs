// 更新服务器的替身（stand-in）：真正的更新服务器不属于本项目。
// 启动时把 data/ 的变化发布为下一个版本，然后只提供客户端 PiUpdater 调用的接口。
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using UpdaterCore;

var jsonOptions = UpdaterUtil.GetJsonSerializerOptions();
string dataDir = UpdaterUtil.GetDataDirectoryPath();
string verDir = UpdaterUtil.GetVersionLibPath();
string configDir = UpdaterUtil.GetConfigDirectoryPath();
Directory.CreateDirectory(dataDir);
Directory.CreateDirectory(verDir);

T? Read<T>(string path) where T : class
{
    return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), jsonOptions) : null;
}

// 全部版本，旧的在前
ChangeLogSet LoadVersions()
{
    var set = new ChangeLogSet();
    foreach (var file in Directory.GetFiles(verDir, "*.piver"))
    {
        set.VersionList.Add(Read<ChangeLog>(file)!);
    }
    set.VersionList.Sort((a, b) => a.VerId.CompareTo(b.VerId));
    set.TotalVersions = set.VersionList.Count;
    set.LatestVersionId = set.VersionList.LastOrDefault()?.VerId ?? 0;
    set.UpdateBytesSize = set.VersionList.Sum(v => v.UpdateBytesSize);
    return set;
}

#region 发布版本
var updater = new Updater();
UpdaterCore.FileInfo index = updater.ParseDir(dataDir);
await updater.CalcFileInfoHashAsync(index);
string indexPath = Path.Combine(verDir, "index.json");
DirectoryDifference diff = updater.Compare(index, Read<UpdaterCore.FileInfo>(indexPath), false);
if (diff.Items!.Count > 0)
{
    diff.CountNumbers();
    ChangeLog version = diff.ToChangeLog();
    version.VerId = LoadVersions().LatestVersionId + 1;
    File.WriteAllText(Path.Combine(verDir, $"{version.VerId}.piver"), JsonSerializer.Serialize(version, jsonOptions));
    File.WriteAllText(indexPath, JsonSerializer.Serialize(index, jsonOptions));
    Console.WriteLine($"已发布版本 {version.VerId}：新增 {diff.AddFiles} 更新 {diff.UpdateFiles} 删除 {diff.DeleteFiles} 个文件，{version.SizeString}");
}
else
{
    Console.WriteLine("data/ 无变化，未发布新版本");
}
#endregion

#region 接口
var config = Read<ServerConfig>(Path.Combine(configDir, "config.json"))!;
var app = WebApplication.CreateBuilder(args).Build();
app.Urls.Add($"http://127.0.0.1:{config.ListenPort}");

app.MapGet("/config", () => Results.Json(config, jsonOptions));
app.MapGet("/status", () =>
{
    var versions = LoadVersions();
    return Results.Json(new ServerStatus()
    {
        ListenPort = config.ListenPort,
        VersionCount = versions.TotalVersions,
        LatestVersion = versions.VersionList.LastOrDefault(),
    }, jsonOptions);
});
app.MapGet("/verlist", () => Results.Json(LoadVersions().GetCompactVersion(), jsonOptions));
app.MapGet("/news", () => Results.Json(Read<ProductNewsList>(Path.Combine(configDir, "news.json")) ?? new ProductNewsList() { List = new() }, jsonOptions));

foreach (var (requestPath, directory) in new[] { ("/vers", verDir), ("/data", dataDir) })
{
    app.UseStaticFiles(new StaticFileOptions() { RequestPath = requestPath, FileProvider = new PhysicalFileProvider(directory), ServeUnknownFileTypes = true });
}

app.Run();
#endregion
