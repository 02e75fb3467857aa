/*
 * Startup for a local print bridge: command-line switches pick exactly one mode, and each mode
 * returns before the next is checked. Install, uninstall and screenshot export run and exit;
 * service mode hosts only a session supervisor; headless mode runs the HTTP bridge in the
 * foreground. Otherwise the desktop path removes same-named processes from other folders in this
 * session, takes a per-session mutex, starts an in-process web host when nothing answers on port
 * 9156, and then runs the tray UI on its own STA thread. The shared inProcessHost field is changed
 * only while hostGate is held, and it is stopped after the UI thread ends.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalvaRa.Bridge;
using DalvaRa.Bridge.Services;

// The messages printed below are Arabic; as UTF-8 they survive whatever code page the console has.
Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });

// Install and uninstall run before any host is built, print the returned message and exit with
// code 0 on success or 1 on failure.
if (args.Any(a => string.Equals(a, "--install-service", StringComparison.OrdinalIgnoreCase)))
{
    var (ok, message) = await WindowsServiceManager.InstallAndStartServiceAsync();
    Console.WriteLine(message);
    Environment.ExitCode = ok ? 0 : 1;
    return;
}

if (args.Any(a => string.Equals(a, "--uninstall-service", StringComparison.OrdinalIgnoreCase)))
{
    var (ok, message) = await WindowsServiceManager.UninstallServiceAsync();
    Console.WriteLine(message);
    Environment.ExitCode = ok ? 0 : 1;
    return;
}

// Export needs a following argument as its output folder; "--export-ui-screenshots" given as the
// last argument has no folder and falls through to the normal startup below.
var screenshotIndex = Array.FindIndex(args, a =>
    string.Equals(a, "--export-ui-screenshots", StringComparison.OrdinalIgnoreCase));
if (screenshotIndex >= 0 && screenshotIndex + 1 < args.Length)
{
    var outDir = args[screenshotIndex + 1];
    Directory.CreateDirectory(outDir);
    // This branch starts no web host; the form only receives the default loopback base URL.
    var shotUrl = "http://127.0.0.1:9156";
    var shotThread = new Thread(() =>
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Outside Application.Run each DoEvents removes the WinForms synchronization context, and the
        // form's awaits would then resume on pool threads; installed by hand, it stays on this thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var shotForm = new BridgeMainForm(shotUrl, false, null, null, null, null, null);
        shotForm.ExportPreviewScreenshots(outDir);
    });
    // WinForms needs an STA thread, and Join keeps the main flow blocked until the export returns
    // and the form is disposed on that same thread.
    shotThread.SetApartmentState(ApartmentState.STA);
    shotThread.Start();
    shotThread.Join();
    return;
}

// Service mode is chosen either by the explicit switch or when WindowsServiceHelpers detects a
// start by the service control manager.
var serviceSwitch = args.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase));
var isTrueWindowsService = serviceSwitch || WindowsServiceHelpers.IsWindowsService();
var isHeadless = args.Any(a => string.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase));
// Any of these three switches marks a quiet start: no window is raised, stale processes are not
// killed, and the running UI is not signalled.
var isAutoStartMinimized = args.Any(a =>
    string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase) ||
    string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase) ||
    string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
// This matches both "--urls=value" and "--urls value". It lets a launch continue past the
// single-instance check below, and it is passed on so BuildBridgeApplication can read the URL.
var hasCustomUrls = args.Any(a => a.StartsWith("--urls", StringComparison.OrdinalIgnoreCase));

// In service mode this process hosts only WindowsServiceSessionSupervisor and builds no web app
// itself; RunAsync returns when the service is stopped.
if (isTrueWindowsService)
{
    var hostBuilder = Host.CreateDefaultBuilder(args)
        .UseWindowsService(options =>
        {
            options.ServiceName = WindowsServiceManager.ServiceName;
        })
        .ConfigureServices(services =>
        {
            services.AddHostedService<WindowsServiceSessionSupervisor>();
        });

    var serviceHost = hostBuilder.Build();
    await serviceHost.RunAsync();
    return;
}

// Headless mode runs the web bridge in the foreground with no UI, mutex or stale-process cleanup,
// and the process ends when RunAsync returns.
if (isHeadless)
{
    EnsureAutoStartOnFirstRun();

    // serverApp is declared before it is assigned so the release-port callback can capture the
    // variable; the callback only runs from a request, which cannot arrive before RunAsync has
    // started.
    WebApplication? serverApp = null;
    serverApp = BuildBridgeApplication(args, asWindowsService: false, hasCustomUrls: hasCustomUrls, onReleasePortRequested: () =>
    {
        // The stop runs on a pool task after 150 ms so the release-port response can be written
        // before the server shuts down. Errors are swallowed because nothing awaits this task.
        _ = Task.Run(async () =>
        {
            await Task.Delay(150);
            if (serverApp != null)
            {
                try
                {
                    await serverApp.StopAsync();
                }
                catch { }
            }
        });
    });
    await serverApp.RunAsync();
    return;
}

// Only an interactive start clears the flag and removes same-named processes in this session that
// run from a different executable path. Copies from the same path are left alone, so the mutex
// check below can handle them.
if (!isAutoStartMinimized)
{
    WindowsServiceSessionLauncher.ClearUserExitedTrayFlag();

    var selfPid = Environment.ProcessId;
    var sessionId = Process.GetCurrentProcess().SessionId;
    var currentPath = Environment.ProcessPath;
    if (!string.IsNullOrWhiteSpace(currentPath))
    {
        foreach (var stale in Process.GetProcessesByName("DalvaRa.Bridge"))
        {
            try
            {
                // The current process and processes in other Windows sessions are skipped.
                if (stale.Id == selfPid || stale.SessionId != sessionId)
                {
                    continue;
                }

                // Reading MainModule can throw for protected processes, and the catch below
                // absorbs that. Paths are normalised and compared ignoring case, so C:\App\x.exe
                // and c:\app\X.EXE count as the same file and that process is kept.
                var stalePath = stale.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(stalePath) &&
                    !string.Equals(Path.GetFullPath(stalePath), Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase))
                {
                    stale.Kill(entireProcessTree: true);
                    // Waits at most 1.5 s; a process still alive after that is left running, and
                    // startup continues.
                    stale.WaitForExit(1500);
                }
            }
            catch
            {
                // Ignore processes from another session or with access restrictions.
            }
            finally
            {
                // Every Process object from GetProcessesByName holds a handle, so it is disposed
                // even when the process was skipped or the access failed.
                stale.Dispose();
            }
        }
    }
}

// "Local\" names are per-session kernel objects. The auto-reset event lets a later launch wake the
// running UI, and each Set releases a single waiter.
using var showWindowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $"Local\\DalvaRaBridge_V2_ShowUI");
// createdNew is false when another process in this session already created the mutex. The using
// declaration keeps the mutex alive until the end of the program.
using var uiMutex = new Mutex(true, $"Local\\DalvaRaBridge_V2_UI_Instance", out var createdNew);

// If another UI in this session already holds the mutex, ask it to show itself.
if (!createdNew && !hasCustomUrls)
{
    if (!isAutoStartMinimized)
    {
        showWindowSignal.Set();
    }
    return;
}

// This runs after the single-instance check, so a duplicate launch never touches the auto-start
// marker.
EnsureAutoStartOnFirstRun();

// inProcessHost is shared by the tray callbacks, the release-port callback and the final shutdown,
// and every write to it happens while hostGate is held.
WebApplication? inProcessHost = null;
var hostGate = new SemaphoreSlim(1, 1);

// The host is stopped with a 3 s timeout and then disposed; errors from each step are ignored so
// the field is always cleared. Called with no host running, it only takes and releases the gate.
async Task StopServiceHost()
{
    await hostGate.WaitAsync();
    try
    {
        if (inProcessHost != null)
        {
            try
            {
                await inProcessHost.StopAsync(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // Ignore host shutdown errors.
            }

            try
            {
                await inProcessHost.DisposeAsync();
            }
            catch
            {
                // Ignore host shutdown errors.
            }

            inProcessHost = null;
        }
    }
    finally
    {
        hostGate.Release();
    }
}

// The probe uses the fixed default URL. If any bridge already answers there, whether a service in
// another process or this host, nothing is started. Under the gate, the null check stops two
// concurrent callers from each building a host.
async Task TryStartInProcessServiceAsync()
{
    var healthy = await IsBridgeHealthyAsync("http://127.0.0.1:9156");
    if (healthy)
    {
        return;
    }

    await hostGate.WaitAsync();
    try
    {
        if (inProcessHost is not null)
        {
            return;
        }

        // The release-port callback runs later on a pool task. After 150 ms it calls
        // StopServiceHost, which waits for the gate like any other caller.
        inProcessHost = BuildBridgeApplication(args, asWindowsService: false, hasCustomUrls: hasCustomUrls, onReleasePortRequested: () =>
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(150);
                await StopServiceHost();
            });
        });
        // If StartAsync throws, for example because the port is taken, the catch disposes the
        // partial host and clears the field so a later call can try again; the error is not
        // rethrown.
        await inProcessHost.StartAsync();
    }
    catch
    {
        // A host that failed to start still holds its services, such as the print renderer's thread.
        if (inProcessHost is not null)
        {
            await inProcessHost.DisposeAsync();
        }

        inProcessHost = null;
    }
    finally
    {
        hostGate.Release();
    }
}

// A first start is attempted before the UI exists; the tray context also gets this method so it
// can retry later.
await TryStartInProcessServiceAsync();

// A foreground, non-background thread keeps the process alive while the UI runs, and the main
// thread blocks on Join until Application.Run returns.
var uiThread = new Thread(() =>
{
    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    // The context receives the start and stop delegates and a live check of whether this process
    // currently hosts the bridge; it is disposed when the message loop ends.
    using var context = new BridgeTrayApplicationContext(
        serviceBaseUrl: "http://127.0.0.1:9156",
        isAutoStartMinimized,
        stopBridgeHost: StopServiceHost,
        startBridgeHostIfNeeded: TryStartInProcessServiceAsync,
        isServiceHostRunning: () => inProcessHost is not null,
        showWindowSignal: showWindowSignal);

    Application.Run(context);
})
{
    IsBackground = false,
    Name = "DalvaRaBridge-DesktopUI"
};
uiThread.SetApartmentState(ApartmentState.STA);
uiThread.Start();
uiThread.Join();

// Once the UI thread has finished, the in-process host is shut down; the mutex and the event are
// released when the top-level using declarations end.
await StopServiceHost();

// A marker file in the app data folder records that user auto-start was enabled once, so later
// runs do not turn it back on after the user disabled it. The marker is written only after
// SetUserAutoStart returns; if that throws, the next start tries again. Only the file's existence
// matters, not the timestamp inside it.
static void EnsureAutoStartOnFirstRun()
{
    try
    {
        var store = new LocalRoutingConfigStore();
        var flagFile = Path.Combine(store.AppDataFolder, ".autostart_initialized");
        if (!File.Exists(flagFile))
        {
            WindowsServiceManager.SetUserAutoStart(true);
            File.WriteAllText(flagFile, DateTime.Now.ToString("O"));
        }
    }
    catch
    {
        // Ignore auto-start initialization errors.
    }
}

// Any success status within 900 ms counts as healthy. Timeouts, refused connections and non-2xx
// answers all return false.
static async Task<bool> IsBridgeHealthyAsync(string baseUrl)
{
    try
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
        using var response = await client.GetAsync($"{baseUrl}/api/bridge/status");
        return response.IsSuccessStatusCode;
    }
    catch
    {
        return false;
    }
}

// The app is built but not started, so the caller picks RunAsync or StartAsync. The content root
// is the executable's folder, so the working directory does not matter.
static WebApplication BuildBridgeApplication(string[] cliArgs, bool asWindowsService, bool hasCustomUrls, Action? onReleasePortRequested)
{
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = cliArgs,
        ContentRootPath = AppContext.BaseDirectory
    });

    // Logging providers are kept only for --headless and Windows-service-hosted runs;
    // the in-process host behind the tray UI runs without them.
    var isHeadlessMode = cliArgs.Any(a => string.Equals(a, "--headless", StringComparison.OrdinalIgnoreCase));
    if (!isHeadlessMode && !asWindowsService)
    {
        builder.Logging.ClearProviders();
    }

    if (asWindowsService)
    {
        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = WindowsServiceManager.ServiceName;
        });
    }

    var urlsIndex = Array.FindIndex(cliArgs, a => string.Equals(a, "--urls", StringComparison.OrdinalIgnoreCase));
    var urlsValue = cliArgs.FirstOrDefault(a => a.StartsWith("--urls=", StringComparison.OrdinalIgnoreCase))?.Substring("--urls=".Length);
    var targetUrl = urlsValue ?? (urlsIndex >= 0 && urlsIndex + 1 < cliArgs.Length ? cliArgs[urlsIndex + 1] : null) ?? "http://127.0.0.1:9156";

    builder.WebHost.UseUrls(targetUrl);

    // The default policy allows every origin, header and method, and UseCors below applies it to
    // all endpoints.
    builder.Services.AddCors(options =>
    {
        options.AddDefaultPolicy(policy =>
        {
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
        });
    });

    // Both services are singletons, so every request shares one config store and one print
    // service.
    builder.Services.AddSingleton<LocalRoutingConfigStore>();
    builder.Services.AddSingleton<WebView2SilentPrintService>();

    var app = builder.Build();

    // Chromium preflight for local/private network (extension on public web app -> 127.0.0.1 bridge).
    app.Use(async (ctx, next) =>
    {
        // This middleware is registered before UseCors, so the header is already on the response
        // when the CORS middleware answers the preflight.
        if (ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
        {
            ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        }

        await next();
    });

    app.UseCors();

    var silentPrinter = app.Services.GetRequiredService<WebView2SilentPrintService>();

    // The dashboard is rebuilt from the spooler and the store on every request. Every dynamic
    // value is HTML-encoded. Job IDs are JavaScript-encoded and then HTML-encoded, because they
    // sit inside a JS string inside an onclick attribute.
    app.MapGet("/", (LocalRoutingConfigStore store) =>
    {
        var (defaultStr, printers) = WindowsSpoolerInspector.GetInstalledPrinters();
        var pendingSpooler = WindowsSpoolerInspector.GetPendingSpoolerJobs();
        var failedJobs = store.GetFailedJobs();
        var recentListJobs = store.GetRecentJobs();
        var svcSnapshot = WindowsServiceManager.GetStatusSnapshot();

        var printersHtml = string.Join("", printers.Select(p => $@"
            <tr>
              <td style='font-weight:700;'>{WebUtility.HtmlEncode(p.Name)} {(p.IsDefault ? "⭐" : "")}</td>
              <td style='direction:ltr;text-align:right;'>{WebUtility.HtmlEncode(p.PortName)}</td>
              <td style='color:{(p.IsOnline ? "#34d399" : "#f87171")};font-weight:700;'>{WebUtility.HtmlEncode(p.StatusText)}</td>
              <td style='text-align:center;font-weight:800;'>{p.JobsInQueue}</td>
            </tr>"));

        // Store failures come first, then Windows spooler entries. A single placeholder row
        // spanning all five columns is shown only when both lists are empty.
        var pendingHtml = failedJobs.Count == 0 && pendingSpooler.Count == 0
            ? "<tr><td colspan='5' style='text-align:center;color:#34d399;font-weight:700;'>✅ لا توجد أي عمليات معلقة أو متعثرة حالياً.</td></tr>"
            : string.Join("", failedJobs.Select(j => $@"
                <tr style='background:rgba(239,68,68,0.12);'>
                  <td>{WebUtility.HtmlEncode(j.TimestampLocal)}</td>
                  <td style='font-weight:700;'>{WebUtility.HtmlEncode(j.JobTitle)}</td>
                  <td><code>{WebUtility.HtmlEncode(j.TargetPrinter)}</code></td>
                  <td style='color:#fca5a5;'>❌ {WebUtility.HtmlEncode(j.Error ?? j.SpoolerStatus)}</td>
                  <td><button onclick=""retryJob('{WebUtility.HtmlEncode(JavaScriptEncoder.Default.Encode(j.JobId))}')"" class='btn-retry'>🔄 تكرار العملية</button></td>
                </tr>")) + string.Join("", pendingSpooler.Select(s => $@"
                <tr style='background:rgba(245,158,11,0.12);'>
                  <td>{WebUtility.HtmlEncode(s.SubmittedAtLocal)}</td>
                  <td style='font-weight:700;'>{WebUtility.HtmlEncode(s.JobName)} (#{s.SpoolerJobId})</td>
                  <td><code>{WebUtility.HtmlEncode(s.PrinterName)}</code></td>
                  <td style='color:#fcd34d;'>{WebUtility.HtmlEncode(s.StatusText)}</td>
                  <td><span style='color:#94a3b8;font-size:12px;'>في طابور الويندوز</span></td>
                </tr>"));

        // The placeholder's colspan of 6 matches the six headers of the recent-jobs table.
        var jobsHtml = recentListJobs.Count == 0
            ? "<tr><td colspan='6' style='text-align:center;color:#94a3b8;'>لا توجد عمليات طباعة حديثة حالياً.</td></tr>"
            : string.Join("", recentListJobs.Select(j => $@"
                <tr>
                  <td style='direction:ltr;text-align:right;color:#94a3b8;font-size:12px;'>{WebUtility.HtmlEncode(j.TimestampLocal)}</td>
                  <td style='font-weight:700;'>{WebUtility.HtmlEncode(j.JobTitle)}</td>
                  <td><code>{WebUtility.HtmlEncode(j.TargetPrinter)}</code></td>
                  <td style='text-align:center;'>{j.AttemptCount}</td>
                  <td style='color:{(j.AcceptedBySpooler ? "#34d399" : "#f87171")};font-weight:700;'>{WebUtility.HtmlEncode(j.AcceptedBySpooler ? "تم الإرسال للطابعة ✓" : (j.Error ?? "لم تكتمل"))}</td>
                  <td><button onclick=""retryJob('{WebUtility.HtmlEncode(JavaScriptEncoder.Default.Encode(j.JobId))}')"" class='btn-retry'>🔄 إعادة طباعة</button></td>
                </tr>"));

        // Doubled braces in this interpolated string emit literal braces for the CSS and the
        // script. retryJob posts "{}", so the retry endpoint finds no override printer, then shows
        // the reply's message and reloads the page.
        var html = $@"<!DOCTYPE html>
<html lang='ar' dir='rtl'>
<head>
  <meta charset='UTF-8' />
  <title>خدمة طباعة إكسترا</title>
  <style>
    body {{ font-family: 'Segoe UI', Tahoma, sans-serif; background: #0f172a; color: #f8fafc; padding: 26px; max-width: 980px; margin: auto; }}
    .card {{ background: #1e293b; border: 1px solid #334155; border-radius: 12px; padding: 20px; margin-bottom: 18px; }}
    .badge {{ background: #059669; color: #fff; padding: 4px 12px; border-radius: 999px; font-size: 13px; font-weight: 700; }}
    table {{ width: 100%; border-collapse: collapse; margin-top: 12px; background: #0f172a; border-radius: 8px; overflow: hidden; }}
    th, td {{ padding: 10px 12px; border-bottom: 1px solid #334155; text-align: right; font-size: 13.5px; }}
    th {{ background: #334155; color: #e2e8f0; }}
    code {{ color: #38bdf8; direction: ltr; display: inline-block; }}
    .btn-retry {{ background: #0d9488; color: #fff; border: none; border-radius: 6px; padding: 5px 10px; cursor: pointer; font-family: inherit; font-weight: 700; font-size: 12px; }}
    .btn-retry:hover {{ background: #0f766e; }}
  </style>
</head>
<body>
  <div class='card'>
    <div style='display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:8px;'>
      <h2 style='margin:0;'>🖨️ خدمة طباعة إكسترا وتوزيع المستودعات</h2>
      <span class='badge'>🟢 متصل وجاهز للطباعة</span>
    </div>
    <p style='color:#cbd5e1;font-size:14px;margin:10px 0 0;'>
      اسم الكمبيوتر: <strong>{WebUtility.HtmlEncode(Environment.MachineName)}</strong> |
      الطابعة الافتراضية: <strong>{WebUtility.HtmlEncode(defaultStr ?? "غير محدد")}</strong> |
      {WebUtility.HtmlEncode(svcSnapshot.ServiceStatusArabic)}
    </p>
  </div>
  <div class='card'>
    <h3 style='margin-top:0;'>⚠️ العمليات المعلقة والمتعثرة ({failedJobs.Count + pendingSpooler.Count})</h3>
    <table>
      <thead><tr><th>الوقت</th><th>المستند / إذن التسليم</th><th>الطابعة</th><th>الحالة / المشكلة</th><th>إجراء</th></tr></thead>
      <tbody>{pendingHtml}</tbody>
    </table>
  </div>
  <div class='card'>
    <h3 style='margin-top:0;'>📋 آخر عمليات الطباعة ({recentListJobs.Count} من {LocalRoutingConfigStore.MaxRecentJobs})</h3>
    <table>
      <thead><tr><th>الوقت</th><th>المستند</th><th>الطابعة</th><th>المحاولات</th><th>النتيجة</th><th>إعادة الطباعة</th></tr></thead>
      <tbody>{jobsHtml}</tbody>
    </table>
  </div>
  <div class='card'>
    <h3 style='margin-top:0;'>🖨️ الطابعات المتاحة ({printers.Count})</h3>
    <table>
      <thead><tr><th>اسم الطابعة</th><th>التوصيل</th><th>الحالة</th><th>بالانتظار</th></tr></thead>
      <tbody>{printersHtml}</tbody>
    </table>
  </div>
  <script>
    async function retryJob(jobId) {{
      const res = await fetch('/api/bridge/retry-job/' + encodeURIComponent(jobId), {{ method: 'POST', headers: {{ 'Content-Type': 'application/json' }}, body: '{{}}' }});
      const data = await res.json();
      alert(data.message || 'تم إرسال طلب إعادة الطباعة');
      location.reload();
    }}
  </script>
</body>
</html>";

        // The explicit UTF-8 charset lets browsers decode the Arabic text correctly.
        return Results.Content(html, "text/html; charset=utf-8");
    });

    // This endpoint is also what IsBridgeHealthyAsync probes, so a 200 here is what makes the
    // desktop path skip starting its own host.
    app.MapGet("/api/bridge/status", (LocalRoutingConfigStore store) =>
    {
        var (defaultPrinter, printers) = WindowsSpoolerInspector.GetInstalledPrinters();
        var svcSnapshot = WindowsServiceManager.GetStatusSnapshot();
        var failedCount = store.GetFailedJobs().Count;

        return Results.Ok(new
        {
            status = "online",
            service = "DalvaRa.Bridge",
            version = "2.1.0",
            machineName = Environment.MachineName,
            osVersion = Environment.OSVersion.VersionString,
            defaultPrinter = defaultPrinter,
            installedPrintersCount = printers.Count,
            configFilePath = store.ConfigFilePath,
            pdfSpoolFolder = store.PdfSpoolFolder,
            maxRecentJobs = LocalRoutingConfigStore.MaxRecentJobs,
            recentJobsCount = store.GetRecentJobs().Count,
            failedJobsCount = failedCount,
            isRunningAsWindowsService = svcSnapshot.IsRunningAsWindowsService,
            isServiceInstalled = svcSnapshot.IsServiceInstalled,
            serviceState = svcSnapshot.ServiceState,
            serviceStatusArabic = svcSnapshot.ServiceStatusArabic,
            isAutoStartEnabled = svcSnapshot.IsAutoStartEnabled
        });
    });

    app.MapGet("/api/bridge/service-status", () =>
    {
        var snapshot = WindowsServiceManager.GetStatusSnapshot();
        return Results.Ok(new
        {
            status = "success",
            service = snapshot
        });
    });

    app.MapGet("/api/bridge/printers", () =>
    {
        var (defaultPrinter, printers) = WindowsSpoolerInspector.GetInstalledPrinters();

        return Results.Ok(new
        {
            status = "success",
            machineName = Environment.MachineName,
            defaultPrinter = defaultPrinter,
            printers = printers.Select(p => new
            {
                name = p.Name,
                isDefault = p.IsDefault,
                isOnline = p.IsOnline,
                hasProblem = p.HasProblem,
                statusText = p.StatusText,
                jobsInQueue = p.JobsInQueue,
                portName = p.PortName,
                driverName = p.DriverName,
                promptsForFile = p.PromptsForFile
            })
        });
    });

    // pendingCount adds store failures to spooler entries; printerQueues lists only printers whose
    // HasProblem is set.
    app.MapGet("/api/bridge/pending-jobs", (LocalRoutingConfigStore store) =>
    {
        var printers = WindowsSpoolerInspector.GetInstalledPrinters().Printers;
        var spoolerPending = WindowsSpoolerInspector.GetPendingSpoolerJobs();
        var failed = store.GetFailedJobs();
        var problemPrinters = printers.Where(p => p.HasProblem).ToList();

        return Results.Ok(new
        {
            status = "success",
            pendingCount = failed.Count + spoolerPending.Count,
            failedJobs = failed,
            windowsSpoolerPending = spoolerPending,
            printerQueues = problemPrinters
        });
    });

    // configExists is false when the store returns no saved config, and config is then serialised
    // as null.
    app.MapGet("/api/bridge/routing-config", async (LocalRoutingConfigStore store, CancellationToken ct) =>
    {
        var config = await store.LoadRoutingConfigAsync(ct);
        return Results.Ok(new
        {
            status = "success",
            machineName = Environment.MachineName,
            configExists = config != null,
            config = config
        });
    });

    // An empty or whitespace body is rejected before parsing.
    app.MapPost("/api/bridge/routing-config", async (HttpRequest request, LocalRoutingConfigStore store, CancellationToken ct) =>
    {
        using var reader = new StreamReader(request.Body);
        var json = await reader.ReadToEndAsync(ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Results.BadRequest(new { status = "error", message = "بيانات إعدادات التوزيع فارغة." });
        }

        JsonObject? payload;
        try
        {
            // A JSON array or scalar makes AsObject throw, which gives the invalid-JSON 400; a
            // literal null parses to null and reaches the check below.
            payload = JsonNode.Parse(json)?.AsObject();
        }
        catch
        {
            return Results.BadRequest(new { status = "error", message = "صيغة JSON غير صالحة." });
        }

        // The body may wrap the settings as {"config": {...}} or be the settings object itself.
        // Example: {"config":{"a":1}} saves {"a":1}, while {"a":1} is saved whole.
        var config = payload?["config"] as JsonObject ?? payload;
        if (config == null)
        {
            return Results.BadRequest(new { status = "error", message = "تعذر قراءة كائن إعدادات التوزيع." });
        }

        await store.SaveRoutingConfigAsync(config, ct);
        return Results.Ok(new
        {
            status = "success",
            machineName = Environment.MachineName,
            path = store.ConfigFilePath,
            message = "تم حفظ إعدادات طابعات وتوزيع المستودعات محلياً على هذا الجهاز بنجاح ✓"
        });
    });

    app.MapPost("/api/bridge/print-batch", async (HttpRequest request, WebView2SilentPrintService printService, CancellationToken ct) =>
    {
        using var reader = new StreamReader(request.Body);
        var json = await reader.ReadToEndAsync(ct);
        JsonObject? body;
        try
        {
            // An empty or malformed body makes Parse throw, which is turned into a 400.
            body = JsonNode.Parse(json)?.AsObject();
        }
        catch
        {
            return Results.BadRequest(new { status = "error", message = "بيانات دفعة الطباعة غير صالحة." });
        }

        var jobsArray = body?["jobs"] as JsonArray;
        if (jobsArray is null || jobsArray.Count == 0)
        {
            return Results.BadRequest(new { status = "error", message = "لا توجد مهام طباعة ضمن الطلب." });
        }

        var outcomes = new List<SilentPrintJobOutcome>();
        foreach (var node in jobsArray)
        {
            // Entries that are not objects are skipped silently, so total counts only object
            // entries.
            if (node is not JsonObject jobObj) continue;

            // Missing fields take defaults: a generated "job-" id followed by 32 hex digits, one
            // copy, A4 and portrait. Custom sizes stay null unless both the key and a number are
            // given.
            var printRequest = new SilentPrintJobRequest(
                JobId: jobObj["jobId"]?.ToString() ?? $"job-{Guid.NewGuid():N}",
                JobTitle: jobObj["jobTitle"]?.ToString() ?? "مستند DalvaRa",
                PrinterName: jobObj["printerName"]?.ToString(),
                Copies: jobObj["copies"]?.GetValue<int>() ?? 1,
                PageSize: jobObj["pageSize"]?.ToString() ?? "A4",
                Orientation: jobObj["orientation"]?.ToString() ?? "portrait",
                CustomWidthMm: jobObj["customWidthMm"]?.GetValue<double>(),
                CustomHeightMm: jobObj["customHeightMm"]?.GetValue<double>(),
                Html: jobObj["html"]?.ToString() ?? "",
                Css: jobObj["css"]?.ToString() ?? "");

            // Jobs print one at a time in array order, each awaited before the next, and the
            // request's cancellation token is passed through.
            var outcome = await printService.PrintJobSilentlyAsync(printRequest, ct);
            outcomes.Add(outcome);
        }

        var okCount = outcomes.Count(o => o.AcceptedBySpooler);
        // Example: 3 jobs with 2 accepted gives "partial"; 3 with 0 accepted gives "error"; 3 of 3
        // gives "success".
        var allOk = okCount == outcomes.Count;

        return Results.Ok(new
        {
            status = allOk ? "success" : (okCount > 0 ? "partial" : "error"),
            total = outcomes.Count,
            acceptedBySpooler = okCount,
            message = allOk
                ? $"تم إرسال {okCount} مستندات إلى الطابعات بنجاح ✓"
                : $"تم إرسال {okCount} من أصل {outcomes.Count} مستندات إلى الطابعات.",
            results = outcomes.Select(o => new
            {
                jobId = o.JobId,
                jobTitle = o.JobTitle,
                printerName = o.PrinterName,
                acceptedBySpooler = o.AcceptedBySpooler,
                spoolerStatus = o.SpoolerStatus,
                savedPdfPath = o.SavedPdfPath,
                error = o.Error
            })
        });
    });

    app.MapGet("/api/bridge/recent-jobs", (LocalRoutingConfigStore store) =>
    {
        var jobs = store.GetRecentJobs();
        return Results.Ok(new
        {
            status = "success",
            maxRecentJobs = LocalRoutingConfigStore.MaxRecentJobs,
            count = jobs.Count,
            jobs
        });
    });

    // The body is optional. An empty, unreadable or malformed body is ignored and the retry uses
    // no override; a "printerName" field sends the job to that printer instead.
    app.MapPost("/api/bridge/retry-job/{jobId}", async (string jobId, HttpRequest request, WebView2SilentPrintService printService, CancellationToken ct) =>
    {
        string? overridePrinter = null;
        try
        {
            using var reader = new StreamReader(request.Body);
            var json = await reader.ReadToEndAsync(ct);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var obj = JsonNode.Parse(json)?.AsObject();
                overridePrinter = obj?["printerName"]?.ToString();
            }
        }
        catch { }

        var (found, outcome, job) = await printService.RetryJobAsync(jobId, overridePrinter, ct);
        // An unknown job id, or a retry that returns no outcome, gets a 404 with found set to
        // false.
        if (!found || outcome is null)
        {
            return Results.NotFound(new
            {
                status = "error",
                found = false,
                message = "لم تعد هذه العملية موجودة ضمن قائمة آخر 20 عملية طباعة."
            });
        }

        return Results.Ok(new
        {
            status = outcome.AcceptedBySpooler ? "success" : "error",
            found = true,
            message = outcome.AcceptedBySpooler
                ? $"تمت إعادة إرسال «{outcome.JobTitle}» إلى الطابعة ({outcome.PrinterName}) بنجاح ✓"
                : $"تعذّر إرسال المستند مجدداً: " + (outcome.Error ?? outcome.SpoolerStatus),
            job,
            outcome = new
            {
                jobId = outcome.JobId,
                jobTitle = outcome.JobTitle,
                printerName = outcome.PrinterName,
                acceptedBySpooler = outcome.AcceptedBySpooler,
                spoolerStatus = outcome.SpoolerStatus,
                savedPdfPath = outcome.SavedPdfPath,
                error = outcome.Error
            }
        });
    });

    app.MapPost("/api/bridge/clear-jobs", (LocalRoutingConfigStore store) =>
    {
        store.ClearRecentJobs();
        return Results.Ok(new { status = "success", message = "تم مسح قائمة العمليات الأخيرة." });
    });

    // Only hosts built outside service mode with a callback report released=true. The callback
    // schedules the stop asynchronously, so this response is written before the port closes.
    app.MapPost("/api/bridge/release-port-for-service", () =>
    {
        if (asWindowsService || onReleasePortRequested is null)
        {
            return Results.Ok(new { released = false, asWindowsService });
        }

        onReleasePortRequested();
        return Results.Ok(new { released = true });
    });

    // The app is returned unstarted, with every route above already mapped.
    return app;
}
