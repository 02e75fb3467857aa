/*
 * Sends print jobs through the shared headless bridge and checks what happens on each of the test
 * machine's queues. Jobs for Thermal80 go through CUPS, and cups-pdf writes them as files in ~/PDF
 * of the Linux user, found through WINEHOMEDIR. Microsoft_Print_to_PDF is saved silently as a PDF
 * whose page size MediaBox reads back in points. A job for an unknown printer fails and stays in
 * the pending list until a retry succeeds.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalvaRa.Bridge.Tests;

public sealed class PrintingTests(BridgeFixture fixture) : IClassFixture<BridgeFixture>
{
    private BridgeProcess Bridge => fixture.Bridge;

    /// <summary>
    /// The page size of a PDF that the bridge saved, in points.
    /// </summary>
    private static (double Width, double Height) MediaBox(string pdfPath)
    {
        // Reads the first "/MediaBox [0 0 w h]" in the file. The numbers are parsed with the
        // invariant culture because the PDF writes them with a dot.
        var match = Regex.Match(File.ReadAllText(pdfPath), @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
        Assert.True(match.Success, $"no page size in {pdfPath}");
        return (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Where cups-pdf writes the Thermal80 queue's output: ~/PDF of the Linux user.
    /// </summary>
    private static string CupsPdfFolder =>
        Path.Combine(Environment.GetEnvironmentVariable("WINEHOMEDIR")!.Replace(@"\??\", ""), "PDF");

    [Fact]
    public async Task PrintBatch_PrintsSavesAndFailsEachJobByItsPrinter()
    {
        await Bridge.PostAsync("/api/bridge/clear-jobs", "");
        // The folder may already hold output from earlier runs, so the test counts files before
        // printing and later checks the growth.
        var printedBefore = Directory.Exists(CupsPdfFolder) ? Directory.GetFiles(CupsPdfFolder).Length : 0;

        // The five jobs are a two-copy thermal job, an A4 landscape job for the file printer, a
        // job with no printer, a printer name with spaces and the wrong case, and an unknown
        // printer.
        var batch = await Bridge.PrintAsync(
            new { jobId = "b-thermal", jobTitle = "فاتورة ١", printerName = "Thermal80", pageSize = "Thermal80", copies = 2, html = "<h1>فاتورة</h1>" },
            new { jobId = "b-file", jobTitle = "إذن تسليم", printerName = "Microsoft_Print_to_PDF", pageSize = "A4", orientation = "landscape", html = "<p>إذن</p>" },
            new { jobId = "b-default", html = "<p>default</p>" },
            new { jobId = "b-trimmed", printerName = "  office ", html = "<p>office</p>" },
            new { jobId = "b-missing", printerName = "NoSuchPrinter", html = "<p>x</p>" });
        var results = (JsonArray)batch["results"]!;

        // Four of the five jobs reach the spooler, so the batch is partial rather than a success
        // or an error.
        Assert.Equal("partial", (string?)batch["status"]);
        Assert.Equal(4, (int)batch["acceptedBySpooler"]!);
        Assert.Equal(
            ["QUEUED_AND_PRINTING", "SAVED_SILENT_PDF", "QUEUED_AND_PRINTING", "QUEUED_AND_PRINTING", "PRINTER_NOT_FOUND"],
            results.Select(r => (string)r!["spoolerStatus"]!));
        // The job with no printer goes to the default, Thermal80. The name "  office " is trimmed
        // and matched to Office regardless of case.
        Assert.Equal(["Thermal80", "Microsoft_Print_to_PDF", "Thermal80", "Office", "NoSuchPrinter"], results.Select(r => (string)r!["printerName"]!));

        var savedPdf = (string)results[1]!["savedPdfPath"]!;
        Assert.StartsWith((string)(await Bridge.GetAsync("/api/bridge/status"))["pdfSpoolFolder"]!, savedPdf);
        Assert.StartsWith("%PDF-", File.ReadAllText(savedPdf));
        // A4 landscape is 297 × 210 mm. At 72/25.4 points per millimetre, 297 mm gives 841.89 and
        // 210 mm gives 595.28, written as 841.9 × 595.3.
        Assert.Equal((841.9, 595.3), MediaBox(savedPdf));

        // One outcome is recorded per job, and the failed one waits in the pending list.
        var recent = (JsonArray)(await Bridge.GetAsync("/api/bridge/recent-jobs"))["jobs"]!;
        // One entry per job, newest first, so the order is the reverse of the batch.
        Assert.Equal(["b-missing", "b-trimmed", "b-default", "b-file", "b-thermal"], recent.Select(j => (string)j!["jobId"]!));
        var failed = (JsonArray)(await Bridge.GetAsync("/api/bridge/pending-jobs"))["failedJobs"]!;
        Assert.Equal(["b-missing"], failed.Select(j => (string)j!["jobId"]!));

        // Two copies of the thermal job and the default printer's job come out of CUPS as PDFs.
        await BridgeProcess.WaitUntilAsync(
            () => Task.FromResult(Directory.Exists(CupsPdfFolder) && Directory.GetFiles(CupsPdfFolder).Length >= printedBefore + 3),
            60, "CUPS did not print the jobs sent to Thermal80");
    }

    /// <summary>
    /// Letter is 612 × 792 pt, and landscape swaps it to 792 × 612. Thermal80 in landscape keeps
    /// its 226.8-point width (80 mm) and is not swapped. A 20 × 2000 mm custom page is expected at
    /// 113.4 × 3401.57 pt, which is 40 × 1200 mm, not the size requested. B5 is expected at A4's
    /// 595.3 × 841.9.
    /// </summary>
    [Theory]
    [InlineData("A5", "portrait", null, null, 419.54, 595.3)]
    [InlineData("Letter", "landscape", null, null, 792, 612)]
    [InlineData("Thermal80", "landscape", null, null, 226.8, 841.9)]
    [InlineData("Custom", "portrait", 20.0, 2000.0, 113.4, 3401.57)]
    [InlineData("B5", "portrait", null, null, 595.3, 841.9)]
    public async Task SavedPdf_FollowsPageSizeAndOrientation(string pageSize, string orientation, double? widthMm, double? heightMm, double width, double height)
    {
        // For the named sizes the custom width and height are sent as JSON nulls.
        var batch = await Bridge.PrintAsync(new
        {
            jobId = $"size-{pageSize}",
            printerName = "Microsoft_Print_to_PDF",
            pageSize,
            orientation,
            customWidthMm = widthMm,
            customHeightMm = heightMm,
            html = "<p>مقاس الورق</p>"
        });

        // The tuples are compared exactly, so the PDF must contain these exact figures.
        Assert.Equal((width, height), MediaBox((string)batch["results"]![0]!["savedPdfPath"]!));
    }

    [Fact]
    public async Task RetryJob_PrintsAFailedJobAgainOnAnotherPrinter()
    {
        await Bridge.PrintAsync(new { jobId = "retry-1", jobTitle = "مستند متعثر", printerName = "NoSuchPrinter", copies = 3, html = "<p>retry</p>" });

        // An empty body retries at the job's own missing printer. The answer is still 200, but its
        // status is error.
        var (sameStatus, same) = await Bridge.PostAsync("/api/bridge/retry-job/retry-1", "{}");
        // printerName in the body sends the retry to another queue.
        var (status, answer) = await Bridge.PostAsync("/api/bridge/retry-job/retry-1", """{"printerName":"Office"}""");

        Assert.Equal(HttpStatusCode.OK, sameStatus);
        Assert.Equal("error", (string?)same!["status"]);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("success", (string?)answer!["status"]);
        Assert.True((bool)answer["outcome"]!["acceptedBySpooler"]!);
        Assert.Equal("Office", (string?)answer["job"]!["targetPrinter"]);
        // Three attempts in all: the first print and two retries. The copy count from the first
        // request is kept.
        Assert.Equal(3, (int)answer["job"]!["attemptCount"]!);
        Assert.Equal(3, (int)answer["job"]!["copies"]!);
        var failed = (JsonArray)(await Bridge.GetAsync("/api/bridge/pending-jobs"))["failedJobs"]!;
        // A retry that reaches the spooler takes the job out of the failed list.
        Assert.DoesNotContain(failed, j => (string?)j!["jobId"] == "retry-1");
    }
}
