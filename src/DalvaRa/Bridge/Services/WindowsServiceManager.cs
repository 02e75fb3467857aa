using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// تثبيت خدمة Windows التي تُبقي أيقونة الطباعة تعمل، وإدارة التشغيل التلقائي عند دخول المستخدم.
/// </summary>
public static class WindowsServiceManager
{
    public const string ServiceName = "DalvaRaBridgeService";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DalvaRa.Bridge";

    public static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DalvaRa.Bridge.exe");

    /// <summary>
    /// An icon file placed next to the executable replaces the drawn icons.
    /// </summary>
    public static string CustomIconPath => Path.Combine(AppContext.BaseDirectory, "DalvaRa.Bridge.ico");

    public static async Task<(bool ok, string message)> InstallAndStartServiceAsync()
    {
        try
        {
            // An installed service that runs another copy of the program is removed and created
            // again for this executable.
            if (IsServicePointingToDifferentBinary())
            {
                await StopAndDeleteServiceAsync();
            }

            if (!IsServiceInstalled())
            {
                // "interact" keeps the service on the interactive window station, so the tray it
                // starts for the user can show its window and icon.
                var (exitCode, output) = await RunScAsync(
                    "create", ServiceName,
                    "binPath=", $"\"{ExecutablePath}\" --service",
                    "type=", "own", "type=", "interact",
                    "start=", "auto",
                    "DisplayName=", "DalvaRa Bridge");
                if (exitCode != 0)
                {
                    return (false, $"تعذّر تثبيت خدمة الطباعة التلقائية: {output.Trim()}");
                }
            }

            using var controller = new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                controller.Start();
            }

            if (!await WaitForStatusAsync(controller, ServiceControllerStatus.Running))
            {
                return (false, "تم تثبيت خدمة الطباعة التلقائية لكنها لم تبدأ العمل. يرجى المحاولة مرة أخرى.");
            }

            return (true, "تم تفعيل خدمة الطباعة التلقائية بنجاح ✓ ستعمل تلقائياً في الخلفية عند تشغيل الكمبيوتر.");
        }
        catch (Exception ex)
        {
            return (false, $"تعذّر تفعيل خدمة الطباعة التلقائية: {ex.Message}");
        }
    }

    public static async Task<(bool ok, string message)> UninstallServiceAsync()
    {
        if (!IsServiceInstalled())
        {
            return (false, "خدمة الطباعة التلقائية غير مثبتة على هذا الكمبيوتر.");
        }

        try
        {
            var (exitCode, output) = await StopAndDeleteServiceAsync();
            return exitCode == 0
                ? (true, "تم إيقاف التشغيل التلقائي وإزالة خدمة الطباعة بنجاح ✓")
                : (false, $"تعذّر إزالة خدمة الطباعة التلقائية: {output.Trim()}");
        }
        catch (Exception ex)
        {
            return (false, $"تعذّر إزالة خدمة الطباعة التلقائية: {ex.Message}");
        }
    }

    public static void SetUserAutoStart(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            runKey.SetValue(RunValueName, $"\"{ExecutablePath}\" --autostart");
        }
        else
        {
            runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    public static bool IsUserAutoStartEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return !string.IsNullOrWhiteSpace(runKey?.GetValue(RunValueName) as string);
    }

    public static BridgeServiceStatusSnapshot GetStatusSnapshot()
    {
        var installed = false;
        var state = "NotInstalled";
        var startType = "";
        try
        {
            using var controller = new ServiceController(ServiceName);
            state = controller.Status.ToString();
            startType = controller.StartType.ToString();
            installed = true;
        }
        catch (InvalidOperationException)
        {
            // The service does not exist.
        }

        var stateArabic = !installed
            ? "خدمة الطباعة التلقائية غير مثبتة — يعمل البرنامج عند فتحه يدوياً"
            : state switch
            {
                nameof(ServiceControllerStatus.Running) => "خدمة الطباعة التلقائية تعمل في الخلفية ✓",
                nameof(ServiceControllerStatus.Stopped) => "خدمة الطباعة التلقائية مثبتة لكنها متوقفة",
                _ => $"خدمة الطباعة التلقائية قيد التغيير ({state})"
            };

        return new BridgeServiceStatusSnapshot(
            IsRunningAsWindowsService: WindowsServiceHelpers.IsWindowsService(),
            IsServiceInstalled: installed,
            ServiceState: state,
            ServiceStartType: startType,
            ServiceStatusArabic: stateArabic,
            IsAutoStartEnabled: IsUserAutoStartEnabled(),
            ExecutablePath: ExecutablePath,
            HasCustomIcon: File.Exists(CustomIconPath),
            ExpectedCustomIconPath: CustomIconPath);
    }

    public static bool IsServicePointingToDifferentBinary()
    {
        using var serviceKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
        var imagePath = (serviceKey?.GetValue("ImagePath") as string)?.Trim();
        if (string.IsNullOrEmpty(imagePath))
        {
            return false;
        }

        // The image path is the quoted executable followed by its arguments.
        var binary = imagePath.StartsWith('"')
            ? imagePath[1..imagePath.IndexOf('"', 1)]
            : imagePath.Split(' ')[0];
        return !string.Equals(Path.GetFullPath(binary), Path.GetFullPath(ExecutablePath), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCurrentProcessAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Runs this executable elevated with the given arguments and waits for it. A cancelled UAC
    /// prompt comes back as (false, 1223, message).
    /// </summary>
    public static (bool Started, int ExitCode, string? Error) LaunchElevatedSelfCommand(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(ExecutablePath, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null)
            {
                return (false, -1, null);
            }

            process.WaitForExit();
            return (true, process.ExitCode, null);
        }
        catch (Win32Exception ex)
        {
            return (false, ex.NativeErrorCode, ex.Message);
        }
    }

    private static bool IsServiceInstalled()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static async Task<(int ExitCode, string Output)> StopAndDeleteServiceAsync()
    {
        using (var controller = new ServiceController(ServiceName))
        {
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                await WaitForStatusAsync(controller, ServiceControllerStatus.Stopped);
            }
        }

        return await RunScAsync("delete", ServiceName);
    }

    private static async Task<bool> WaitForStatusAsync(ServiceController controller, ServiceControllerStatus wanted)
    {
        for (var i = 0; i < 60; i++)
        {
            controller.Refresh();
            if (controller.Status == wanted)
            {
                return true;
            }

            await Task.Delay(500);
        }

        return false;
    }

    private static async Task<(int ExitCode, string Output)> RunScAsync(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }
}
