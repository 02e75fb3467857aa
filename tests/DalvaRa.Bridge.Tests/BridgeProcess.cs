/*
 * Runs the published bridge executable as a child process and gives tests small HTTP helpers
 * against it. A server instance is started with StartAsync, which returns only after the status
 * endpoint answers with a success code; a one-shot run goes through RunAsync, which waits for the
 * exit and collects standard output. GetAsync, PostAsync and PrintAsync all build URLs from the
 * instance's BaseUrl and share one static HttpClient. The readiness probe uses its own client with
 * a 3-second timeout, so one stalled attempt does not eat the 90-second wait. Dispose kills the
 * whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DalvaRa.Bridge.Tests;

/// <summary>
/// The published DalvaRa.Bridge.exe (out/app, beside out/tests), started as a user starts it.
/// </summary>
public sealed class BridgeProcess : IDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:9156";

    /// <summary>
    /// Resolved against the test assembly's folder, so a test build in out/tests finds the program
    /// at out/app/DalvaRa.Bridge.exe.
    /// </summary>
    public static readonly string ExePath =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "app", "DalvaRa.Bridge.exe"));

    /// <summary>
    /// Shared by every instance; a request slower than 60 seconds fails with a
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Process _process;

    private BridgeProcess(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public bool HasExited => _process.HasExited;

    /// <summary>
    /// "--headless --urls" on a free port, as a web page's bridge.
    /// </summary>
    public static Task<BridgeProcess> StartHeadlessAsync()
    {
        // Binding port 0 makes the OS choose a free loopback port. The listener is stopped before
        // the bridge starts so that the bridge can bind that same port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return StartAsync(baseUrl, "--headless", "--urls", baseUrl);
    }

    /// <summary>
    /// Starts the program with the given arguments and waits until a bridge answers at baseUrl.
    /// </summary>
    public static async Task<BridgeProcess> StartAsync(string baseUrl, params string[] args)
    {
        var bridge = new BridgeProcess(Start(args), baseUrl);
        // The process is wrapped before the wait, but if the bridge never answers the assertion
        // throws and the wrapper is not returned to the caller.
        await WaitUntilAsync(() => IsServingAsync(baseUrl), 90, $"the bridge at {baseUrl} did not answer");
        return bridge;
    }

    public static Process Start(params string[] args)
    {
        var startInfo = new ProcessStartInfo(ExePath, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var process = Process.Start(startInfo)!;
        // Logs are drained so a full pipe never blocks the program.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Runs the program to its end and returns its exit code and standard output.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        // Only standard output is redirected here, decoded as UTF-8 so that Arabic text reaches
        // the test intact.
        var startInfo = new ProcessStartInfo(ExePath, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(startInfo)!;
        // Reading starts before the wait for exit, so the pipe is emptied while the program runs
        // and a large output cannot stall it.
        var output = process.StandardOutput.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // A run longer than two minutes throws OperationCanceledException to the test instead of
        // returning an exit code.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output);
    }

    /// <summary>
    /// Returns true only for a 2xx answer from the status endpoint. A refused connection or the
    /// 3-second timeout gives false, and any other exception reaches the caller.
    /// </summary>
    public static async Task<bool> IsServingAsync(string baseUrl)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var response = await client.GetAsync(baseUrl + "/api/bridge/status");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds, string failure)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is tested before any pause, so a condition that already holds returns at
        // once. The deadline is checked only after a false result, and each retry follows a 500 ms
        // delay, so failure is reported only once the deadline has passed.
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, failure);
            await Task.Delay(500);
        }
    }

    public async Task<JsonNode> GetAsync(string path)
    {
        var json = await Http.GetStringAsync(BaseUrl + path);
        return JsonNode.Parse(json)!;
    }

    public async Task<(HttpStatusCode Status, JsonNode? Body)> PostAsync(string path, string body)
    {
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(BaseUrl + path, content);
        var json = await response.Content.ReadAsStringAsync();
        // An empty answer body, such as a 204, gives a null Body instead of a parse error.
        return (response.StatusCode, string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json));
    }

    public async Task<JsonNode> PrintAsync(params object[] jobs)
    {
        // The job objects are serialized as an array under "jobs". The 200 check runs before the
        // body is returned, so a batch the bridge rejects fails the test here.
        var (status, body) = await PostAsync("/api/bridge/print-batch", new JsonObject
        {
            ["jobs"] = System.Text.Json.JsonSerializer.SerializeToNode(jobs)
        }.ToJsonString());
        Assert.Equal(HttpStatusCode.OK, status);
        return body!;
    }

    public void Dispose()
    {
        try
        {
            // Kill throws InvalidOperationException when the process has already ended, which the
            // catch absorbs. The wait is capped at 10 seconds, and Dispose runs either way.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10000);
        }
        catch (InvalidOperationException)
        {
            // Already ended.
        }

        _process.Dispose();
    }
}
