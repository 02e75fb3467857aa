using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// سجل عملية طباعة كما يظهر في واجهة الجسر ولوحة المتابعة.
/// </summary>
public sealed record LoggedBridgePrintJob(
    string JobId,
    string JobTitle,
    string TargetPrinter,
    string? RequestedPrinter,
    int Copies,
    string TimestampLocal,
    int AttemptCount,
    bool AcceptedBySpooler,
    string SpoolerStatus,
    string? Error);

/// <summary>
/// يحفظ إعدادات التوزيع وسجل آخر عمليات الطباعة في مجلد بيانات المستخدم على هذا الجهاز.
/// </summary>
public sealed class LocalRoutingConfigStore
{
    public const int MaxRecentJobs = 20;

    /// <summary>
    /// Each log entry keeps the request it printed, so retry-job can print it again; only Job is
    /// handed to the API.
    /// </summary>
    private sealed record JobLogEntry(LoggedBridgePrintJob Job, SilentPrintJobRequest Request);

    private readonly string _jobLogPath;

    public LocalRoutingConfigStore()
    {
        AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaRa.Bridge");
        ConfigFilePath = Path.Combine(AppDataFolder, "routing-config.json");
        PdfSpoolFolder = Path.Combine(AppDataFolder, "PdfSpool");
        WebView2DataFolder = Path.Combine(AppDataFolder, "WebView2");
        _jobLogPath = Path.Combine(AppDataFolder, "recent-jobs.json");

        Directory.CreateDirectory(PdfSpoolFolder);
        Directory.CreateDirectory(WebView2DataFolder);
    }

    public string AppDataFolder { get; }
    public string ConfigFilePath { get; }
    public string PdfSpoolFolder { get; }
    public string WebView2DataFolder { get; }

    public async Task<JsonObject?> LoadRoutingConfigAsync(CancellationToken ct)
    {
        if (!File.Exists(ConfigFilePath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(ConfigFilePath, ct);
        return JsonNode.Parse(json) as JsonObject;
    }

    public Task SaveRoutingConfigAsync(JsonObject config, CancellationToken ct) =>
        File.WriteAllTextAsync(ConfigFilePath, config.ToJsonString(), ct);

    public void RecordOrUpdateJob(SilentPrintJobRequest request, SilentPrintJobOutcome outcome)
    {
        UpdateJobLog(entries =>
        {
            var previous = entries.FindIndex(e => e.Job.JobId == outcome.JobId);
            var attempts = previous >= 0 ? entries[previous].Job.AttemptCount + 1 : 1;
            if (previous >= 0)
            {
                entries.RemoveAt(previous);
            }

            var job = new LoggedBridgePrintJob(
                outcome.JobId,
                outcome.JobTitle,
                outcome.PrinterName,
                request.PrinterName,
                request.Copies,
                DateTime.Now.ToString("HH:mm:ss"),
                attempts,
                outcome.AcceptedBySpooler,
                outcome.SpoolerStatus,
                outcome.Error);

            entries.Insert(0, new JobLogEntry(job, request));
            if (entries.Count > MaxRecentJobs)
            {
                entries.RemoveRange(MaxRecentJobs, entries.Count - MaxRecentJobs);
            }
        });
    }

    public IReadOnlyList<LoggedBridgePrintJob> GetRecentJobs() =>
        UpdateJobLog(null).Select(e => e.Job).ToList();

    public IReadOnlyList<LoggedBridgePrintJob> GetFailedJobs() =>
        GetRecentJobs().Where(j => !j.AcceptedBySpooler).ToList();

    public bool TryGetJobPayload(string jobId, out SilentPrintJobRequest? request, out LoggedBridgePrintJob? record)
    {
        var entry = UpdateJobLog(null).FirstOrDefault(e => e.Job.JobId == jobId);
        request = entry?.Request;
        record = entry?.Job;
        return entry is not null;
    }

    public void ClearRecentJobs() => UpdateJobLog(entries => entries.Clear());

    /// <summary>
    /// Reads the log and, when change is given, writes it back while the file is held open with no
    /// sharing, so two bridge processes never interleave their updates.
    /// </summary>
    private List<JobLogEntry> UpdateJobLog(Action<List<JobLogEntry>>? change)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var file = new FileStream(_jobLogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var entries = file.Length == 0
                    ? new List<JobLogEntry>()
                    : JsonSerializer.Deserialize<List<JobLogEntry>>(file) ?? new List<JobLogEntry>();
                if (change is not null)
                {
                    change(entries);
                    file.SetLength(0);
                    JsonSerializer.Serialize(file, entries);
                }

                return entries;
            }
            catch (IOException) when (attempt < 50)
            {
                // Another bridge process holds the log; it is released within milliseconds.
                Thread.Sleep(20);
            }
        }
    }
}
