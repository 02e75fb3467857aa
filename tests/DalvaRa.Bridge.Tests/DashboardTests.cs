/*
 * Tests the tray app's dashboard against a fake bridge instead of a real one. A bare TCP listener
 * on the default URL's port answers every GET with a fixed JSON status listing one failed job, and
 * answers every other request with an HTML 502 page. The tray program is started with no
 * arguments, and its windows are found by Win32 enumeration filtered on its process id. The test
 * clicks the retry-all button by posting mouse messages to it, then waits for a window carrying
 * the warning caption. The listener is bound before the tray starts, so the tray finds this server
 * on the default port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace DalvaRa.Bridge.Tests;

/// <summary>
/// The dashboard of the tray app, run against a bridge of the test's own at the default URL that
/// lists one failed job and answers every POST with a proxy's HTML error page.
/// </summary>
public sealed class DashboardTests
{
    private const string FailedJobsJson =
        """{"status":"online","printers":[],"windowsSpoolerPending":[],"jobs":[],"failedJobs":[{"jobId":"dash-1","jobTitle":"مستند","targetPrinter":"Office","attemptCount":1,"error":"x"}]}""";

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr state);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr state);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr state);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// GetWindowText copies at most 255 characters plus the terminator, so longer titles come back
    /// cut short. Its return value is ignored, and a window without text gives an empty string.
    /// </summary>
    private static string TextOf(IntPtr window)
    {
        var text = new StringBuilder(256);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// The windows of a process, hidden ones and child windows included.
    /// </summary>
    private static List<IntPtr> WindowsOf(Process process)
    {
        var windows = new List<IntPtr>();
        // Each top-level window is matched on the id of the process that created it.
        // EnumChildWindows on a matched window reaches all its descendants, so buttons inside the
        // dashboard are included. Returning true keeps both enumerations going to the end.
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (owner == process.Id)
            {
                windows.Add(window);
                EnumChildWindows(window, (child, _) => { windows.Add(child); return true; }, IntPtr.Zero);
            }

            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>
    /// Serves one client at a time, forever. The loop reads only until the blank line that ends the
    /// headers, ignores any request body, and closes each connection after one reply. The loop ends
    /// when listener.Stop makes AcceptTcpClientAsync throw; because the task is discarded, that
    /// exception is never observed.
    /// </summary>
    private static async Task ServeAsync(TcpListener listener)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[8192];
            while (!request.ToString().Contains("\r\n\r\n"))
            {
                var read = await stream.ReadAsync(buffer);
                // A client that closes before its headers are complete still gets an answer,
                // chosen from whatever text arrived.
                if (read == 0) break;
                request.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }

            // Only the start of the request line is tested, so any GET path receives the JSON and
            // every POST receives the 502 page.
            var (status, type, body) = request.ToString().StartsWith("GET")
                ? ("200 OK", "application/json", FailedJobsJson)
                : ("502 Bad Gateway", "text/html", "<html><body>Bad Gateway</body></html>");
            var bytes = Encoding.UTF8.GetBytes(body);
            // Content-Length counts the UTF-8 bytes, not the characters. The Arabic title in the
            // JSON takes two bytes per letter, so the string's Length would be too small.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
        }
    }

    [Fact]
    public async Task RetryAll_WarnsWhenTheBridgeAnswersWithAnErrorPage()
    {
        // The port comes from BridgeProcess.DefaultUrl, so the test fails to start its listener if
        // another program already holds that port.
        var listener = new TcpListener(IPAddress.Loopback, new Uri(BridgeProcess.DefaultUrl).Port);
        listener.Start();
        _ = ServeAsync(listener);
        using var tray = BridgeProcess.Start();
        try
        {
            // The dashboard has listed the failed job once its retry-all button is visible.
            IntPtr button = IntPtr.Zero;
            // The lambda stores the found window in button as a side effect. Only a visible window
            // whose text is exactly the retry-all label counts.
            await BridgeProcess.WaitUntilAsync(
                () => Task.FromResult((button = WindowsOf(tray).FirstOrDefault(w => IsWindowVisible(w) && TextOf(w) == "إعادة طباعة الكل")) != IntPtr.Zero),
                90, "the dashboard did not list the failed job");

            const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
            // lParam packs the client-area point as (y << 16) | x, so (10 << 16) | 10 = 655370
            // means the point (10, 10). A wParam of 1 on the press is MK_LBUTTON. PostMessage
            // returns without waiting for the click to be handled.
            PostMessage(button, WM_LBUTTONDOWN, 1, (10 << 16) | 10);
            PostMessage(button, WM_LBUTTONUP, 0, (10 << 16) | 10);

            // Any window of the tray, visible or not, whose text is the warning caption satisfies
            // the wait.
            await BridgeProcess.WaitUntilAsync(
                () => Task.FromResult(WindowsOf(tray).Any(w => TextOf(w) == "تنبيه الطباعة")), 30, "no warning was shown");
        }
        finally
        {
            // The tray is killed before the listener stops, and this runs even when an assertion
            // failed. Stopping the listener also ends ServeAsync.
            tray.Kill(entireProcessTree: true);
            tray.WaitForExit(10000);
            listener.Stop();
        }
    }
}
