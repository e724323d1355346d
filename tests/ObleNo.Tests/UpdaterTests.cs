using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using ObleNo.Installation;
using ObleNo.Updater;
using StandIn;

namespace ObleNo.Tests;

/// <summary>
/// The update job: the updater (ObleNo.Updater) downloads a package that the API stand-in serves over
/// HTTPS from its data folder (updates/), installs it, and the next start archives what it dropped.
/// The new ObleNo.exe is a shell script, so these run where the tests run, not on Windows.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class UpdaterTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("obleno-update-").FullName;
    private string Install => Path.Combine(root, "install");
    private string Data => Path.Combine(root, "data");

    public UpdaterTests()
    {
        // An installed 1.0: the main program, an old library, the updater and their inventory.
        Directory.CreateDirectory(Path.Combine(Install, "Maintenance"));
        WriteScript(Path.Combine(Install, "ObleNo.exe"), "1.0");
        File.WriteAllText(Path.Combine(Install, "Old.dll"), "1.0");
        File.WriteAllText(Path.Combine(Install, InstallationMaintenance.UpdaterPath), "1.0");
        File.WriteAllText(Path.Combine(Install, InstallationMaintenance.ManifestName), """["ObleNo.exe","Old.dll"]""");

        // Version 2.0 drops Old.dll and brings New.dll and a page asset.
        var updates = Directory.CreateDirectory(Path.Combine(Data, "updates")).FullName;
        using var zip = ZipFile.Open(Path.Combine(updates, "ObleNo-2.0.zip"), ZipArchiveMode.Create);
        var exe = zip.CreateEntry("ObleNo.exe");
        exe.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        using (var writer = new StreamWriter(exe.Open())) writer.Write(Script("2.0"));
        Add(zip, "New.dll", "2.0");
        Add(zip, "wwwroot/app.js", "2.0");
        Add(zip, InstallationMaintenance.ManifestName, """["ObleNo.exe","New.dll","wwwroot/app.js"]""");
    }

    [Fact]
    public async Task Application_update_replaces_the_files_and_writes_both_inventories()
    {
        var code = await UpdateAsync(Sha256Of("ObleNo-2.0.zip"));

        Assert.Equal(0, code);
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(Install, "New.dll")));
        Assert.Equal(["ObleNo.exe", "Old.dll"], InstallationMaintenance.ReadInventory(Path.Combine(Install, InstallationMaintenance.LegacyManifestName)));
        Assert.Equal(["ObleNo.exe", "New.dll", "wwwroot/app.js"], InstallationMaintenance.ReadInventory(Path.Combine(Install, InstallationMaintenance.ManifestName)));
        // The new ObleNo.exe (a shell script here) was started with the flag that defers archiving.
        Assert.Equal("2.0 --defer-maintenance", File.ReadAllText(Path.Combine(Install, "started.txt")).Trim());
    }

    [Fact]
    public async Task A_wrong_sha256_leaves_the_install_folder_as_it_was()
    {
        var before = Snapshot();

        var code = await UpdateAsync(new string('0', 64));

        Assert.NotEqual(0, code);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public async Task The_next_start_archives_the_files_the_new_inventory_dropped()
    {
        Assert.Equal(0, await UpdateAsync(null));
        var backup = Path.Combine(root, "backup");

        var archived = InstallationMaintenance.ArchiveObsolete(Install,
            InstallationMaintenance.ReadInventory(Path.Combine(Install, InstallationMaintenance.LegacyManifestName)), backup);

        Assert.Equal(["Old.dll"], archived);
        Assert.False(File.Exists(Path.Combine(Install, "Old.dll")));
        Assert.True(File.Exists(Path.Combine(backup, "Old.dll")));
        Assert.True(File.Exists(Path.Combine(Install, "New.dll")));
    }

    private async Task<int> UpdateAsync(string? sha256)
    {
        await using var app = await StandInHost.StartAsync("https://127.0.0.1:0", Data);
        var api = app.Urls.First();
        using var http = new HttpClient();
        string[] args = ["--install-dir", Install, "--package-url", api + "/updates/ObleNo-2.0.zip",
            "--acknowledge-url", api + "/updates/ack", "--device-id", "EQUIPO-1", "--current-version", "1.0",
            "--target-version", "2.0"];
        var code = await UpdateEngine.RunAsync(sha256 is null ? args : [.. args, "--sha256", sha256], http);
        // A successful run starts the new ObleNo.exe, which leaves its arguments in started.txt.
        var started = Path.Combine(Install, "started.txt");
        for (var i = 0; code == 0 && i < 50 && !File.Exists(started); i++) await Task.Delay(100);
        return code;
    }

    private string Sha256Of(string package)
        => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Data, "updates", package))));

    private Dictionary<string, string> Snapshot()
        => Directory.GetFiles(Install, "*", SearchOption.AllDirectories)
            .ToDictionary(path => Path.GetRelativePath(Install, path), File.ReadAllText);

    private static string Script(string version) => $"#!/bin/sh\necho {version} \"$@\" > \"$(dirname \"$0\")/started.txt\"\n";

    private static void WriteScript(string path, string version)
    {
        File.WriteAllText(path, Script(version));
        File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("755", 8));
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}
