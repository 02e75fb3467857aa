/*
 * Prints HTML jobs silently through one hidden WebView2 control that lives on its own STA thread
 * with a WinForms message loop, or saves them as PDF when the target printer asks for a file name.
 * The constructor starts that thread; it builds an off-screen form, initializes WebView2 in the
 * form's Shown handler and signals readiness through _readyTcs. PrintJobSilentlyAsync resolves the
 * printer, waits for readiness, takes the one-slot gate, writes the job to a temporary HTML file
 * and marshals navigation and printing onto the STA thread through RunOnStaAsync. Each outcome it
 * builds is recorded in the store, and RetryJobAsync replays a stored job through the same path.
 */
using System.IO;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DalvaRa.Bridge.Services;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// يدير WebView2 مخفي على خيط STA مخصص لطباعة مستندات HTML بصمت على طابعات Windows،
/// أو حفظها كملف PDF عندما تكون الطابعة من نوع طابعات الملفات.
/// </summary>
public sealed class WebView2SilentPrintService : IDisposable
{
    private readonly LocalRoutingConfigStore _store;

    /// <summary>
    /// Created on the STA thread and touched afterwards only through BeginInvoke on it; its window
    /// handle is what lets RunOnStaAsync and Dispose post work to that thread.
    /// </summary>
    private Form? _hiddenForm;
    private WebView2? _webView;
    private Thread? _staThread;
    private bool _disposed;

    /// <summary>
    /// Holds one slot, so only one job at a time navigates and prints in the single shared
    /// WebView2.
    /// </summary>
    private readonly SemaphoreSlim _printGate = new(1, 1);

    /// <summary>
    /// Completes once WebView2 initialization succeeds or fails. Asynchronous continuations keep
    /// callers' code from running inline on the STA thread when it completes.
    /// </summary>
    private readonly TaskCompletionSource<bool> _readyTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WebView2SilentPrintService(LocalRoutingConfigStore store)
    {
        _store = store;
        // Construction returns without waiting for WebView2; print calls wait on _readyTcs
        // instead.
        StartDedicatedStaHost();
    }

    private void StartDedicatedStaHost()
    {
        _staThread = new Thread(() =>
        {
            try
            {
                // تفعيل دعم الشاشات عالية الدقة (DPI Awareness) لمنع تضخم الـ Viewport.
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();

                // The form sits far off-screen with zero opacity, so it is never visible while
                // still giving WebView2 a real window and a 900x1200 surface.
                _hiddenForm = new Form
                {
                    Text = "DalvaRa.Bridge Silent Renderer",
                    FormBorderStyle = FormBorderStyle.FixedToolWindow,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000),
                    Size = new System.Drawing.Size(900, 1200),
                    Opacity = 0
                };

                _webView = new WebView2
                {
                    Dock = DockStyle.Fill
                };

                _hiddenForm.Controls.Add(_webView);

                // WebView2 setup runs here rather than inline, because EnsureCoreWebView2Async
                // needs the message loop started by Application.Run to complete.
                _hiddenForm.Shown += async (_, _) =>
                {
                    try
                    {
                        var options = new CoreWebView2EnvironmentOptions(
                            additionalBrowserArguments: "--disable-gpu --no-first-run"
                        );

                        // The user data folder comes from the store, which is also where job HTML
                        // files are written.
                        var env = await CoreWebView2Environment.CreateAsync(
                            userDataFolder: _store.WebView2DataFolder,
                            options: options
                        );

                        await _webView.EnsureCoreWebView2Async(env);

                        _webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                        _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                        _readyTcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        _readyTcs.TrySetException(ex);
                    }
                };

                // Show creates the window handle and raises Shown; Hide then keeps it out of view.
                _hiddenForm.Show();
                _hiddenForm.Hide();

                // A Dispose that ran before the form had its handle could not reach this thread,
                // as happens when a host fails to start right after building this service.
                if (_disposed)
                {
                    _webView.Dispose();
                    _hiddenForm.Close();
                    return;
                }

                // Runs with no main form, so the loop continues until Dispose calls
                // Application.ExitThread.
                Application.Run();
            }
            catch (Exception ex)
            {
                // Any failure while building the form or controls also fails readiness, so waiting
                // jobs get an exception instead of hanging.
                _readyTcs.TrySetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive on shutdown.
            IsBackground = true,
            Name = "DalvaRaBridge-WebView2-STA"
        };

        _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();
    }

    public async Task<SilentPrintJobOutcome> PrintJobSilentlyAsync(
        SilentPrintJobRequest job,
        CancellationToken ct = default)
    {
        // An empty printer name is resolved by the inspector; when it finds nothing, the reason
        // text depends on whether a name was given.
        var targetPrinter = WindowsSpoolerInspector.FindPrinterOrDefault(job.PrinterName);

        if (targetPrinter is null)
        {
            string reason = string.IsNullOrWhiteSpace(job.PrinterName)
                ? "لا توجد أي طابعة متصلة بهذا الكمبيوتر حالياً."
                : $"الطابعة المحددة ({job.PrinterName}) غير موجودة على هذا الكمبيوتر.";

            var fail = new SilentPrintJobOutcome(
                job.JobId,
                job.JobTitle,
                job.PrinterName ?? "",
                false,
                "PRINTER_NOT_FOUND",
                null,
                reason
            );
            
            _store.RecordOrUpdateJob(job, fail);

            return fail;
        }

        bool gateAcquired = false;
        // A GUID name keeps each job's file distinct; it lives inside the WebView2 data folder.
        string tempHtmlFile = Path.Combine(_store.WebView2DataFolder, $"job_{Guid.NewGuid():N}.html");

        try
        {
            // If WebView2 is not ready within 15 seconds, a TimeoutException reaches the catch
            // below and the job is recorded as BRIDGE_EXCEPTION.
            await _readyTcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
            await _printGate.WaitAsync(ct);
            // Set only after the wait succeeds, so the finally block releases the gate only when
            // this call holds it.
            gateAcquired = true;

            string completeHtmlDocument = BuildCompletePrintableHtml(job);
            await File.WriteAllTextAsync(tempHtmlFile, completeHtmlDocument, Encoding.UTF8, ct);

            // The CoreWebView2 object must be used on the thread that created it, so the whole
            // navigate-and-print sequence runs on the STA thread.
            var outcome = await RunOnStaAsync(async () =>
            {
                var core = _webView!.CoreWebView2;
                var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // The handler removes itself on the first completion, so later navigations cannot
                // touch this job's task.
                void OnNav(object? sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    core.NavigationCompleted -= OnNav;
                    navTcs.TrySetResult(e.IsSuccess);
                }

                core.NavigationCompleted += OnNav;
                core.Navigate(new Uri(tempHtmlFile).AbsoluteUri);

                await navTcs.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);

                // انتظار تحميل وتفعيل محرك الخطوط داخل WebView2.
                // ExecuteScriptAsync does not wait for a promise that the script returns, so the font
                // set's status is read until it is no longer loading.
                while (await core.ExecuteScriptAsync(
                    "document.fonts ? document.fonts.status : 'loaded';"
                ) == "\"loading\"")
                {
                    await Task.Delay(50, ct);
                }

                await Task.Delay(60, ct);

                var printSettings = BuildPrintSettings(core.Environment, job, targetPrinter.Name);

                if (targetPrinter.PromptsForFile)
                {
                    string safeName = SanitizeFileName(job.JobTitle);
                    // A timestamp with milliseconds plus the cleaned title names the file, for
                    // example 20240101_093015_123_Invoice.pdf.
                    string pdfPath = Path.Combine(_store.PdfSpoolFolder, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{safeName}.pdf");

                    bool pdfOk = await core.PrintToPdfAsync(pdfPath, printSettings);
                    
                    return pdfOk
                        ? new SilentPrintJobOutcome(job.JobId, job.JobTitle, targetPrinter.Name, true, "SAVED_SILENT_PDF", pdfPath, null)
                        : new SilentPrintJobOutcome(job.JobId, job.JobTitle, targetPrinter.Name, false, "PDF_EXPORT_FAILED", null, "تعذّر حفظ ملف الطباعة (PDF) على هذا الجهاز.");
                }

                var status = await core.PrintAsync(printSettings);

                // Online state was read from the spooler before printing, so a successful spool to
                // an offline printer is reported as waiting for the printer.
                return status switch
                {
                    CoreWebView2PrintStatus.Succeeded => new SilentPrintJobOutcome(
                        job.JobId, job.JobTitle, targetPrinter.Name, true,
                        targetPrinter.IsOnline ? "QUEUED_AND_PRINTING" : "QUEUED_WAITING_FOR_PRINTER_REPAIR", null, null),

                    CoreWebView2PrintStatus.PrinterUnavailable => new SilentPrintJobOutcome(
                        job.JobId, job.JobTitle, targetPrinter.Name, false, "PRINTER_UNAVAILABLE", null, $"الطابعة ({targetPrinter.Name}) غير متصلة أو غير متاحة حالياً."),

                    _ => new SilentPrintJobOutcome(
                        job.JobId, job.JobTitle, targetPrinter.Name, false, status.ToString(), null, "تعذّر إرسال المستند إلى الطابعة. تأكد من توصيل الطابعة وتشغيلها.")
                };
            });

            _store.RecordOrUpdateJob(job, outcome);

            return outcome;
        }
        catch (Exception ex)
        {
            // Failures from any earlier step, including timeouts, cancellation and errors thrown
            // on the STA thread, end up as BRIDGE_EXCEPTION with the exception message.
            var failOutcome = new SilentPrintJobOutcome(
                job.JobId,
                job.JobTitle,
                targetPrinter.Name,
                false,
                "BRIDGE_EXCEPTION",
                null,
                ex.Message
            );
            
            _store.RecordOrUpdateJob(job, failOutcome);

            return failOutcome;
        }
        finally
        {
            try
            {
                // Cleanup of the temporary HTML file is best effort; a failed delete does not
                // change the outcome.
                if (File.Exists(tempHtmlFile))
                {
                    File.Delete(tempHtmlFile);
                }
            }
            catch
            {
                // تجاهل
            }

            if (gateAcquired)
            {
                _printGate.Release();
            }
        }
    }

    /// <summary>
    /// إعادة طباعة طلب سابق مخزن في السجل المحلي،
    /// مع إمكانية تغيير الطابعة المستهدفة.
    /// </summary>
    public async Task<(bool Found, SilentPrintJobOutcome Outcome, LoggedBridgePrintJob? Record)> RetryJobAsync(
        string jobId, 
        string? overridePrinterName = null, 
        CancellationToken ct = default)
    {
        // An unknown job returns Found as false with a null outcome, which callers must check
        // before using Outcome.
        if (!_store.TryGetJobPayload(jobId, out var job, out var existingRecord) || job is null)
        {
            return (false, null!, null);
        }

        // تحديد الطابعة الفعلية: الطابعة المختارة من صفحة الويب، وإلا الطابعة المخزنة في الطلب.
        SilentPrintJobRequest targetJob = string.IsNullOrWhiteSpace(overridePrinterName)
            ? job
            : job with { PrinterName = overridePrinterName.Trim() };

        // The print call records the new outcome itself, so the record is read again afterwards to
        // return its updated state.
        var outcome = await PrintJobSilentlyAsync(targetJob, ct);

        // جلب النسخة المحدثة من السجل المحلي المشترك
        _store.TryGetJobPayload(jobId, out _, out var updatedRecord);
        
        return (true, outcome, updatedRecord);
    }

    private static CoreWebView2PrintSettings BuildPrintSettings(
        CoreWebView2Environment env,
        SilentPrintJobRequest job,
        string resolvedPrinterName)
    {
        var settings = env.CreatePrintSettings();

        settings.PrinterName = resolvedPrinterName;
        // Copies stay between 1 and 99: 0 or -3 becomes 1, and 150 becomes 99.
        settings.Copies = Math.Clamp(job.Copies <= 0 ? 1 : job.Copies, 1, 99);
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ShouldPrintSelectionOnly = false;

        settings.MarginTop = 0;
        settings.MarginBottom = 0;
        settings.MarginLeft = 0;
        settings.MarginRight = 0;

        bool isLandscape = string.Equals(job.Orientation, "landscape", StringComparison.OrdinalIgnoreCase);

        settings.Orientation = isLandscape
            ? CoreWebView2PrintOrientation.Landscape
            : CoreWebView2PrintOrientation.Portrait;

        var (widthMm, heightMm, isRawThermalJob) = GetPaperMm(job.PageSize, job.CustomWidthMm, job.CustomHeightMm);

        // منع WebView2 من التدوير إذا كنا نرسل وظيفة حرارية Portrait خام
        if (isRawThermalJob)
        {
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
        }

        // WebView2 (Chromium) يتعامل مع الوحدة بوصات، لذا يجب تحويل مليمترات ورق الطابعة إلى بوصات بدقة:
        settings.PageWidth = Math.Round(widthMm / 25.4, 3);
        settings.PageHeight = Math.Round(heightMm / 25.4, 3);

        return settings;
    }

    private static (double WidthMm, double HeightMm, bool IsThermal) GetPaperMm(string? pageSize, double? customWidthMm, double? customHeightMm)
    {
        // Names match exactly after trimming and are case-sensitive; anything unknown, including
        // null and "A4", falls back to 210x297 mm.
        return (pageSize?.Trim()) switch
        {
            "A5" => (148.0, 210.0, false),
            "Letter" => (215.9, 279.4, false),
            "Legal" => (215.9, 355.6, false),
            
            // الورق الحراري يُطبع دائماً بالطول (Portrait).
            "Thermal80" => (80.0, 297.0, true),
            "Thermal58" => (58.0, 240.0, true),
            
            "Custom" => (
                Math.Clamp(customWidthMm ?? 210, 40, 600),
                Math.Clamp(customHeightMm ?? 297, 40, 1200),
                false
            ),
            _ => (210.0, 297.0, false)
        };
    }

    /// <summary>
    /// بناء وثيقة HTML5 كاملة تضم العنوان والخطوط العربية وتنسيقات المستند ومحتواه.
    /// </summary>
    private static string BuildCompletePrintableHtml(SilentPrintJobRequest job)
    {
        // Only the title is HTML-encoded; job.Css and job.Html are inserted as given.
        string safeTitleEscaped = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(job.JobTitle) ? "DalvaRa Document" : job.JobTitle);

        // The $$ raw string keeps single braces literal, so CSS rules need no escaping and only
        // {{...}} is interpolated.
        return $$"""
        <!DOCTYPE html>
        <html lang="ar" dir="rtl">
        <head>
          <meta charset="UTF-8" />
          <title>{{safeTitleEscaped}}</title>
          <link rel="preconnect" href="https://fonts.googleapis.com">
          <link href="https://fonts.googleapis.com/css2?family=Cairo:wght@400;600;700;800&family=Tajawal:wght@400;500;700;800&display=swap" rel="stylesheet">
          <style>
            html, body { margin: 0; padding: 0; background: #ffffff; }
            {{job.Css}}
          </style>
        </head>
        <body>
          {{job.Html}}
        </body>
        </html>
        """;
    }

    private static string SanitizeFileName(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A null title becomes "PrintJob", and each character that is invalid in a file name
        // becomes an underscore.
        var clean = new string((raw ?? "PrintJob")
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray());

        // Names are capped at 80 characters; an empty title yields an empty name.
        return clean.Length > 80 ? clean[..80] : clean;
    }

    private Task<T> RunOnStaAsync<T>(Func<Task<T>> action)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (_hiddenForm is null || _hiddenForm.IsDisposed)
        {
            tcs.TrySetException(new ObjectDisposedException(nameof(WebView2SilentPrintService)));
            return tcs.Task;
        }

        // The async lambda runs on the STA thread; because BeginInvoke cannot observe its
        // exceptions, they are captured into tcs and surface at the caller's await.
        _hiddenForm.BeginInvoke(new Action(async () =>
        {
            try
            {
                var result = await action();
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }));

        return tcs.Task;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the flag also tells the STA thread to close itself if it has
        // not yet reached its message loop.
        if (_disposed) return;
        _disposed = true;

        try
        {
            if (_hiddenForm is not null && !_hiddenForm.IsDisposed)
            {
                // The control and form belong to the STA thread, so they are disposed there;
                // ExitThread then ends Application.Run and the thread finishes.
                _hiddenForm.BeginInvoke(() =>
                {
                    _webView?.Dispose();
                    _hiddenForm.Close();
                    Application.ExitThread();
                });
            }
        }
        catch
        {
            // تجاهل عند الإغلاق.
        }
    }
}
