// Stand-in for the WebView2 WinForms control (renderer stand-in, see the README): it hosts the
// stand-in CoreWebView2 and draws nothing itself.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 = new CoreWebView2(environment);
        return Task.CompletedTask;
    }
}
