// Stand-in for the WebView2 core types (renderer stand-in, see the README). It loads local
// documents, lays out their text with System.Drawing, saves that as a PDF and sends the PDF to a
// Windows printer as a RAW spooler job. It runs no script and applies no CSS.
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PrintStatus
{
    Succeeded,
    PrinterUnavailable,
    OtherError
}

public enum CoreWebView2PrintOrientation
{
    Portrait,
    Landscape
}

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
    }

    public string? AdditionalBrowserArguments { get; }
}

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder)
    {
        UserDataFolder = userDataFolder;
    }

    public string UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var folder = userDataFolder ?? Path.Combine(AppContext.BaseDirectory, "WebView2Data");
        Directory.CreateDirectory(folder);
        return Task.FromResult(new CoreWebView2Environment(folder));
    }

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public class CoreWebView2PrintSettings
{
    public string? PrinterName { get; set; }
    public int Copies { get; set; } = 1;
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public bool ShouldPrintSelectionOnly { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
}

public class CoreWebView2Settings
{
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
    {
        IsSuccess = isSuccess;
    }

    public bool IsSuccess { get; }
}

public class CoreWebView2
{
    private string _documentText = "";

    internal CoreWebView2(CoreWebView2Environment environment)
    {
        Environment = environment;
    }

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>
    /// Loads a file URI and raises NavigationCompleted; IsSuccess tells whether it could be read.
    /// </summary>
    public void Navigate(string uri)
    {
        bool isSuccess;
        try
        {
            _documentText = ExtractText(File.ReadAllText(new Uri(uri).LocalPath));
            isSuccess = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException)
        {
            _documentText = "";
            isSuccess = false;
        }

        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
    }

    /// <summary>
    /// There is no script engine: the result is always the JSON "null".
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
    {
        var text = _documentText;
        return Task.Run(() =>
        {
            try
            {
                File.WriteAllBytes(resultFilePath, TextPdfRenderer.Render(text, printSettings));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        });
    }

    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
        var text = _documentText;
        return Task.Run(() => RawSpoolerJob.Send(
            printSettings.PrinterName ?? "", TextPdfRenderer.Render(text, printSettings), printSettings.Copies));
    }

    /// <summary>
    /// The visible text of an HTML document: head, styles and scripts dropped, block ends as line
    /// breaks, tags removed and entities decoded.
    /// </summary>
    private static string ExtractText(string html)
    {
        var text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|li|h[1-6]|table|section)\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</t[dh]\s*>", "  ", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        var lines = text.Split('\n').Select(l => Regex.Replace(l, @"[ \t\r]+", " ").Trim()).Where(l => l.Length > 0);
        return string.Join("\n", lines);
    }
}
