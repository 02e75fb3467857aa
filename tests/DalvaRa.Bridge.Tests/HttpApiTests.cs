/*
 * Checks the bridge's HTTP API against the one headless bridge that BridgeFixture starts for this
 * class. The job log is shared and the tests run one at a time, so tests that count jobs first
 * call ClearAsync and then print a known set. FailingJob aims a job at a printer name that is not
 * installed, so the job is recorded with a failure. Each test then reads state back through the
 * GET endpoints and compares ids, counts and order. The printer names asserted here are the queues
 * these tests expect on the machine: Thermal80 as the default, Microsoft_Print_to_PDF and Office.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalvaRa.Bridge.Tests;

/// <summary>
/// xUnit creates the fixture once for the class and passes the same instance to every test's
/// constructor.
/// </summary>
public sealed class HttpApiTests(BridgeFixture fixture) : IClassFixture<BridgeFixture>
{
    private BridgeProcess Bridge => fixture.Bridge;

    /// <summary>
    /// The cast throws if "jobs" is missing or is not an array, which fails the calling test.
    /// </summary>
    private async Task<JsonArray> RecentJobsAsync() => (JsonArray)(await Bridge.GetAsync("/api/bridge/recent-jobs"))["jobs"]!;

    private async Task ClearAsync() => Assert.Equal(HttpStatusCode.OK, (await Bridge.PostAsync("/api/bridge/clear-jobs", "")).Status);

    /// <summary>
    /// The title "مستند {id}" is what StatusPage looks for in the HTML, and NoSuchPrinter is what
    /// makes the job fail.
    /// </summary>
    private static object FailingJob(string id) => new { jobId = id, jobTitle = $"مستند {id}", printerName = "NoSuchPrinter", html = "<p>x</p>" };

    [Fact]
    public async Task StatusPage_ListsFailedJobsWithRetryButtonsRecentJobsAndPrinters()
    {
        await ClearAsync();
        // The apostrophe in O'Brien-2 makes the page escape the id twice, once as HTML and once
        // inside a JavaScript string.
        await Bridge.PrintAsync(FailingJob("page-1"), FailingJob("O'Brien-2"));

        using var client = new HttpClient();
        using var response = await client.GetAsync(Bridge.BaseUrl + "/");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        // The heading's count includes both failed jobs, so (2).
        Assert.Contains("العمليات المعلقة والمتعثرة (2)", html);
        // The browser decodes each onclick attribute first; the script left must pass the job's own
        // id, once in the pending list and once in the last jobs.
        var retriedIds = Regex.Matches(html, @"onclick=""([^""]*)""")
            .Select(m => Regex.Match(WebUtility.HtmlDecode(m.Groups[1].Value), @"^retryJob\('((?:[^'\\]|\\.)*)'\)$"))
            .Select(m => Regex.Unescape(m.Groups[1].Value));
        // O'Brien-2 comes before page-1 because it was printed second, and the pair appears twice.
        // An onclick that does not match the retryJob pattern yields an empty id, which breaks
        // this equality.
        Assert.Equal(["O'Brien-2", "page-1", "O'Brien-2", "page-1"], retriedIds);
        Assert.Contains("مستند page-1", html);
        Assert.Contains("Thermal80", html);
        Assert.Contains("Microsoft_Print_to_PDF", html);
    }

    [Fact]
    public async Task Status_ReportsOnlineWithTheStoreAndItsCounts()
    {
        await ClearAsync();
        await Bridge.PrintAsync(FailingJob("status-1"), new { jobId = "status-2", printerName = "Office", html = "<p>ok</p>" });

        var status = await Bridge.GetAsync("/api/bridge/status");

        Assert.Equal("online", (string?)status["status"]);
        Assert.Equal("Thermal80", (string?)status["defaultPrinter"]);
        // Three queues, the same three that the Printers test lists.
        Assert.Equal(3, (int)status["installedPrintersCount"]!);
        Assert.EndsWith("routing-config.json", (string?)status["configFilePath"]);
        // Both jobs are recorded, but only the one sent to NoSuchPrinter counts as failed.
        Assert.Equal(2, (int)status["recentJobsCount"]!);
        Assert.Equal(1, (int)status["failedJobsCount"]!);
    }

    [Fact]
    public async Task ServiceStatus_DescribesTheServiceAndThisExecutable()
    {
        var service = (await Bridge.GetAsync("/api/bridge/service-status"))["service"]!;

        Assert.False((bool)service["isServiceInstalled"]!);
        Assert.Equal("NotInstalled", (string?)service["serviceState"]);
        Assert.Contains("غير مثبتة", (string?)service["serviceStatusArabic"]);
        // Compared ignoring case, so the reported path may differ from ExePath only in letter
        // case.
        Assert.Equal(BridgeProcess.ExePath, (string?)service["executablePath"], ignoreCase: true);
    }

    [Fact]
    public async Task Printers_ListsTheQueuesDefaultFirstAndMarksOnlyTheFilePrinter()
    {
        var printers = (JsonArray)(await Bridge.GetAsync("/api/bridge/printers"))["printers"]!;

        // The default queue comes first; the other two follow in the order shown.
        Assert.Equal(["Thermal80", "Microsoft_Print_to_PDF", "Office"], printers.Select(p => (string)p!["name"]!));
        Assert.True((bool)printers[0]!["isDefault"]!);
        Assert.Equal([false, true, false], printers.Select(p => (bool)p!["promptsForFile"]!));
    }

    [Fact]
    public async Task PendingJobs_ListsOnlyTheFailedJobsBesideTheSpoolerQueue()
    {
        await ClearAsync();
        await Bridge.PrintAsync(FailingJob("pending-1"), new { jobId = "pending-2", printerName = "Office", html = "<p>ok</p>" });

        var pending = await Bridge.GetAsync("/api/bridge/pending-jobs");

        Assert.Equal(["pending-1"], ((JsonArray)pending["failedJobs"]!).Select(j => (string)j!["jobId"]!));
        Assert.IsType<JsonArray>(pending["windowsSpoolerPending"]);
        // The failed job alone makes the count at least 1; spooler entries may raise it, so only a
        // lower bound is asserted.
        Assert.True((int)pending["pendingCount"]! >= 1);
    }

    [Fact]
    public async Task RoutingConfig_IsSavedOnThisMachineAndReadBackAsPosted()
    {
        var config = new JsonObject { ["warehouses"] = new JsonArray(new JsonObject { ["id"] = 7, ["printer"] = "Office" }) };

        // config is cloned because a JsonNode can belong to only one parent, and the original is
        // still needed for the comparison below.
        var (status, saved) = await Bridge.PostAsync("/api/bridge/routing-config", new JsonObject { ["config"] = config.DeepClone() }.ToJsonString());
        var read = await Bridge.GetAsync("/api/bridge/routing-config");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("success", (string?)saved!["status"]);
        Assert.True((bool)read["configExists"]!);
        // DeepEquals compares structure and values, so the config must come back exactly as
        // posted.
        Assert.True(JsonNode.DeepEquals(config, read["config"]));

        // A body without the "config" wrapper is itself the config.
        await Bridge.PostAsync("/api/bridge/routing-config", """{"mode":"direct"}""");
        Assert.Equal("direct", (string?)(await Bridge.GetAsync("/api/bridge/routing-config"))["config"]!["mode"]);
    }

    /// <summary>
    /// Each row gives an endpoint, a bad body and the Arabic message expected in the 400 answer.
    /// The routing config is tried with an empty body, malformed JSON and a literal null; the print
    /// batch is tried with malformed JSON, an empty jobs array and a missing jobs key.
    /// </summary>
    [Theory]
    [InlineData("/api/bridge/routing-config", "", "بيانات إعدادات التوزيع فارغة.")]
    [InlineData("/api/bridge/routing-config", "{not json", "صيغة JSON غير صالحة.")]
    [InlineData("/api/bridge/routing-config", "null", "تعذر قراءة كائن إعدادات التوزيع.")]
    [InlineData("/api/bridge/print-batch", "{not json", "بيانات دفعة الطباعة غير صالحة.")]
    [InlineData("/api/bridge/print-batch", """{"jobs":[]}""", "لا توجد مهام طباعة ضمن الطلب.")]
    [InlineData("/api/bridge/print-batch", "{}", "لا توجد مهام طباعة ضمن الطلب.")]
    public async Task BadBodies_AreAnsweredWithTheirErrors(string path, string body, string message)
    {
        var (status, answer) = await Bridge.PostAsync(path, body);

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(message, (string?)answer!["message"]);
    }

    [Fact]
    public async Task RecentJobs_KeepsTheLast20NewestFirst()
    {
        await ClearAsync();
        // Jobs cap-1 to cap-22 are printed. Only the last 20 are kept, newest first, so the list
        // runs cap-22 down to cap-3; Range(3, 20) yields 3 to 22, reversed.
        await Bridge.PrintAsync(Enumerable.Range(1, 22).Select(i => FailingJob($"cap-{i}")).ToArray());

        var jobs = await RecentJobsAsync();

        Assert.Equal(Enumerable.Range(3, 20).Reverse().Select(i => $"cap-{i}"), jobs.Select(j => (string)j!["jobId"]!));
        // Entries in the list carry no request. Assert.Null also passes when the key is present
        // with a JSON null.
        Assert.Null(jobs[0]!["request"]);
    }

    [Fact]
    public async Task RecordingAJobAgain_CountsTheAttemptAndMovesItToTheFront()
    {
        await ClearAsync();
        await Bridge.PrintAsync(FailingJob("again-1"), FailingJob("again-2"));
        // Printing again-1 a second time is expected to raise its attemptCount to 2 and to move it
        // ahead of again-2.
        await Bridge.PrintAsync(FailingJob("again-1"));

        var jobs = await RecentJobsAsync();

        Assert.Equal(["again-1", "again-2"], jobs.Select(j => (string)j!["jobId"]!));
        Assert.Equal([2, 1], jobs.Select(j => (int)j!["attemptCount"]!));
    }

    [Fact]
    public async Task RetryJob_AnswersNotFoundForAnUnknownId()
    {
        // An unknown id gives 404, and the body still carries found: false.
        var (status, answer) = await Bridge.PostAsync("/api/bridge/retry-job/no-such-job", "{}");

        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.False((bool)answer!["found"]!);
    }

    [Fact]
    public async Task ClearJobs_EmptiesTheRecentAndFailedLists()
    {
        // No clear runs first, so this test also covers emptying a log that held earlier tests'
        // jobs.
        await Bridge.PrintAsync(FailingJob("clear-1"));

        await ClearAsync();

        Assert.Empty(await RecentJobsAsync());
        Assert.Empty((JsonArray)(await Bridge.GetAsync("/api/bridge/pending-jobs"))["failedJobs"]!);
    }

    [Fact]
    public async Task ReleasePort_StopsAHeadlessBridge()
    {
        // This bridge is the test's own, because it is stopped here and the fixture's bridge must
        // stay up for the other tests.
        using var bridge = await BridgeProcess.StartHeadlessAsync();

        var (_, answer) = await bridge.PostAsync("/api/bridge/release-port-for-service", "");

        Assert.True((bool)answer!["released"]!);
        // The port counts as released once the status probe fails, by refusal or by timeout.
        await BridgeProcess.WaitUntilAsync(async () => !await BridgeProcess.IsServingAsync(bridge.BaseUrl), 30, "the port was not released");
    }

    [Fact]
    public async Task Cors_AllowsAnyOriginAndAnswersThePrivateNetworkPreflight()
    {
        using var client = new HttpClient();
        // Sends an OPTIONS preflight for a POST from an arbitrary origin, optionally asking for
        // private-network access.
        async Task<HttpResponseMessage> PreflightAsync(bool privateNetwork)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, Bridge.BaseUrl + "/api/bridge/print-batch");
            request.Headers.Add("Origin", "https://app.example.com");
            request.Headers.Add("Access-Control-Request-Method", "POST");
            if (privateNetwork)
            {
                request.Headers.Add("Access-Control-Request-Private-Network", "true");
            }

            return await client.SendAsync(request);
        }

        using var withPrivateNetwork = await PreflightAsync(true);
        using var plain = await PreflightAsync(false);

        Assert.Equal(HttpStatusCode.NoContent, withPrivateNetwork.StatusCode);
        Assert.Equal("*", withPrivateNetwork.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", withPrivateNetwork.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        // The private-network header is expected only when the preflight asked for it.
        Assert.False(plain.Headers.Contains("Access-Control-Allow-Private-Network"));
    }

    [Fact]
    public async Task JobLog_IsSharedWithEveryBridgeProcess()
    {
        await ClearAsync();
        // The second bridge listens on a different free port but writes the same job log as the
        // fixture's bridge.
        using var second = await BridgeProcess.StartHeadlessAsync();

        await Bridge.PrintAsync(FailingJob("shared-1"));
        await second.PrintAsync(FailingJob("shared-2"));

        // The job printed through the second bridge shows up first in the first bridge's list.
        Assert.Equal(["shared-2", "shared-1"], (await RecentJobsAsync()).Select(j => (string)j!["jobId"]!));
        // The retry goes through the other process. Only the 200 is asserted: retrying at
        // NoSuchPrinter again answers 200 with an error status, as the RetryJob test in
        // PrintingTests shows.
        var (status, _) = await second.PostAsync("/api/bridge/retry-job/shared-1", "{}");
        Assert.Equal(HttpStatusCode.OK, status);
    }
}
