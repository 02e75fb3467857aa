/*
 * Reads the local Windows print spooler through System.Printing and turns each installed print
 * queue, and each job waiting in one, into a record with Arabic status text. GetInstalledPrinters
 * enumerates local and connected queues, refreshes each and derives its online and problem flags.
 * If that enumeration throws, it falls back to the System.Drawing.Printing installed-printer list.
 * GetPendingSpoolerJobs walks the same queues but opens job collections only for queues that
 * report jobs. FindPrinterOrDefault resolves a name against a fresh GetInstalledPrinters result.
 * Every call opens and disposes its own server and queue objects, so no state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// لقطة حية قابلة للاستخدام العام من Windows Spooler
/// </summary>
public sealed record PrinterQueueSnapshot(
    string Name,
    bool IsDefault,
    bool IsOnline,
    bool HasProblem,
    string StatusText,
    int JobsInQueue,
    string PortName,
    string DriverName,
    bool PromptsForFile);

/// <summary>
/// سجل حي ينعكس مباشرة من قائمة مستندات طابعة Windows (Spooler)
/// </summary>
public sealed record SpoolerPendingJobInfo(
    int SpoolerJobId,
    string JobName,
    string PrinterName,
    string Submitter,
    int NumberOfPages,
    string SubmittedAtLocal,
    string StatusText,
    bool IsProblematic);

/// <summary>
/// محلل حي قائم على Spooler لقياس حالة الطابعات والمستندات المعلقة في الوقت الفعلي
/// </summary>
public static class WindowsSpoolerInspector
{
    /// <summary>
    /// جلب لائحة الطابعات المثبتة مع حجر الزاوية (الطابعة الافتراضية)
    /// </summary>
    public static (string? DefaultPrinterName, IReadOnlyList<PrinterQueueSnapshot> Printers) GetInstalledPrinters()
    {
        var list = new List<PrinterQueueSnapshot>();
        string? detectedDefaultName = null;

        try
        {
            // الاعتماد الكلي على System.Printing للحصول على حالة الطابعات والوظائف في الزمن الحقيقي
            using var localServer = new LocalPrintServer();
            try
            {
                // Reading the default queue is isolated in its own try, so an exception here
                // leaves the default name null and the queue scan still runs.
                using var defaultQueue = localServer.DefaultPrintQueue;
                detectedDefaultName = defaultQueue?.FullName;
            }
            catch
            {
                detectedDefaultName = null;
            }

            // Only local and connected queues are enumerated, and each queue object is disposed
            // after use by the using block inside the loop.
            using var queues = localServer.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

            foreach (var q in queues)
            {
                using (q)
                {
                    // A queue whose reads throw, for example one removed during the scan, is
                    // skipped without affecting the others.
                    try
                    {
                        // تحديث بيانات الطابعة لضمان الدقة التامة
                        q.Refresh();

                        // FullName is preferred over Name so that it can be compared with the
                        // default queue's FullName. A queue with neither is skipped.
                        var fullName = q.FullName ?? q.Name ?? "";
                        if (string.IsNullOrWhiteSpace(fullName)) continue;

                        // The match is case-insensitive. When no default name was detected, no
                        // queue is flagged as default.
                        var isDefault = !string.IsNullOrWhiteSpace(detectedDefaultName) &&
                                        string.Equals(fullName, detectedDefaultName, StringComparison.OrdinalIgnoreCase);

                        // استخراج بيانات المنفذ والتعريف بشكل آمن
                        var port = SafeRead(() => q.QueuePort?.Name) ?? "";
                        // SafeRead turns a failing or null port or driver read into an empty
                        // string, which keeps the substring checks below free of nulls.
                        var driver = SafeRead(() => q.QueueDriver?.Name) ?? "";
                        // If the job count can't be read it becomes 0, so the status text gets no
                        // queue suffix.
                        int jobsCount = SafeReadValue(() => q.NumberOfJobs, 0);

                        // التحكم في قوائم الحالات التقنية
                        bool isOffline = q.IsOffline || q.IsNotAvailable;
                        // Hardware faults are kept apart from offline and paused. A paused queue
                        // counts as a problem but still counts as online.
                        bool hardReadyProblem = q.IsInError || q.IsPaperJammed || q.IsOutOfPaper || q.IsDoorOpened;
                        bool hasProblem = isOffline || hardReadyProblem || q.IsPaused;
                        bool isOnline = !isOffline; // تعتبر متصلة على الشبكة والكهرباء لو الـ Offline = false

                        // تطبيق الجمل التفسيرية باللغة العربية لإرشاد المستخدم في الميدان
                        string statusText = BuildArabicStatusText(q, jobsCount);

                        // هل الطباعة ستُحفظ كملف PDF أو تفتح مربع حوار للمستخدم
                        bool promptsForFile = port.Contains("PORTPROMPT", StringComparison.OrdinalIgnoreCase) ||
                                              port.Equals("FILE:", StringComparison.OrdinalIgnoreCase) ||
                                              driver.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) ||
                                              driver.Contains("Microsoft XPS Document Writer", StringComparison.OrdinalIgnoreCase);

                        // IsOnline also requires no hardware fault. For example, a connected but
                        // jammed queue gives isOffline false and hardReadyProblem true, so
                        // IsOnline is false and HasProblem is true. A paused queue with no fault
                        // gives IsOnline true and HasProblem true.
                        list.Add(new PrinterQueueSnapshot(
                            Name: fullName,
                            IsDefault: isDefault,
                            IsOnline: isOnline && !hardReadyProblem,
                            HasProblem: hasProblem,
                            StatusText: statusText,
                            JobsInQueue: jobsCount,
                            PortName: port,
                            DriverName: driver,
                            PromptsForFile: promptsForFile));
                    }
                    catch
                    {
                        // تجاوز الطابعة في حال انتزاعها أثناء المسح
                    }
                }
            }
        }
        catch
        {
            // تحويل احتياطي للدمج المدمج مع النظام إن تعطل الـ Spooler بالكامل
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                // The fallback can only use what PrinterSettings exposes. Port and driver stay
                // empty, the job count is 0, and IsValid alone decides online and problem.
                var settings = new PrinterSettings { PrinterName = name };
                var isDefault = settings.IsDefaultPrinter;
                // The default name is taken from the fallback only when the spooler path did not
                // already set it.
                if (isDefault && detectedDefaultName == null) detectedDefaultName = name;

                // Without a driver name, file-prompting printers are guessed from substrings of
                // the printer name.
                var promptsForFile = name.Contains("Print to PDF", StringComparison.OrdinalIgnoreCase) ||
                                     name.Contains("XPS", StringComparison.OrdinalIgnoreCase);

                list.Add(new PrinterQueueSnapshot(
                    Name: name,
                    IsDefault: isDefault,
                    IsOnline: settings.IsValid,
                    HasProblem: !settings.IsValid,
                    StatusText: settings.IsValid ? "جاهزة للطباعة ✓" : "غير متاحة",
                    JobsInQueue: 0,
                    PortName: "",
                    DriverName: "",
                    PromptsForFile: promptsForFile));
            }
        }

        // ترتيب الطابعات لتطفو الطابعة المحددة كافتراضية دائماً في صدر القائمة
        var sorted = list
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The list is sorted default first, then by name ignoring case. For "b", "A" and a default
        // "z", the order is "z", "A", "b".
        return (detectedDefaultName, sorted);
    }

    /// <summary>
    /// استخلاص المستندات المعلقة والمحبوسة في طوابير الطباعة لكشف أسباب التعليق بالتفصيل
    /// </summary>
    public static IReadOnlyList<SpoolerPendingJobInfo> GetPendingSpoolerJobs()
    {
        var allSpoolerJobs = new List<SpoolerPendingJobInfo>();

        // Unlike GetInstalledPrinters, this method has no fallback. A failure to open the server
        // or enumerate queues returns whatever jobs were collected so far, possibly none.
        try
        {
            using var localServer = new LocalPrintServer();
            using var queues = localServer.GetPrintQueues(
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

            foreach (var q in queues)
            {
                using (q)
                {
                    try
                    {
                        q.Refresh();
                        var queueName = q.FullName ?? q.Name ?? "";
                        if (string.IsNullOrWhiteSpace(queueName)) continue;

                        int queued = SafeReadValue(() => q.NumberOfJobs, 0);
                        // Queues reporting zero jobs, or an unreadable count (which becomes 0),
                        // are skipped before their job collection is opened.
                        if (queued <= 0) continue;

                        // This queue-level flag marks every job in the queue as problematic,
                        // including when the queue is merely paused.
                        var qOffline = q.IsOffline || q.IsNotAvailable || q.IsInError || q.IsPaperJammed || q.IsOutOfPaper || q.IsDoorOpened || q.IsPaused;

                        using var jobCollection = q.GetPrintJobInfoCollection();
                        foreach (var job in jobCollection)
                        {
                            using (job)
                            {
                                try
                                {
                                    // Each job is refreshed before its flags are read, and a job
                                    // whose reads throw is skipped alone.
                                    job.Refresh();
                                    var status = job.JobStatus;
                                    bool isProblem = job.IsInError || job.IsPaperOut || job.IsBlocked || job.IsOffline || job.IsPaused || job.IsUserInterventionRequired || qOffline;

                                    // The submit time is shown as local HH:mm:ss, or "-" if it
                                    // can't be read or converted.
                                    var submittedText = SafeRead(() => job.TimeJobSubmitted.ToLocalTime().ToString("HH:mm:ss")) ?? "-";
                                    var id = SafeReadValue(() => job.JobIdentifier, 0);

                                    // The page count is clamped to at least 1, so a reported 0 or
                                    // a failed read both show as 1.
                                    allSpoolerJobs.Add(new SpoolerPendingJobInfo(
                                        SpoolerJobId: id,
                                        JobName: SafeRead(() => job.Name) ?? "مستند طباعة",
                                        PrinterName: queueName,
                                        Submitter: SafeRead(() => job.Submitter) ?? "",
                                        NumberOfPages: Math.Max(1, SafeReadValue(() => job.NumberOfPages, 1)),
                                        SubmittedAtLocal: submittedText,
                                        StatusText: BuildJobArabicStatusText(job, q, status),
                                        IsProblematic: isProblem));
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Problematic jobs come first, then higher spooler job ids within each group.
        return allSpoolerJobs
            .OrderByDescending(j => j.IsProblematic)
            .ThenByDescending(j => j.SpoolerJobId)
            .ToList();
    }

    /// <summary>
    /// تحديد الطابعة المستهدفة أو اللجوء الذكي للافتراضية في حال عدم تمرير اسم صحيح
    /// </summary>
    public static PrinterQueueSnapshot? FindPrinterOrDefault(string? requestedPrinterName)
    {
        // The printer list is fetched fresh on every call.
        var (_, printers) = GetInstalledPrinters();
        if (printers.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(requestedPrinterName))
        {
            // The requested name is trimmed and compared ignoring case against full queue names.
            // When a non-blank name matches nothing, null is returned instead of falling back to
            // the default.
            var exactMatch = printers.FirstOrDefault(p => 
                string.Equals(p.Name, requestedPrinterName.Trim(), StringComparison.OrdinalIgnoreCase));
            
            return exactMatch;
        }

        // التشغيل التلقائي الذكي: الطابعة المحددة كافتراضي -> أو أول طابعة متاحة
        return printers.FirstOrDefault(p => p.IsDefault) ?? printers[0];
    }

    // ================= مولدات رسائل الحالة العربية التفصيلية (Status Explainer) =================

    private static string BuildJobArabicStatusText(PrintSystemJobInfo job, PrintQueue q, PrintJobStatus status)
    {
        // The first matching check wins, so the order sets the priority. For example, a paused job
        // on a queue that is out of paper reports the paper-out text, not the paused text.
        if (job.IsPaperOut || q.IsOutOfPaper)
            return $"⚠️ بالانتظار — نفاد الورق في الطابعة";

        if (q.IsPaperJammed)
            return $"⚠️ بالانتظار — انحشار ورق في الطابعة";

        if (q.IsDoorOpened)
            return $"⚠️ بالانتظار — غطاء الطابعة مفتوح";

        if (job.IsOffline || q.IsOffline || q.IsNotAvailable)
            return $"⚠️ بالانتظار — الطابعة غير متصلة أو مغلقة";

        if (job.IsUserInterventionRequired)
            return $"⚠️ بالانتظار — يرجى فحص الطابعة";

        // The job status captured by the caller is checked for the Error flag alongside the job
        // and queue error properties.
        if (job.IsInError || q.IsInError || status.HasFlag(PrintJobStatus.Error))
            return "❌ متوقفة — تنبيه في الطابعة";

        if (job.IsBlocked) return "⚠️ بالانتظار خلف مستند سابق";

        if (job.IsPaused || q.IsPaused) return "⏸️ متوقفة مؤقتاً";

        if (job.IsPrinting) return "🖨️ جاري الطباعة الآن...";

        if (job.IsSpooling) return "⏳ جاري تجهيز المستند للطباعة...";

        // This is reached when no fault, block, pause, printing or spooling flag is set.
        return "⏳ بالانتظار في الطابعة";
    }

    private static string BuildArabicStatusText(PrintQueue q, int jobs)
    {
        // The suffix carries the waiting-job count: jobs 3 adds the count 3, and jobs 0 adds
        // nothing.
        string queueSuffix = jobs > 0 ? $" (بالانتظار: {jobs} مستند)" : "";

        // As in the job text, the first matching condition wins: a queue that is both jammed and
        // offline reports the jam.
        if (q.IsPaperJammed)
            return $"انحشار ورق — المستندات محفوظة لحين إزالة الورق العالق{queueSuffix}";

        if (q.IsOutOfPaper)
            return $"نفاد الورق — المستندات محفوظة لحين وضع الورق{queueSuffix}";

        if (q.IsDoorOpened)
            return $"غطاء الطابعة مفتوح — بانتظار الإغلاق{queueSuffix}";

        if (q.IsOffline || q.IsNotAvailable)
            return $"غير متصلة حالياً — ستُطبع المستندات تلقائياً عند تشغيلها{queueSuffix}";

        if (q.IsInError)
            return $"تنبيه في الطابعة — المستندات محفوظة لحين الفحص{queueSuffix}";

        // Printing or busy is checked only after every fault and offline case, so a faulted queue
        // never shows as printing.
        if (q.IsPrinting || q.IsBusy)
            return $"جاري الطباعة الآن...{queueSuffix}";

        if (q.IsPaused)
            return $"متوقفة مؤقتاً{queueSuffix}";

        return $"جاهزة ومتصلة ✓{queueSuffix}";
    }

    // ================= مساعدات القراءة الآمنة =================

    private static string? SafeRead(Func<string?> getter)
    {
        // Any exception thrown inside the getter, including from formatting done in the lambda,
        // becomes null.
        try { return getter(); }
        catch { return null; }
    }

    /// <summary>
    /// The caller chooses the fallback: 0 for job counts and ids, and 1 for page counts.
    /// </summary>
    private static int SafeReadValue(Func<int> getter, int fallback)
    {
        try { return getter(); }
        catch { return fallback; }
    }
}
