// Part of the WebView2 stand-in (see the README): hands a finished PDF to the Windows spooler as
// RAW jobs through winspool.drv, one job per copy.
using System.Runtime.InteropServices;

namespace Microsoft.Web.WebView2.Core;

internal static class RawSpoolerJob
{
    public static CoreWebView2PrintStatus Send(string printerName, byte[] document, int copies)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            return CoreWebView2PrintStatus.PrinterUnavailable;
        }

        try
        {
            var docInfo = new DocInfo { pDocName = "DalvaRa.Bridge", pDatatype = "RAW" };
            for (var copy = 0; copy < Math.Max(1, copies); copy++)
            {
                if (StartDocPrinter(printer, 1, ref docInfo) == 0)
                {
                    return CoreWebView2PrintStatus.OtherError;
                }

                var written = WritePrinter(printer, document, document.Length, out var count) && count == document.Length;
                if (!EndDocPrinter(printer) || !written)
                {
                    return CoreWebView2PrintStatus.OtherError;
                }
            }

            return CoreWebView2PrintStatus.Succeeded;
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] buffer, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
