/*
 * Immutable records pair a silent print request (printer, copies, page layout, HTML and CSS) with
 * its result from the spooler.
 */
namespace DalvaRa.Bridge.Services;

public sealed record SilentPrintJobRequest(
    string JobId,
    string JobTitle,
    string PrinterName,
    int Copies,
    string PageSize,
    string Orientation,
    double? CustomWidthMm,
    double? CustomHeightMm,
    string Html,
    string Css);

/// <summary>
/// SavedPdfPath and Error default to null, so callers may omit them.
/// </summary>
public sealed record SilentPrintJobOutcome(
    string JobId,
    string JobTitle,
    string PrinterName,
    bool AcceptedBySpooler,
    string SpoolerStatus,
    string? SavedPdfPath = null,
    string? Error = null);
