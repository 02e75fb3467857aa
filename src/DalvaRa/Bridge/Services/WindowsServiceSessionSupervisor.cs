using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalvaRa.Bridge.Services;

/// <summary>
/// يعمل داخل خدمة Windows ويُبقي أيقونة الطباعة تعمل في جلسة المستخدم النشطة،
/// إلا إذا أوقفها المستخدم بنفسه منذ آخر تشغيل للكمبيوتر.
/// </summary>
public sealed class WindowsServiceSessionSupervisor : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger<WindowsServiceSessionSupervisor> _logger;

    public WindowsServiceSessionSupervisor(ILogger<WindowsServiceSessionSupervisor> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!WindowsServiceSessionLauncher.HasUserExitedTrayForCurrentBoot() &&
                    WindowsServiceSessionLauncher.LaunchTrayInActiveSessionIfMissing())
                {
                    _logger.LogInformation("Started the tray app in the active user session.");
                }
            }
            catch (Exception ex)
            {
                // A failed check is tried again on the next round.
                _logger.LogWarning(ex, "Could not check or start the tray app in the user session.");
            }

            await Task.Delay(CheckInterval, stoppingToken);
        }
    }
}
