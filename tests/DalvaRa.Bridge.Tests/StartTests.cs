using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DalvaRa.Bridge.Tests;

/// <summary>
/// The starts of Program.cs. The tray app, the service's tray and the screenshot export all use
/// the default URL, so each test ends every copy of the program it started.
/// </summary>
public sealed class StartTests
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string? RunEntry()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return runKey?.GetValue("DalvaRa.Bridge") as string;
    }

    private static void DeleteRunEntry()
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        runKey.DeleteValue("DalvaRa.Bridge", throwOnMissingValue: false);
    }

    /// <summary>
    /// Removes a flag file of the program's, making its folder first as a new Wine prefix lacks it.
    /// </summary>
    private static void DeleteFlag(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
    }

    private static void EndEveryCopy()
    {
        foreach (var process in Process.GetProcessesByName("DalvaRa.Bridge"))
        {
            using (process)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10000);
            }
        }
    }

    [Fact]
    public async Task FirstStart_TurnsOnStartWithWindowsOnlyOnce()
    {
        var flagFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaRa.Bridge", ".autostart_initialized");
        DeleteFlag(flagFile);
        DeleteRunEntry();

        using (await BridgeProcess.StartHeadlessAsync())
        {
            Assert.Equal($"\"{BridgeProcess.ExePath}\" --autostart", RunEntry(), ignoreCase: true);
            Assert.True(File.Exists(flagFile));
        }

        DeleteRunEntry();
        using (await BridgeProcess.StartHeadlessAsync())
        {
            Assert.Null(RunEntry());
        }
    }

    [Fact]
    public async Task ExportUiScreenshots_WritesOneImagePerTab()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"bridge-shots-{Guid.NewGuid():N}");
        using (var bridge = await BridgeProcess.StartAsync(BridgeProcess.DefaultUrl, "--headless"))
        {
            await bridge.PrintAsync(new { jobId = "shot-1", printerName = "NoSuchPrinter", html = "<p>x</p>" });

            var (exitCode, _) = await BridgeProcess.RunAsync("--export-ui-screenshots", folder);

            Assert.Equal(0, exitCode);
        }

        var images = Enumerable.Range(1, 3).Select(i => File.ReadAllBytes(Path.Combine(folder, $"tab_{i}.png"))).ToList();
        Assert.All(images, image => Assert.Equal(0x89, image[0]));
        // Each tab shows its own content, so no two images are the same.
        Assert.Equal(3, images.Select(Convert.ToBase64String).Distinct().Count());
    }

    [Fact]
    public async Task SecondStart_ShowsTheFirstAndExitsAtOnce()
    {
        try
        {
            using var first = await BridgeProcess.StartAsync(BridgeProcess.DefaultUrl);

            var (exitCode, _) = await BridgeProcess.RunAsync();

            Assert.Equal(0, exitCode);
            Assert.False(first.HasExited);
            Assert.True(await BridgeProcess.IsServingAsync(BridgeProcess.DefaultUrl));
        }
        finally
        {
            EndEveryCopy();
        }
    }

    [Fact]
    public async Task Service_KeepsTheTrayRunningUnlessTheUserExitedItThisBoot()
    {
        var exitFlag = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvaRa.Bridge", "tray-exited.flag");
        DeleteFlag(exitFlag);
        try
        {
            var (installCode, installMessage) = await BridgeProcess.RunAsync("--install-service");
            Assert.Equal(0, installCode);
            Assert.Contains("تم تفعيل خدمة الطباعة التلقائية بنجاح", installMessage);

            // The service starts "--autostart" in this session, and that tray serves the bridge.
            await BridgeProcess.WaitUntilAsync(() => BridgeProcess.IsServingAsync(BridgeProcess.DefaultUrl), 90, "the service did not start the tray");
            using var client = new HttpClient();
            var service = JsonNode.Parse(await client.GetStringAsync(BridgeProcess.DefaultUrl + "/api/bridge/service-status"))!["service"]!;
            Assert.True((bool)service["isServiceInstalled"]!);
            Assert.Equal("Running", (string?)service["serviceState"]);
            Assert.Equal("Automatic", (string?)service["serviceStartType"]);

            // What "exit" in the tray menu writes: the service leaves the tray closed for this boot.
            File.WriteAllText(exitFlag, DateTime.Now.ToString("O"));
            var tray = Process.GetProcessesByName("DalvaRa.Bridge").OrderBy(p => p.StartTime).Last();
            tray.Kill();
            await Task.Delay(TimeSpan.FromSeconds(15));
            Assert.False(await BridgeProcess.IsServingAsync(BridgeProcess.DefaultUrl));

            // A start by the user clears that; once it ends, the service brings the tray back.
            using (await BridgeProcess.StartAsync(BridgeProcess.DefaultUrl))
            {
                Assert.False(File.Exists(exitFlag));
            }

            await BridgeProcess.WaitUntilAsync(() => BridgeProcess.IsServingAsync(BridgeProcess.DefaultUrl), 90, "the service did not start the tray again");
        }
        finally
        {
            var (uninstallCode, uninstallMessage) = await BridgeProcess.RunAsync("--uninstall-service");
            EndEveryCopy();
            Assert.Equal(0, uninstallCode);
            Assert.Contains("تم إيقاف التشغيل التلقائي", uninstallMessage);
        }

        var (againCode, againMessage) = await BridgeProcess.RunAsync("--uninstall-service");
        Assert.Equal(1, againCode);
        Assert.Contains("غير مثبتة", againMessage);
    }
}
