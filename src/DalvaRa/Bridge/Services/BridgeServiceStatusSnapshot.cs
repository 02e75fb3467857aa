namespace DalvaRa.Bridge.Services;

/// <summary>
/// لقطة كاملة لحالة الخدمة وإعدادات تشغيلها.
/// </summary>
public sealed record BridgeServiceStatusSnapshot(
    bool IsRunningAsWindowsService,
    bool IsServiceInstalled,
    string ServiceState,
    string ServiceStartType,
    string ServiceStatusArabic,
    bool IsAutoStartEnabled,
    string ExecutablePath,
    bool HasCustomIcon,
    string ExpectedCustomIconPath
);
