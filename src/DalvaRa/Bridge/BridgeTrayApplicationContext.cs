namespace DalvaRa.Bridge;

/// <summary>
/// سياق تشغيل واجهة سطح المكتب: يفتح لوحة المتابعة مع أيقونتها بجانب الساعة، وينهي خيط الواجهة عند الخروج الفعلي.
/// </summary>
public sealed class BridgeTrayApplicationContext : ApplicationContext
{
    private readonly BridgeMainForm _form;

    public BridgeTrayApplicationContext(
        string serviceBaseUrl,
        bool startMinimized,
        Func<Task> stopBridgeHost,
        Func<Task> startBridgeHostIfNeeded,
        Func<bool> isServiceHostRunning,
        EventWaitHandle showWindowSignal)
    {
        _form = new BridgeMainForm(
            serviceBaseUrl,
            startMinimized,
            stopInProcessHostCallback: stopBridgeHost,
            restartInProcessHostCallback: startBridgeHostIfNeeded,
            isHostingInProcessCallback: isServiceHostRunning,
            showWindowSignal: showWindowSignal,
            onRealExit: ExitThread);

        // The form is not the MainForm, so Application.Run does not show it when starting in the tray.
        if (!startMinimized)
        {
            _form.Show();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _form.Dispose();
        }

        base.Dispose(disposing);
    }
}
