using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// تشغيل أيقونة الطباعة داخل جلسة المستخدم النشطة من خدمة Windows، مع احترام خروج المستخدم منها.
/// </summary>
public static class WindowsServiceSessionLauncher
{
    private const uint NoActiveSession = 0xFFFFFFFF;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>
    /// Machine-wide, so the service (another account) reads what the user's tray wrote.
    /// </summary>
    private static string ExitFlagPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvaRa.Bridge", "tray-exited.flag");

    private static DateTime CurrentBootTimeUtc => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    public static void MarkUserExitedTrayForCurrentBoot()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExitFlagPath)!);
            File.WriteAllText(ExitFlagPath, DateTime.Now.ToString("O"));
        }
        catch
        {
            // Without the flag the service only starts the tray again.
        }
    }

    public static void ClearUserExitedTrayFlag()
    {
        try
        {
            File.Delete(ExitFlagPath);
        }
        catch
        {
            // Nothing to clear.
        }
    }

    /// <summary>
    /// A flag written before the current boot is stale: the exit counts for this boot only.
    /// </summary>
    public static bool HasUserExitedTrayForCurrentBoot() =>
        File.Exists(ExitFlagPath) && File.GetLastWriteTimeUtc(ExitFlagPath) > CurrentBootTimeUtc;

    /// <summary>
    /// Starts "DalvaRa.Bridge.exe --autostart" as the user of the active console session, unless
    /// another copy of the program already runs in that session. Returns true when it started one.
    /// </summary>
    public static bool LaunchTrayInActiveSessionIfMissing()
    {
        var sessionId = WTSGetActiveConsoleSessionId();
        if (sessionId == NoActiveSession)
        {
            return false;
        }

        var selfId = Environment.ProcessId;
        var alreadyRunning = Process.GetProcessesByName("DalvaRa.Bridge").Any(p =>
        {
            using (p)
            {
                return p.Id != selfId && p.SessionId == sessionId;
            }
        });
        if (alreadyRunning || !WTSQueryUserToken(sessionId, out var userToken))
        {
            return false;
        }

        var environment = IntPtr.Zero;
        try
        {
            CreateEnvironmentBlock(out environment, userToken, false);
            var exePath = WindowsServiceManager.ExecutablePath;
            // An empty desktop name lets the system connect the process to the interactive window
            // station and desktop of the user's session.
            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = ""
            };

            if (!CreateProcessAsUser(userToken, exePath, $"\"{exePath}\" --autostart", IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exePath), ref startupInfo, out var processInfo))
            {
                return false;
            }

            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            CloseHandle(userToken);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
