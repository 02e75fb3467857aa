/*
 * Builds a right-to-left Windows Forms dashboard that polls a local print bridge over HTTP and
 * lets the user retry failed print jobs, send them to another printer, and manage automatic
 * start-up. Every 2.5 seconds, and after job and service actions, RefreshDashboardSnapshotAsync
 * reads the Windows service snapshot and then the status, printers, pending-jobs and recent-jobs
 * endpoints. The Populate methods then redraw the KPI cards, tab titles, grids and tray icon from
 * the returned JSON. The _isRefreshing flag keeps refreshes from overlapping. The printer names
 * and data folder that a refresh caches feed the alternative-printer dialog and the open-folder
 * action. A user close is turned into hiding to the tray unless _allowRealExit is set, and a
 * background thread waits on an optional event handle so another process can bring the window
 * back.
 */
using System.Drawing;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using DalvaRa.Bridge.Services;

namespace DalvaRa.Bridge;

/// <summary>
/// Sealed form that owns the tray icon, poll timer and HTTP client for its lifetime. When a close
/// is let through, OnFormClosing stops the timer and disposes the tray icon.
/// </summary>
public sealed class BridgeMainForm : Form
{
    /// <summary>
    /// Base address with any trailing '/' removed in the constructor, so that appending paths such
    /// as '/api/bridge/status' gives a single slash.
    /// </summary>
    private readonly string _bridgeBaseUrl;
    /// <summary>
    /// Optional callbacks for an in-process bridge host. The code compares the hosting callback's
    /// result with true or false, so when that callback is null neither comparison holds: no
    /// restart after a failed call and no stop on exit.
    /// </summary>
    private readonly Func<Task>? _stopInProcessHostCallback;
    private readonly Func<Task>? _restartInProcessHostCallback;
    private readonly Func<bool>? _isHostingInProcessCallback;
    /// <summary>
    /// Optional event handle that another process can set to bring the window back; when it is
    /// null, no listener thread is started.
    /// </summary>
    private readonly EventWaitHandle? _showWindowSignal;
    /// <summary>
    /// Invoked from the tray exit command after the form closes and before this thread's message
    /// loop is ended.
    /// </summary>
    private readonly Action? _onRealExit;
    /// <summary>
    /// One client for all bridge calls. The 8-second timeout bounds each request, so a refresh with
    /// four or five sequential requests (the status call may be repeated after a host restart) can
    /// take up to about 40 seconds; timer ticks in that time are skipped by _isRefreshing.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// This is a WinForms timer, so its ticks run on the UI thread and the refresh code can touch
    /// controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer;
    /// <summary>
    /// Ids of failed jobs already announced with a balloon, compared case-insensitively; the set is
    /// cleared only when the recent-jobs list is cleared.
    /// </summary>
    private readonly HashSet<string> _notifiedFailedJobIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Printer names from the last successful printers fetch, with blank names removed; the
    /// alternative-printer dialog offers exactly these.
    /// </summary>
    private List<string> _cachedPrinterNames = new();
    /// <summary>
    /// Folder derived from the bridge's configFilePath on the last status fetch; it stays empty
    /// until a fetch succeeds.
    /// </summary>
    private string _cachedAppDataFolder = "";

    /// <summary>
    /// Must be set before any close that should really end the form; while it is false, a user
    /// close only hides the window.
    /// </summary>
    private bool _allowRealExit;
    /// <summary>
    /// Re-entrancy guard for RefreshDashboardSnapshotAsync; a call that finds it set returns at
    /// once without refreshing anything.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Limits the legacy-service prompt to once per form lifetime, even if the condition stays true
    /// on later polls.
    /// </summary>
    private bool _promptedLegacyServiceUpgrade;
    /// <summary>
    /// The balloon saying the program keeps running in the tray is shown on the first hide only.
    /// </summary>
    private bool _shownTrayBalloonOnce;

    // UI Components — Header
    private CenteredPillBadge _lblEngineBadge = null!;
    private Label _lblServiceSubStatus = null!;

    // UI Components — KPI Cards
    private Panel _kpiPendingCard = null!;
    private Label _lblKpiPendingValue = null!;
    private Label _lblKpiPendingSub = null!;

    private Label _lblKpiRecentValue = null!;
    private Label _lblKpiRecentSub = null!;

    private Label _lblKpiPrintersValue = null!;
    private Label _lblKpiPrintersSub = null!;

    private Label _lblKpiServiceValue = null!;
    private Label _lblKpiServiceSub = null!;

    // UI Components — Tabs
    private TabControl _tabs = null!;
    private TabPage _tabPending = null!;
    private TabPage _tabRecent = null!;
    private TabPage _tabSystem = null!;

    /// <summary>
    /// PopulatePendingGrids recolours this banner and shows or hides the retry-all button according
    /// to the failed and waiting counts.
    /// </summary>
    private Panel _pendingBannerPanel = null!;
    private Label _lblPendingBanner = null!;
    private CenteredButton _btnRetryAllFailed = null!;
    private DataGridView _gridFailedJobs = null!;
    private DataGridView _gridSpoolerJobs = null!;
    private DataGridView _gridRecentJobs = null!;
    private DataGridView _gridPrinters = null!;
    private Label _lblServiceDetails = null!;
    private CenteredButton _btnInstallService = null!;
    private CenteredButton _btnUninstallService = null!;
    private CheckBox _chkAutoStartTray = null!;
    /// <summary>
    /// Set while UpdateServiceControlsUI writes the checkbox, so the CheckedChanged handler does
    /// not write the same value back through SetUserAutoStart.
    /// </summary>
    private bool _suppressAutoStartEvent;

    /// <summary>
    /// startMinimizedToTray only hides the taskbar button here; this constructor never shows the
    /// form. The order of steps matters: the controls and tray icon exist before the first refresh
    /// writes to them, and the window handle exists before the listener thread can call
    /// BeginInvoke.
    /// </summary>
    public BridgeMainForm(
        string bridgeBaseUrl,
        bool startMinimizedToTray,
        Func<Task>? stopInProcessHostCallback,
        Func<Task>? restartInProcessHostCallback,
        Func<bool>? isHostingInProcessCallback,
        EventWaitHandle? showWindowSignal,
        Action? onRealExit = null)
    {
        _bridgeBaseUrl = bridgeBaseUrl.TrimEnd('/');
        _stopInProcessHostCallback = stopInProcessHostCallback;
        _restartInProcessHostCallback = restartInProcessHostCallback;
        _isHostingInProcessCallback = isHostingInProcessCallback;
        _showWindowSignal = showWindowSignal;
        _onRealExit = onRealExit;

        this.Text = "خدمة طباعة إكسترا — متابعة الطابعات والعمليات";
        this.Icon = BridgeIconProvider.GetAppIcon(false);
        this.RightToLeft = RightToLeft.Yes;
        this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        this.BackColor = Color.FromArgb(241, 245, 249);
        this.Size = new Size(1080, 740);
        this.MinimumSize = new Size(940, 640);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ShowInTaskbar = !startMinimizedToTray;

        BuildLayout();

        _notifyIcon = CreateTrayIcon();

        // Force handle creation NOW so BeginInvoke from the signal listener thread
        // always has a valid target — even when the form starts to tray (ShowInTaskbar=false).
        _ = this.Handle;

        // Polls every 2500 ms. The async lambda makes the tick handler async void, and overlapping
        // ticks are dropped by the _isRefreshing guard rather than queued.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _pollTimer.Tick += async (_, _) => await RefreshDashboardSnapshotAsync();
        _pollTimer.Start();

        // The first refresh is started without being awaited, since a constructor cannot await.
        // The method catches its own errors and shows the offline badge when they occur.
        _ = RefreshDashboardSnapshotAsync();
        StartExternalShowSignalListener();
    }

    /// <summary>
    /// Testing helper: shows the form and saves each tab as a screenshot into outputFolder.
    /// </summary>
    public void ExportPreviewScreenshots(string outputFolder)
    {
        // Stopping the timer keeps polls from changing the grids between captures. The first loop
        // waits for any refresh already in progress, because the guard would otherwise make the
        // next call return at once without loading data.
        _pollTimer.Stop();
        this.Show();
        while (_isRefreshing)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(40);
        }
        // This refresh also resumes on the UI thread, so it is pumped to its end the same way;
        // blocking on it would leave its continuations waiting behind the blocked thread.
        var refresh = RefreshDashboardSnapshotAsync();
        while (!refresh.IsCompleted)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(40);
        }

        // Each tab is selected in turn and saved as tab_1.png, tab_2.png and so on; the three tabs
        // built here give three files.
        for (int i = 0; i < _tabs.TabPages.Count; i++)
        {
            _tabs.SelectedIndex = i;
            this.PerformLayout();
            this.Refresh();
            // Let the newly selected tab paint before it is captured.
            Application.DoEvents();
            using var bmp = new Bitmap(this.Width, this.Height);
            // Copied from the screen: DrawToBitmap depends on WM_PRINT drawing the child windows,
            // which not every Win32 implementation does, and then captures only the background.
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(this.Location, Point.Empty, this.Size);
            }
            bmp.Save(Path.Combine(outputFolder, $"tab_{i + 1}.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        // Setting _allowRealExit first stops OnFormClosing from cancelling this close and hiding
        // the window to the tray.
        _allowRealExit = true;
        this.Close();
    }

    // =========================================================================
    //                    RTL-Safe Dialog Helper (MessageBox.Show)
    // =========================================================================

    // Arabic messages are shown right-aligned with right-to-left reading order.
    private DialogResult ShowUserMessage(
        string text,
        string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.Information,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // Passing the form as owner keeps the box modal over it. Callers use the returned result
        // only for the Yes/No confirmations.
        return MessageBox.Show(this, text, caption, buttons, icon, defaultButton, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    // =========================================================================
    //                           UI CONSTRUCTION
    // =========================================================================

    private void BuildLayout()
    {
        // One column and four rows. The header, KPI row and footer have fixed heights of 92, 94
        // and 48 pixels, and the tabs row takes all remaining height, so resizing the window grows
        // only the tab area.
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.FromArgb(241, 245, 249),
            Padding = new Padding(12, 10, 12, 10)
        };
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f)); // Header Bar
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 94f)); // KPI Cards Row
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // Tabs
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f)); // Footer Bar

        // The Build methods also assign the control fields that the refresh code later writes, so
        // BuildLayout must run before any refresh.
        mainLayout.Controls.Add(BuildHeaderPanel(), 0, 0);
        mainLayout.Controls.Add(BuildKpiRow(), 0, 1);
        mainLayout.Controls.Add(BuildTabsControl(), 0, 2);
        mainLayout.Controls.Add(BuildFooterBar(), 0, 3);

        this.Controls.Add(mainLayout);
    }

    // -------------------------------------------------------------------------
    //                           HEADER PANEL
    // -------------------------------------------------------------------------

    private Control BuildHeaderPanel()
    {
        // Dark header with two columns: the first stretches and holds the logo, title and status
        // badge, and the second auto-sizes to fit the refresh and open-folder buttons.
        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(15, 23, 42),
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(16, 10, 16, 10)
        };

        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.FromArgb(15, 23, 42)
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Right Side (Logo + Title + Status Pill)
        var rightFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(15, 23, 42)
        };

        // A 96-pixel bitmap is drawn in a 48 by 48 box with Zoom scaling.
        var brandLogoBmp = BridgeIconProvider.GetBrandBitmap(size: 96);
        var logoBox = new PictureBox
        {
            Image = brandLogoBmp,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(48, 48),
            Margin = new Padding(12, 2, 0, 0),
            BackColor = Color.Transparent
        };
        // The bitmap's disposal is tied to the header panel's Disposed event, so it lives exactly
        // as long as the header.
        header.Disposed += (_, _) => brandLogoBmp.Dispose();

        var textFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(15, 23, 42)
        };

        var lblTitle = new Label
        {
            Text = "خدمة طباعة إكسترا وتوزيع المستودعات",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 5)
        };

        var engineRightFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(15, 23, 42)
        };

        // The badge starts in a checking state. Each refresh then sets its text and colour, either
        // to connected or, through SetOfflineStateUI, to stopped.
        _lblEngineBadge = new CenteredPillBadge("⏳ جاري التحقق من الجاهزية...", Color.FromArgb(5, 150, 105), Color.White, 28)
        {
            Margin = new Padding(10, 0, 0, 0)
        };

        _lblServiceSubStatus = new Label
        {
            Text = "طباعة الفواتير وأذون المستودعات تلقائياً",
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
            Margin = new Padding(0)
        };

        engineRightFlow.Controls.Add(_lblEngineBadge);
        engineRightFlow.Controls.Add(_lblServiceSubStatus);

        textFlow.Controls.Add(lblTitle);
        textFlow.Controls.Add(engineRightFlow);

        rightFlow.Controls.Add(logoBox);
        rightFlow.Controls.Add(textFlow);

        // Left Side: Quick Buttons
        var leftFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(15, 23, 42)
        };

        // The header button runs the same guarded refresh as the timer, so a click while a refresh
        // is running does nothing.
        var btnRefreshHeader = CreateStyledButton("🔄 تحديث", Color.FromArgb(30, 64, 175), Color.White, 36);
        btnRefreshHeader.Click += async (_, _) => await RefreshDashboardSnapshotAsync();

        var btnOpenDataHeader = CreateStyledButton("📂 مجلد الملفات", Color.FromArgb(51, 65, 85), Color.White, 36);
        btnOpenDataHeader.Click += (_, _) => OpenDataFolder();

        leftFlow.Controls.Add(btnRefreshHeader);
        leftFlow.Controls.Add(btnOpenDataHeader);

        inner.Controls.Add(rightFlow, 0, 0);
        inner.Controls.Add(leftFlow, 1, 0);

        header.Controls.Add(inner);
        return header;
    }

    // -------------------------------------------------------------------------
    //                           KPI CARDS ROW
    // -------------------------------------------------------------------------

    private Control BuildKpiRow()
    {
        // Four equal 25% columns, one KPI card in each.
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8)
        };
        for (int i = 0; i < 4; i++)
        {
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        }

        // 1. Pending / Failed Card
        var pendingKpi = CreateKpiCard(
            "العمليات المعلقة أو المتعثرة",
            "0 — لا توجد مشاكل ✓",
            "جميع الطابعات جاهزة للطباعة",
            Color.FromArgb(240, 253, 244),
            Color.FromArgb(22, 101, 52),
            () => _tabs.SelectedTab = _tabPending);
        // Only the pending card's panel is kept, because PopulatePendingGrids recolours its
        // background; the other cards only have their labels updated. The click lambdas read _tabs
        // and the tab fields when clicked, so they can be created before BuildTabsControl assigns
        // those fields.
        _kpiPendingCard = pendingKpi.card;
        _lblKpiPendingValue = pendingKpi.value;
        _lblKpiPendingSub = pendingKpi.sub;

        // 2. Recent Jobs Card
        var recentKpi = CreateKpiCard(
            "آخر عمليات الطباعة",
            "0 من 20 عملية",
            "لا توجد عمليات طباعة حديثة",
            Color.White,
            Color.FromArgb(15, 23, 42),
            () => _tabs.SelectedTab = _tabRecent);
        _lblKpiRecentValue = recentKpi.value;
        _lblKpiRecentSub = recentKpi.sub;

        // 3. Printers Card
        var printersKpi = CreateKpiCard(
            "الطابعات المتصلة",
            "0 طابعة",
            "جاري فحص الطابعات المتاحة...",
            Color.White,
            Color.FromArgb(15, 118, 110),
            () => _tabs.SelectedTab = _tabSystem);
        _lblKpiPrintersValue = printersKpi.value;
        _lblKpiPrintersSub = printersKpi.sub;

        // 4. Autostart / Service Card
        var serviceKpi = CreateKpiCard(
            "التشغيل مع الكمبيوتر",
            "قيد التحقق...",
            "يعمل بالخلفية فور تشغيل الجهاز",
            Color.White,
            Color.FromArgb(30, 64, 175),
            () => _tabs.SelectedTab = _tabSystem);
        _lblKpiServiceValue = serviceKpi.value;
        _lblKpiServiceSub = serviceKpi.sub;

        row.Controls.Add(_kpiPendingCard, 0, 0);
        row.Controls.Add(recentKpi.card, 1, 0);
        row.Controls.Add(printersKpi.card, 2, 0);
        row.Controls.Add(serviceKpi.card, 3, 0);

        return row;
    }

    /// <summary>
    /// Builds a bordered, clickable card and returns its panel plus the value and sub labels for
    /// later updates. The same onClick is wired to the panel and to each label, because a click on
    /// a label raises the label's event, not the panel's.
    /// </summary>
    private static (Panel card, Label value, Label sub) CreateKpiCard(
        string title, string initialValue, string subText, Color bgColor, Color valueColor, Action onClick)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = bgColor,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(4, 0, 4, 0),
            Padding = new Padding(10, 7, 10, 6),
            Cursor = Cursors.Hand
        };

        var lblTitle = new Label
        {
            Text = title,
            ForeColor = Color.FromArgb(100, 116, 139),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 20,
            Cursor = Cursors.Hand
        };

        var lblVal = new Label
        {
            Text = initialValue,
            ForeColor = valueColor,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 26,
            Cursor = Cursors.Hand
        };

        var lblSub = new Label
        {
            Text = subText,
            ForeColor = Color.FromArgb(71, 85, 105),
            Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Cursor = Cursors.Hand
        };

        card.Click += (_, _) => onClick();
        lblTitle.Click += (_, _) => onClick();
        lblVal.Click += (_, _) => onClick();
        lblSub.Click += (_, _) => onClick();

        // The fill label is added first and the top-docked title last. This places the title above
        // the value and lets the sub label fill the rest; changing the order rearranges the card.
        card.Controls.Add(lblSub);
        card.Controls.Add(lblVal);
        card.Controls.Add(lblTitle);

        return (card, lblVal, lblSub);
    }

    // -------------------------------------------------------------------------
    //                           TABS CONTAINER
    // -------------------------------------------------------------------------

    private Control BuildTabsControl()
    {
        // RightToLeftLayout mirrors the tab strip so that the tabs start from the right edge.
        _tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Padding = new Point(14, 6),
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true
        };

        // --- Tab 1: Pending & Failed Jobs ---
        _tabPending = new TabPage("⚠️ العمليات المعلقة والمتعثرة (0)")
        {
            BackColor = Color.White,
            Padding = new Padding(12),
            RightToLeft = RightToLeft.Yes
        };
        _tabPending.Controls.Add(BuildPendingTabContent());

        // --- Tab 2: Recent Jobs ---
        _tabRecent = new TabPage("📋 آخر عمليات الطباعة (0)")
        {
            BackColor = Color.White,
            Padding = new Padding(12),
            RightToLeft = RightToLeft.Yes
        };
        _tabRecent.Controls.Add(BuildRecentJobsTabContent());

        // --- Tab 3: System & Printers ---
        _tabSystem = new TabPage("🖨️ الطابعات والتشغيل التلقائي")
        {
            BackColor = Color.White,
            Padding = new Padding(12),
            RightToLeft = RightToLeft.Yes
        };
        _tabSystem.Controls.Add(BuildSystemAndPrintersTabContent());

        // The tab titles set above are placeholders; PopulatePendingGrids and
        // PopulateRecentJobsGrid rewrite them with counts on each refresh.
        _tabs.TabPages.Add(_tabPending);
        _tabs.TabPages.Add(_tabRecent);
        _tabs.TabPages.Add(_tabSystem);

        return _tabs;
    }

    /// <summary>
    /// Pending tab: a status banner, then the failed jobs from the bridge and the jobs still
    /// waiting in the Windows spooler, each under a section label. The two grids share the
    /// remaining height 52 to 48.
    /// </summary>
    private Control BuildPendingTabContent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f)); // Banner Panel
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f)); // Section Header Failed
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 52f)); // Grid Failed Jobs
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f)); // Section Header Spooler
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 48f)); // Grid Spooler Jobs

        // Banner panel
        _pendingBannerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(240, 253, 244),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(10, 5, 10, 5),
            Margin = new Padding(0, 0, 0, 6)
        };

        _lblPendingBanner = new Label
        {
            Text = "✓ جميع عمليات الطباعة تعمل بشكل طبيعي ولا توجد مستندات معلقة حالياً.",
            ForeColor = Color.FromArgb(22, 101, 52),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        // Hidden until PopulatePendingGrids finds at least one failed job. When clicked, it
        // retries whatever failed-job rows the grid holds at that moment.
        _btnRetryAllFailed = CreateStyledButton("إعادة طباعة الكل", Color.FromArgb(220, 38, 38), Color.White, 32);
        _btnRetryAllFailed.Dock = DockStyle.Left;
        _btnRetryAllFailed.Visible = false;
        _btnRetryAllFailed.Click += async (_, _) => await RetryAllFailedJobsAsync();

        // The fill label is added before the left-docked button, so the button keeps its width at
        // the left edge and the label takes the rest of the space.
        _pendingBannerPanel.Controls.Add(_lblPendingBanner);
        _pendingBannerPanel.Controls.Add(_btnRetryAllFailed);

        // Failed Grid
        var lblSecFailed = new Label
        {
            Text = "● أولاً: عمليات تعثّرت طباعتها (اضغط «تكرار العملية» لإعادة إرسالها أو اختر طابعة أخرى):",
            Font = new Font("Segoe UI", 9.25f, FontStyle.Bold),
            ForeColor = Color.FromArgb(153, 27, 27),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        _gridFailedJobs = CreateBaseGrid();
        // The hidden JobId column carries the bridge job id, which the click handlers and the
        // retry-all action read back from each row.
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "JobId", Visible = false });
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Time", HeaderText = "الوقت", Width = 88 });
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "اسم المستند", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 160 });
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Printer", HeaderText = "الطابعة المطلوبة", Width = 165 });
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Error", HeaderText = "سبب التوقف", Width = 210 });
        _gridFailedJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Attempts", HeaderText = "المحاولات", Width = 98 });
        // OnFailedGridCellClick tells these button columns apart by their names, RetryBtn and
        // AltPrinterBtn, not by their position.
        _gridFailedJobs.Columns.Add(CreateGridButtonColumn("RetryBtn", "إعادة الطباعة", "تكرار العملية", 122));
        _gridFailedJobs.Columns.Add(CreateGridButtonColumn("AltPrinterBtn", "طابعة بديلة", "تغيير الطابعة...", 122));
        _gridFailedJobs.CellContentClick += OnFailedGridCellClick;

        // Spooler Grid
        var lblSecSpooler = new Label
        {
            Text = "● ثانياً: مستندات بالانتظار حالياً في الطابعة (تأكد من وجود الورق وتشغيل الطابعة):",
            Font = new Font("Segoe UI", 9.25f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 41, 59),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        // Spooler rows have no hidden id and no buttons, so nothing in this grid can be acted on.
        _gridSpoolerJobs = CreateBaseGrid();
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "SpoolId", HeaderText = "رقم المستند", Width = 115 });
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "DocName", HeaderText = "اسم المستند", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Printer", HeaderText = "اسم الطابعة", Width = 200 });
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Pages", HeaderText = "الصفحات", Width = 100 });
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Submitted", HeaderText = "وقت الإرسال", Width = 115 });
        _gridSpoolerJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "حالة الطابعة / سبب الانتظار", Width = 260 });

        layout.Controls.Add(_pendingBannerPanel, 0, 0);
        layout.Controls.Add(lblSecFailed, 0, 1);
        layout.Controls.Add(_gridFailedJobs, 0, 2);
        layout.Controls.Add(lblSecSpooler, 0, 3);
        layout.Controls.Add(_gridSpoolerJobs, 0, 4);

        return layout;
    }

    /// <summary>
    /// Recent tab: an info strip with a clear button, above a read-only grid of recent jobs that
    /// has a retry button on each row.
    /// </summary>
    private Control BuildRecentJobsTabContent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f)); // Top actions/info
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // Jobs Grid

        var topInfoPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(10, 5, 10, 5),
            Margin = new Padding(0, 0, 0, 8)
        };

        var lblInfo = new Label
        {
            Text = "📋 تظهر هنا آخر 20 عملية طباعة فقط للاطمئنان على وصولها للطابعات، مع إمكانية إعادة طباعة أي مستند بضغطة زر.",
            ForeColor = Color.FromArgb(51, 65, 85),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        var btnClearHistory = CreateStyledButton("🧹 مسح القائمة", Color.FromArgb(100, 116, 139), Color.White, 32);
        btnClearHistory.Dock = DockStyle.Left;
        // Clearing calls the bridge and then refreshes, so the grid afterwards shows whatever the
        // bridge returns.
        btnClearHistory.Click += async (_, _) => await ClearRecentJobsAsync();

        topInfoPanel.Controls.Add(lblInfo);
        topInfoPanel.Controls.Add(btnClearHistory);

        _gridRecentJobs = CreateBaseGrid();
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "JobId", Visible = false });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Time", HeaderText = "الوقت", Width = 88 });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "اسم المستند", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 170 });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Printer", HeaderText = "الطابعة", Width = 175 });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copies", HeaderText = "النسخ", Width = 72 });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "الحالة", Width = 225 });
        _gridRecentJobs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Attempts", HeaderText = "المحاولات", Width = 98 });
        _gridRecentJobs.Columns.Add(CreateGridButtonColumn("RetryBtn", "إعادة الطباعة", "🔄 إعادة طباعة", 126));
        // OnRecentGridCellClick acts only on clicks in the RetryBtn column.
        _gridRecentJobs.CellContentClick += OnRecentGridCellClick;

        layout.Controls.Add(topInfoPanel, 0, 0);
        layout.Controls.Add(_gridRecentJobs, 0, 1);

        return layout;
    }

    /// <summary>
    /// System tab: the printers grid above a group box that holds the service status line, the
    /// install and uninstall buttons, a taskbar-settings shortcut and the tray autostart checkbox.
    /// </summary>
    private Control BuildSystemAndPrintersTabContent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f)); // Section Header Printers
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // Grid Printers
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 148f)); // Bottom Action Bar & Config

        var lblSecPrinters = new Label
        {
            Text = "🖨️ الطابعات المتصلة بهذا الكمبيوتر وحالتها الحالية:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        _gridPrinters = CreateBaseGrid();
        _gridPrinters.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "اسم الطابعة", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _gridPrinters.Columns.Add(new DataGridViewTextBoxColumn { Name = "Default", HeaderText = "الافتراضية", Width = 115 });
        _gridPrinters.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "منفذ التوصيل", Width = 155 });
        _gridPrinters.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "حالة الطابعة", Width = 270 });
        _gridPrinters.Columns.Add(new DataGridViewTextBoxColumn { Name = "Queue", HeaderText = "بالانتظار", Width = 105 });

        var bottomConfigPanel = new GroupBox
        {
            Text = "⚙️ إعدادات التشغيل التلقائي مع الكمبيوتر",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.25f, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Padding = new Padding(12, 8, 12, 6),
            Margin = new Padding(0, 8, 0, 0)
        };

        var configLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        configLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        configLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        configLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
        configLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        _lblServiceDetails = new Label
        {
            Text = "جاري التحقق من حالة التشغيل التلقائي...",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(13, 148, 136),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        var serviceButtonsFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 3, 0, 0)
        };

        // The install and uninstall handlers both check for admin rights first and launch an
        // elevated copy of the process when this one is not elevated.
        _btnInstallService = CreateStyledButton("✅ تفعيل التشغيل التلقائي مع الكمبيوتر", Color.FromArgb(13, 148, 136), Color.White, 36);
        _btnInstallService.Click += async (_, _) => await HandleInstallWindowsServiceClickAsync();

        _btnUninstallService = CreateStyledButton("⏹️ إيقاف التشغيل التلقائي", Color.FromArgb(185, 28, 28), Color.White, 36);
        _btnUninstallService.Click += async (_, _) => await HandleUninstallWindowsServiceClickAsync();

        var btnTaskbarSettings = CreateStyledButton("📌 إظهار الأيقونة دائماً بجانب الساعة", Color.FromArgb(51, 65, 85), Color.White, 36);
        // Opens the taskbar page of Windows Settings through the ms-settings URI. UseShellExecute
        // lets the shell resolve that scheme, and a failure to launch is ignored.
        btnTaskbarSettings.Click += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true });
            }
            catch { }
        };

        serviceButtonsFlow.Controls.Add(_btnInstallService);
        serviceButtonsFlow.Controls.Add(_btnUninstallService);
        serviceButtonsFlow.Controls.Add(btnTaskbarSettings);

        // Checked is set in the initializer, before the handler below is attached, so building the
        // form does not write the setting back.
        _chkAutoStartTray = new CheckBox
        {
            Text = "تشغيل أيقونة المتابعة بجانب الساعة تلقائياً عند فتح الكمبيوتر",
            Font = new Font("Segoe UI", 8.75f, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 65, 85),
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 0, 4, 0),
            Checked = WindowsServiceManager.IsUserAutoStartEnabled()
        };
        _chkAutoStartTray.CheckedChanged += (_, _) =>
        {
            // Skips the writes caused by UpdateServiceControlsUI, so only user toggles reach
            // SetUserAutoStart.
            if (_suppressAutoStartEvent) return;
            WindowsServiceManager.SetUserAutoStart(_chkAutoStartTray.Checked);
        };

        configLayout.Controls.Add(_lblServiceDetails, 0, 0);
        configLayout.Controls.Add(serviceButtonsFlow, 0, 1);
        configLayout.Controls.Add(_chkAutoStartTray, 0, 2);

        bottomConfigPanel.Controls.Add(configLayout);

        layout.Controls.Add(lblSecPrinters, 0, 0);
        layout.Controls.Add(_gridPrinters, 0, 1);
        layout.Controls.Add(bottomConfigPanel, 0, 2);

        return layout;
    }

    // -------------------------------------------------------------------------
    //                           FOOTER STATUS BAR
    // -------------------------------------------------------------------------

    private Control BuildFooterBar()
    {
        // Footer with a hint label and a button that hides the window to the tray, which has the
        // same effect as closing it.
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 6, 4, 6)
        };

        var lblHint = new Label
        {
            Text = "💡 إغلاق النافذة بعلامة [✕] يُبقي البرنامج يعمل بجانب الساعة — لإيقافه كلياً اضغط بالزر الأيمن على أيقونته بجانب الساعة.",
            ForeColor = Color.FromArgb(51, 65, 85),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };

        var btnHideTray = CreateStyledButton("🔽 إخفاء بجانب الساعة", Color.FromArgb(13, 148, 136), Color.White, 36);
        btnHideTray.Dock = DockStyle.Left;
        btnHideTray.Click += (_, _) => HideToSystemTray();

        footer.Controls.Add(lblHint);
        footer.Controls.Add(btnHideTray);

        return footer;
    }

    // -------------------------------------------------------------------------
    //                               TRAY ICON
    // -------------------------------------------------------------------------

    private NotifyIcon CreateTrayIcon()
    {
        // Tray icon with a right-to-left context menu offering restore, refresh, open data folder
        // and exit. It is made visible at once, so it sits in the tray whether or not the window
        // is shown.
        var menu = new ContextMenuStrip
        {
            RightToLeft = RightToLeft.Yes
        };

        var showItem = new ToolStripMenuItem("🖥️ فتح نافذة متابعة الطباعة")
        {
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        showItem.Click += (_, _) => RestoreFromTray();
        menu.Items.Add(showItem);

        menu.Items.Add("🔄 تحديث الحالة", null, async (_, _) => await RefreshDashboardSnapshotAsync());
        menu.Items.Add("📂 فتح مجلد ملفات الطباعة", null, (_, _) => OpenDataFolder());
        menu.Items.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem("❌ إيقاف البرنامج وإخفاؤه من جانب الساعة")
        {
            ForeColor = Color.FromArgb(185, 28, 28),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        exitItem.Click += async (_, _) => await ExitFromTrayMenuAsync();
        menu.Items.Add(exitItem);

        var icon = new NotifyIcon
        {
            Icon = BridgeIconProvider.GetTrayIcon(false),
            Text = "خدمة طباعة إكسترا — متصلة وجاهزة للطباعة",
            ContextMenuStrip = menu,
            Visible = true
        };

        // A left click restores the window; a right click is left to the ContextMenuStrip.
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                RestoreFromTray();
            }
        };
        icon.DoubleClick += (_, _) => RestoreFromTray();
        // The failed-job balloons come from PopulatePendingGrids, so clicking one restores the
        // window and opens the pending tab.
        icon.BalloonTipClicked += (_, _) =>
        {
            RestoreFromTray();
            _tabs.SelectedTab = _tabPending;
        };

        return icon;
    }

    // =========================================================================
    //                           TRAY / WINDOW LOGIC
    // =========================================================================

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close becomes hiding only while _allowRealExit is false. The tray exit and the
        // screenshot helper set the flag before calling Close, and closes for any other reason,
        // such as Windows shutting down, pass straight through.
        if (!_allowRealExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToSystemTray();
            return;
        }

        // On a real close the timer is stopped so that no tick refreshes a closing form, and the
        // tray icon is hidden before it is disposed.
        _pollTimer.Stop();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.OnFormClosing(e);
    }

    private void HideToSystemTray()
    {
        // The icon is made visible before the window hides, so the user always has a way back.
        _notifyIcon.Visible = true;
        this.Hide();
        this.ShowInTaskbar = false;

        if (!_shownTrayBalloonOnce)
        {
            _shownTrayBalloonOnce = true;
            _notifyIcon.ShowBalloonTip(
                2200,
                "خدمة الطباعة مستمرة بجانب الساعة",
                "اضغط على الأيقونة بجانب الساعة لفتح النافذة في أي وقت، أو بالزر الأيمن لإيقاف البرنامج.",
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Public and callable from any thread. Off the UI thread it reposts itself with BeginInvoke,
    /// which needs the window handle the constructor creates. On the UI thread it shows the window
    /// with a taskbar button, restores it if minimised and brings it to the front.
    /// </summary>
    public void RestoreFromTray()
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Action(RestoreFromTray));
            return;
        }

        this.ShowInTaskbar = true;
        this.Show();
        if (this.WindowState == FormWindowState.Minimized)
        {
            this.WindowState = FormWindowState.Normal;
        }

        this.Activate();
        this.BringToFront();
    }

    /// <summary>
    /// Starts a background thread, which does not keep the process alive, that waits on
    /// _showWindowSignal and restores the window each time the handle is signalled.
    /// </summary>
    private void StartExternalShowSignalListener()
    {
        if (_showWindowSignal == null)
        {
            return;
        }

        var thread = new Thread(() =>
        {
            while (!this.IsDisposed)
            {
                try
                {
                    // The 1500 ms timeout makes the loop recheck IsDisposed at least that often,
                    // so the thread stops within about 1.5 seconds of disposal. The second
                    // IsDisposed check skips a signal that arrives during disposal.
                    if (_showWindowSignal.WaitOne(1500) && !this.IsDisposed)
                    {
                        RestoreFromTray();
                    }
                }
                catch
                {
                    // Any exception, for example from a disposed wait handle or from BeginInvoke
                    // on a form being torn down, ends the thread instead of looping.
                    break;
                }
            }
        })
        {
            IsBackground = true,
            Name = "DalvaRaBridge-ShowWindowListener"
        };
        thread.Start();
    }

    // =========================================================================
    //                           BRIDGE API DATA SYNC
    // =========================================================================

    private async Task RefreshDashboardSnapshotAsync()
    {
        // Returns at once while another refresh is running or after the form is disposed. The
        // awaits below resume on the WinForms synchronization context, which is why the rest of
        // the method can update controls directly.
        if (_isRefreshing || this.IsDisposed) return;
        _isRefreshing = true;

        try
        {
            // The service snapshot is read and shown before any HTTP call, so the autostart
            // controls stay current even when the bridge is unreachable.
            var serviceSnap = WindowsServiceManager.GetStatusSnapshot();
            UpdateServiceControlsUI(serviceSnap);

            // First check if Bridge is reachable
            HttpResponseMessage? statusResponse = null;
            try
            {
                statusResponse = await _http.GetAsync(_bridgeBaseUrl + "/api/bridge/status");
            }
            catch
            {
                // A failed status call leads to one host restart and one retry only when the
                // hosting callback returns false and a restart callback exists. A null hosting
                // callback yields null, not false, so the error is rethrown and the outer catch
                // shows the offline state.
                if (_isHostingInProcessCallback?.Invoke() == false && _restartInProcessHostCallback != null)
                {
                    await _restartInProcessHostCallback();
                    statusResponse = await _http.GetAsync(_bridgeBaseUrl + "/api/bridge/status");
                }
                else
                {
                    throw;
                }
            }

            using (statusResponse)
            {
                // A reachable bridge that answers with a non-success code is shown as stopped; the
                // finally block still clears _isRefreshing.
                if (!statusResponse.IsSuccessStatusCode)
                {
                    SetOfflineStateUI();
                    return;
                }

                // A body that is not a JSON object makes Parse or AsObject throw, and the outer
                // catch turns that into the offline badge.
                var statusJson = await statusResponse.Content.ReadAsStringAsync();
                var statusObj = JsonNode.Parse(statusJson)?.AsObject();

                // The data folder is derived from the directory of configFilePath. A missing path
                // leaves it empty, and OpenDataFolder then falls back to the application
                // directory.
                string appDataFolder = Path.GetDirectoryName(statusObj?["configFilePath"]?.ToString() ?? "") ?? "";
                _cachedAppDataFolder = appDataFolder;

                // Fallback used when the bridge reports no default printer; it appears in the
                // printers KPI sub label.
                string defaultPrinter = statusObj?["defaultPrinter"]?.ToString() ?? "غير محدد";

                // Legacy service upgrade prompt.
                bool isLegacy = statusObj?["runningAsWindowsService"]?.GetValue<bool>() == true ||
                                (serviceSnap.IsServiceInstalled &&
                                 WindowsServiceManager.IsServicePointingToDifferentBinary());
                // When the bridge reports running as a Windows service, or an installed service
                // points at a different binary, the user is told once and the install flow runs.
                // _isRefreshing is cleared first because that flow calls
                // RefreshDashboardSnapshotAsync itself, which would otherwise return at once; this
                // refresh then returns without filling the grids.
                if (!_promptedLegacyServiceUpgrade && isLegacy)
                {
                    _promptedLegacyServiceUpgrade = true;
                    _isRefreshing = false;
                    this.RestoreFromTray();
                    ShowUserMessage(
                        "يلزم تحديث خدمة الطباعة التلقائية لتعمل بسلاسة في الخلفية عند تشغيل الكمبيوتر.\n\nاضغط «موافق» للمتابعة.",
                        "تفعيل خدمة الطباعة التلقائية",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    await HandleInstallWindowsServiceClickAsync(silentSuccess: true);
                    return;
                }

                // Fetch printers
                var printersResponse = await _http.GetAsync(_bridgeBaseUrl + "/api/bridge/printers");
                // The printers, pending-jobs and recent-jobs requests run one after another. A
                // missing array in any of those bodies is treated as empty rather than as an
                // error.
                JsonArray printersArr;
                using (printersResponse)
                {
                    var pJson = await printersResponse.Content.ReadAsStringAsync();
                    var pObj = JsonNode.Parse(pJson)?.AsObject();
                    printersArr = pObj?["printers"] as JsonArray ?? new JsonArray();
                }

                // Fetch pending & spooler jobs
                var pendingResponse = await _http.GetAsync(_bridgeBaseUrl + "/api/bridge/pending-jobs");
                // Both arrays come from one response and feed the two grids of the pending tab.
                JsonArray failedArr, spoolerArr;
                using (pendingResponse)
                {
                    var peJson = await pendingResponse.Content.ReadAsStringAsync();
                    var peObj = JsonNode.Parse(peJson)?.AsObject();
                    failedArr = peObj?["failedJobs"] as JsonArray ?? new JsonArray();
                    spoolerArr = peObj?["windowsSpoolerPending"] as JsonArray ?? new JsonArray();
                }

                // Fetch recent jobs
                var recentResponse = await _http.GetAsync(_bridgeBaseUrl + "/api/bridge/recent-jobs");
                JsonArray recentArr;
                using (recentResponse)
                {
                    var rJson = await recentResponse.Content.ReadAsStringAsync();
                    var rObj = JsonNode.Parse(rJson)?.AsObject();
                    recentArr = rObj?["jobs"] as JsonArray ?? new JsonArray();
                }

                // ----------------------------------------------
                // TRIGGER UI UPDATES
                // ----------------------------------------------

                _lblEngineBadge.Text = "● متصل وجاهز للطباعة";
                // The badge shows connected only after all four responses are in. If any fetch
                // throws, the grids keep their previous rows and the catch sets the badge to
                // stopped.
                _lblEngineBadge.PillColor = Color.FromArgb(5, 150, 105);

                PopulatePrintersGrid(printersArr, defaultPrinter);
                PopulatePendingGrids(failedArr, spoolerArr);
                PopulateRecentJobsGrid(recentArr);
            }
        }
        catch
        {
            SetOfflineStateUI();
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// isAutomatic is true when the service is running or the per-user autostart is on. For
    /// example, a stopped service with autostart on shows automatic in the KPI card, while the
    /// header line shows the autostart-enabled text because isRunning is false.
    /// </summary>
    private void UpdateServiceControlsUI(BridgeServiceStatusSnapshot snap)
    {
        // The state is compared with "Running" ignoring case; any other state, including null,
        // counts as not running.
        bool isRunning = string.Equals(snap.ServiceState, "Running", StringComparison.OrdinalIgnoreCase);
        bool isAutomatic = isRunning || snap.IsAutoStartEnabled;

        _lblServiceSubStatus.Text = isRunning
            ? "يعمل تلقائياً في الخلفية مع تشغيل الكمبيوتر"
            : snap.IsAutoStartEnabled ? "التشغيل التلقائي مع الكمبيوتر مفعّل" : "وضع التشغيل اليدوي";

        _lblKpiServiceValue.Text = isAutomatic ? "يعمل تلقائياً ✓" : "يدوي";
        _lblKpiServiceSub.Text = isAutomatic ? "يبدأ تلقائياً عند تشغيل الجهاز" : "اضغط هنا لتفعيل التشغيل التلقائي";

        _lblServiceDetails.Text = snap.ServiceStatusArabic;
        _btnInstallService.Text = isRunning
            ? "🔄 إعادة تنشيط خدمة الطباعة التلقائية"
            : "✅ تفعيل التشغيل التلقائي مع الكمبيوتر";
        // Uninstall is enabled only while a service is installed.
        _btnUninstallService.Enabled = snap.IsServiceInstalled;

        _suppressAutoStartEvent = true;
        _chkAutoStartTray.Checked = snap.IsAutoStartEnabled;
        _suppressAutoStartEvent = false;
    }

    /// <summary>
    /// Only the badge changes here; the grids, KPI values and cached printer names keep what the
    /// last successful refresh wrote.
    /// </summary>
    private void SetOfflineStateUI()
    {
        _lblEngineBadge.Text = "● خدمة الطباعة متوقفة حالياً";
        _lblEngineBadge.PillColor = Color.FromArgb(185, 28, 28);
    }

    /// <summary>
    /// Caches the printer names, updates the printers KPI and rebuilds the grid. A printer counts
    /// as offline only when isOnline is explicitly false; a missing value counts as online both
    /// here and in the row colouring below.
    /// </summary>
    private void PopulatePrintersGrid(JsonArray printersArr, string defaultPrinter)
    {
        _cachedPrinterNames = printersArr
            .Select(p => p?["name"]?.ToString() ?? "")
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        // Example: three printers, one with isOnline false, give a value of 3 and a sub label
        // warning about 1 printer. With none offline, the sub label names the default printer
        // instead.
        int offlineCount = printersArr.Count(p => p?["isOnline"]?.GetValue<bool>() == false);
        _lblKpiPrintersValue.Text = $"{printersArr.Count} طابعة متاحة";
        _lblKpiPrintersSub.Text = offlineCount > 0 ? $"⚠️ {offlineCount} طابعة تحتاج فحص" : $"الافتراضية: {defaultPrinter}";

        _gridPrinters.Rows.Clear();
        foreach (var p in printersArr)
        {
            // Entries that are not objects are skipped in the grid but still count in the KPI
            // total above.
            if (p is not JsonObject printerObj) continue;

            string name = printerObj["name"]?.ToString() ?? "";
            // GetValue throws when a field holds a JSON value of another type, and that exception
            // ends the refresh in the offline state.
            bool isDef = printerObj["isDefault"]?.GetValue<bool>() ?? false;
            bool isOnline = printerObj["isOnline"]?.GetValue<bool>() ?? true;
            string port = printerObj["portName"]?.ToString() ?? "-";
            string statText = printerObj["statusText"]?.ToString() ?? "";
            int queue = printerObj["jobsInQueue"]?.GetValue<int>() ?? 0;

            int rowIdx = _gridPrinters.Rows.Add(
                name,
                isDef ? "⭐ نعم" : "-",
                port,
                statText,
                queue > 0 ? $"⏳ {queue} مستند" : "لا يوجد"
            );

            var row = _gridPrinters.Rows[rowIdx];
            if (!isOnline)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(254, 242, 242);
                row.Cells["Status"].Style.ForeColor = Color.FromArgb(185, 28, 28);
            }
        }
    }

    /// <summary>
    /// Sets the pending counts, the tray and window icons, the banner and both grids from the two
    /// arrays.
    /// </summary>
    private void PopulatePendingGrids(JsonArray failedArr, JsonArray spoolerArr)
    {
        // Example: 2 failed jobs and 3 spooler jobs give a tab count of 5, a red card reading 5
        // and a sub label of 2 failed and 3 waiting.
        int pendingCount = failedArr.Count + spoolerArr.Count;
        _tabPending.Text = $"⚠️ العمليات المعلقة والمتعثرة ({pendingCount})";

        // The alert icons are used when any job failed or any spooler job is marked problematic.
        // Spooler jobs that are only waiting keep the normal icons but still turn the card and
        // banner red.
        bool hasCriticalIssue = failedArr.Count > 0 || spoolerArr.Any(x => x?["isProblematic"]?.GetValue<bool>() == true);
        _notifyIcon.Icon = BridgeIconProvider.GetTrayIcon(hasCriticalIssue);
        this.Icon = BridgeIconProvider.GetAppIcon(hasCriticalIssue);

        if (pendingCount == 0)
        {
            _kpiPendingCard.BackColor = Color.FromArgb(240, 253, 244);
            _lblKpiPendingValue.Text = "0 — لا توجد مشاكل ✓";
            _lblKpiPendingValue.ForeColor = Color.FromArgb(22, 101, 52);
            _lblKpiPendingSub.Text = "جميع الطابعات جاهزة للطباعة";

            _pendingBannerPanel.BackColor = Color.FromArgb(240, 253, 244);
            _lblPendingBanner.ForeColor = Color.FromArgb(22, 101, 52);
            _lblPendingBanner.Text = "✓ جميع عمليات الطباعة تعمل بشكل طبيعي ولا توجد مستندات معلقة حالياً.";
            _btnRetryAllFailed.Visible = false;
        }
        else
        {
            _kpiPendingCard.BackColor = Color.FromArgb(254, 242, 242);
            _lblKpiPendingValue.Text = $"⚠️ {pendingCount} بحاجة لمتابعة";
            _lblKpiPendingValue.ForeColor = Color.FromArgb(185, 28, 28);
            _lblKpiPendingSub.Text = $"متعثرة: {failedArr.Count} | بالانتظار: {spoolerArr.Count}";

            _pendingBannerPanel.BackColor = Color.FromArgb(254, 242, 242);
            _lblPendingBanner.ForeColor = Color.FromArgb(153, 27, 27);
            _lblPendingBanner.Text = $"⚠️ يوجد حالياً {failedArr.Count} عملية لم تكتمل طباعتها و {spoolerArr.Count} مستند بالانتظار في الطابعة.";
            // Retry-all is shown only when failed jobs exist; spooler jobs cannot be retried from
            // this form.
            _btnRetryAllFailed.Visible = (failedArr.Count > 0);
        }

        // Failed jobs grid
        _gridFailedJobs.Rows.Clear();
        foreach (var f in failedArr)
        {
            if (f is not JsonObject j) continue;

            string jobId = j["jobId"]?.ToString() ?? "";
            string title = j["jobTitle"]?.ToString() ?? "";
            string? requestedPrinter = j["targetPrinter"]?.ToString();
            // targetPrinter is preferred. When it is missing or blank, requestedPrinter is shown
            // instead, or '-' when both are absent.
            if (string.IsNullOrWhiteSpace(requestedPrinter))
            {
                requestedPrinter = j["requestedPrinter"]?.ToString() ?? "-";
            }
            // error is preferred over spoolerStatus, and the attempt count defaults to 1 when it
            // is missing.
            string errMsg = j["error"]?.ToString() ?? j["spoolerStatus"]?.ToString() ?? "تعذّر الإرسال";
            int attempts = j["attemptCount"]?.GetValue<int>() ?? 1;

            _gridFailedJobs.Rows.Add(
                jobId,
                j["timestampLocal"]?.ToString() ?? "-",
                title,
                requestedPrinter,
                errMsg,
                $"{attempts}"
            );

            // Rows[^1] is the row just added, because the grid disallows user-added rows and so
            // has no trailing new-row placeholder.
            _gridFailedJobs.Rows[^1].DefaultCellStyle.BackColor = Color.FromArgb(255, 241, 242);
            _gridFailedJobs.Rows[^1].Cells["Error"].Style.ForeColor = Color.FromArgb(185, 28, 28);

            // Visible balloon notification for new failures
            if (!string.IsNullOrWhiteSpace(jobId) && _notifiedFailedJobIds.Add(jobId) && !this.Visible)
            {
                // Each job id is announced once. HashSet.Add returns false for ids already
                // announced, and it runs before the Visible check, so a failure first seen while
                // the window is open is recorded then and not announced later when the window is
                // hidden.
                _notifyIcon.ShowBalloonTip(
                    4000,
                    "تنبيه: تعثرت طباعة مستند",
                    $"{title} — اضغط هنا لفتح النافذة وإعادة الطباعة.",
                    ToolTipIcon.Warning);
            }
        }

        // Spooler jobs grid
        _gridSpoolerJobs.Rows.Clear();
        foreach (var s in spoolerArr)
        {
            if (s is not JsonObject j) continue;

            // isProblematic only changes the row colour here; the same flag also feeds
            // hasCriticalIssue above.
            bool isProblematic = j["isProblematic"]?.GetValue<bool>() ?? false;

            int rowIdx = _gridSpoolerJobs.Rows.Add(
                j["spoolerJobId"]?.ToString() ?? "-",
                j["jobName"]?.ToString() ?? "-",
                j["printerName"]?.ToString() ?? "-",
                j["numberOfPages"]?.ToString() ?? "1",
                j["submittedAtLocal"]?.ToString() ?? "-",
                j["statusText"]?.ToString() ?? "-"
            );

            if (isProblematic)
            {
                _gridSpoolerJobs.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
                _gridSpoolerJobs.Rows[rowIdx].Cells["Status"].Style.ForeColor = Color.FromArgb(180, 83, 9);
            }
        }
    }

    /// <summary>
    /// The 20 in the KPI text is fixed; the count shown is the length of the bridge's jobs array.
    /// The last-job time is read from the first element of that array.
    /// </summary>
    private void PopulateRecentJobsGrid(JsonArray recentArr)
    {
        _lblKpiRecentValue.Text = $"{recentArr.Count} من 20 عملية";
        _lblKpiRecentSub.Text = recentArr.Count > 0 ? $"آخر عملية: {recentArr[0]?["timestampLocal"]}" : "لا توجد عمليات طباعة حديثة";
        _tabRecent.Text = $"📋 آخر عمليات الطباعة ({recentArr.Count})";

        _gridRecentJobs.Rows.Clear();
        foreach (var r in recentArr)
        {
            if (r is not JsonObject j) continue;

            bool accepted = j["acceptedBySpooler"]?.GetValue<bool>() ?? false;
            // An unaccepted job shows error, or spoolerStatus when error is absent; if both are
            // absent, the text after the colon is empty.
            string statusStr = accepted ? "✅ تم الإرسال إلى الطابعة بنجاح" : $"❌ لم تكتمل: {j["error"] ?? j["spoolerStatus"]}";

            int rowIdx = _gridRecentJobs.Rows.Add(
                j["jobId"]?.ToString() ?? "",
                j["timestampLocal"]?.ToString() ?? "-",
                j["jobTitle"]?.ToString() ?? "-",
                j["targetPrinter"]?.ToString() ?? "-",
                j["copies"]?.ToString() ?? "1",
                statusStr,
                j["attemptCount"]?.ToString() ?? "1"
            );

            if (!accepted)
            {
                _gridRecentJobs.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(255, 241, 242);
                _gridRecentJobs.Rows[rowIdx].Cells["Status"].Style.ForeColor = Color.FromArgb(185, 28, 28);
            }
            else
            {
                _gridRecentJobs.Rows[rowIdx].Cells["Status"].Style.ForeColor = Color.FromArgb(5, 150, 105);
            }
        }
    }

    // =========================================================================
    //                           GRID CLICK HANDLERS
    // =========================================================================

    private async void OnFailedGridCellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Row index -1 is the header row, so clicks there are ignored.
        if (e.RowIndex < 0) return;

        string columnName = _gridFailedJobs.Columns[e.ColumnIndex].Name;
        // The job id is read from the hidden JobId cell of the clicked row; rows without an id are
        // ignored.
        string? jobId = _gridFailedJobs.Rows[e.RowIndex].Cells["JobId"].Value?.ToString();
        if (string.IsNullOrWhiteSpace(jobId)) return;

        if (columnName == "RetryBtn")
        {
            await RetrySingleJobAsync(jobId, null);
        }
        else if (columnName == "AltPrinterBtn")
        {
            // A null result, from cancelling or from having no known printers, leaves the job
            // untouched.
            string? chosenPrinter = PromptForAlternativePrinter();
            if (!string.IsNullOrWhiteSpace(chosenPrinter))
            {
                await RetrySingleJobAsync(jobId, chosenPrinter);
            }
        }
    }

    private async void OnRecentGridCellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        // Only the RetryBtn column acts, and the retry is sent without a printer override.
        if (_gridRecentJobs.Columns[e.ColumnIndex].Name != "RetryBtn") return;

        string? jobId = _gridRecentJobs.Rows[e.RowIndex].Cells["JobId"].Value?.ToString();
        if (string.IsNullOrWhiteSpace(jobId)) return;

        await RetrySingleJobAsync(jobId, null);
    }

    /// <summary>
    /// Posts to retry-job with the job id escaped for the URL path. The body is an empty JSON
    /// object, or {"printerName":"Office"} when an override such as Office is given.
    /// </summary>
    private async Task RetrySingleJobAsync(string jobId, string? overridePrinter)
    {
        // The wait cursor covers the whole call, and the finally block restores it even when the
        // request fails.
        this.Cursor = Cursors.WaitCursor;
        try
        {
            string payload = string.IsNullOrWhiteSpace(overridePrinter)
                ? "{}"
                : JsonSerializer.Serialize(new { printerName = overridePrinter });

            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await _http.PostAsync(_bridgeBaseUrl + "/api/bridge/retry-job/" + Uri.EscapeDataString(jobId), content);
                using (response)
                {
                    var bodyJson = await response.Content.ReadAsStringAsync();
                    var resObj = JsonNode.Parse(bodyJson)?.AsObject();
                    // Success is judged only by outcome.acceptedBySpooler=true in the body. A missing
                    // or false value counts as failure.
                    bool success = resObj?["outcome"]?["acceptedBySpooler"]?.GetValue<bool>() == true;
                    string msg = resObj?["message"]?.ToString() ?? (success ? "تم إرسال المستند إلى الطابعة بنجاح ✓" : "تعذّر إرسال المستند إلى الطابعة.");

                    // The dashboard is refreshed before the message box, so the grids already show
                    // the retry while the user reads it. If a refresh is already running, this
                    // call returns without refreshing.
                    await RefreshDashboardSnapshotAsync();

                    ShowUserMessage(
                        msg,
                        success ? "تمت إعادة الطباعة" : "تنبيه الطباعة",
                        MessageBoxButtons.OK,
                        success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch
            {
                // Network errors, timeouts and non-JSON bodies all end here with the same warning,
                // since the server's own message is not available then.
                ShowUserMessage(
                    "تعذّر إرسال المستند إلى الطابعة حالياً. يرجى التأكد من توصيل الطابعة والمحاولة مرة أخرى.",
                    "تنبيه الطباعة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            this.Cursor = Cursors.Default;
        }
    }

    private async Task RetryAllFailedJobsAsync()
    {
        // The ids are copied from the grid before any request is sent, because a timer refresh can
        // clear and refill _gridFailedJobs while the posts are awaited.
        var jobIds = new List<string>();
        foreach (DataGridViewRow r in _gridFailedJobs.Rows)
        {
            string? id = r.Cells["JobId"].Value?.ToString();
            if (!string.IsNullOrWhiteSpace(id)) jobIds.Add(id);
        }

        if (jobIds.Count == 0) return;

        this.Cursor = Cursors.WaitCursor;
        try
        {
            int successCount = 0;
            // Jobs are retried one at a time with an empty body, so each goes to its own printer;
            // no alternative printer applies here.
            foreach (var id in jobIds)
            {
                // A new content object is made for each request and disposed at the end of each
                // iteration.
                using var emptyPayload = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(_bridgeBaseUrl + "/api/bridge/retry-job/" + Uri.EscapeDataString(id), emptyPayload);
                using (response)
                {
                    var bodyJson = await response.Content.ReadAsStringAsync();
                    var resObj = JsonNode.Parse(bodyJson)?.AsObject();
                    if (resObj?["outcome"]?["acceptedBySpooler"]?.GetValue<bool>() == true)
                    {
                        successCount++;
                    }
                }
            }

            await RefreshDashboardSnapshotAsync();

            // Example: 3 ids with 2 accepted report 2 of 3 with a warning icon; the information
            // icon appears only when every id was accepted.
            ShowUserMessage(
                $"تمت إعادة إرسال {successCount} من أصل {jobIds.Count} مستندات بنجاح.",
                "إعادة طباعة المستندات",
                MessageBoxButtons.OK,
                successCount == jobIds.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch
        {
            // An unreachable bridge, a timeout or a body that is not JSON would otherwise escape
            // the async click handler.
            ShowUserMessage(
                "تعذّر إرسال المستندات إلى الطابعة حالياً. يرجى التأكد من توصيل الطابعة والمحاولة مرة أخرى.",
                "تنبيه الطباعة",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            this.Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Asks the bridge to clear its job list, forgets which failed ids were announced so the same
    /// ids can raise a balloon again, and refreshes. Any error is ignored and leaves the dashboard
    /// as it was.
    /// </summary>
    private async Task ClearRecentJobsAsync()
    {
        try
        {
            var response = await _http.PostAsync(_bridgeBaseUrl + "/api/bridge/clear-jobs", null);
            using (response)
            {
                _notifiedFailedJobIds.Clear();
                await RefreshDashboardSnapshotAsync();
            }
        }
        catch { }
    }

    /// <summary>
    /// Modal picker limited to the printer names cached by the last refresh. It returns the chosen
    /// name, or null when the list is empty or the dialog is cancelled.
    /// </summary>
    private string? PromptForAlternativePrinter()
    {
        if (_cachedPrinterNames.Count == 0)
        {
            ShowUserMessage("لا توجد طابعات متصلة بهذا الكمبيوتر حالياً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        using var dlg = new Form
        {
            Text = "اختيار طابعة بديلة",
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            Font = new Font("Segoe UI", 9.5f),
            Size = new Size(440, 195),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };

        var lbl = new Label { Text = "اختر الطابعة التي ترغب بإرسال المستند إليها الآن:", Dock = DockStyle.Top, Height = 36, Padding = new Padding(12, 10, 12, 0) };
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 390, Location = new Point(20, 48) };
        foreach (var name in _cachedPrinterNames)
        {
            combo.Items.Add(name);
        }
        // The first printer is preselected, so OK always returns a name.
        combo.SelectedIndex = 0;

        var btnOk = CreateStyledButton("🖨️ طباعة الآن", Color.FromArgb(13, 148, 136), Color.White, 36);
        // Setting DialogResult on the buttons makes them close the dialog with that result, and
        // AcceptButton and CancelButton map Enter and Escape to them.
        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(20, 96);

        var btnCancel = CreateStyledButton("إلغاء", Color.FromArgb(100, 116, 139), Color.White, 36);
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(165, 96);

        dlg.Controls.Add(lbl);
        dlg.Controls.Add(combo);
        dlg.Controls.Add(btnOk);
        dlg.Controls.Add(btnCancel);
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;

        return dlg.ShowDialog(this) == DialogResult.OK ? combo.SelectedItem?.ToString() : null;
    }

    // =========================================================================
    //                           SCM /INSTALL CONTROLS
    // =========================================================================

    private async Task HandleInstallWindowsServiceClickAsync(bool silentSuccess = false)
    {
        this.Cursor = Cursors.WaitCursor;
        try
        {
            // With admin rights the service is installed by this process and the returned message
            // is shown. Otherwise an elevated copy runs with --install-service, and success is
            // judged by whether the service is Running afterwards.
            if (WindowsServiceManager.IsCurrentProcessAdmin())
            {
                var (ok, message) = await WindowsServiceManager.InstallAndStartServiceAsync();
                // When this process is not hosting the bridge and a restart callback exists, the
                // in-process host is restarted before the refresh.
                if (_isHostingInProcessCallback?.Invoke() == false && _restartInProcessHostCallback != null)
                {
                    await _restartInProcessHostCallback();
                }
                await RefreshDashboardSnapshotAsync();
                // silentSuccess suppresses only the success message; a failure message is still
                // shown. The legacy upgrade path passes true because it has already shown its own
                // prompt.
                if (!silentSuccess || !ok)
                {
                    ShowUserMessage(message, "التشغيل التلقائي", icon: ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            else
            {
                var (_, exitCode, _) = WindowsServiceManager.LaunchElevatedSelfCommand("--install-service");
                var snap = WindowsServiceManager.GetStatusSnapshot();
                // The snapshot is read as soon as LaunchElevatedSelfCommand returns, and only the
                // exit code from its result is used.
                bool serviceNowRunning = string.Equals(snap.ServiceState, "Running", StringComparison.OrdinalIgnoreCase);

                if (_isHostingInProcessCallback?.Invoke() == false && _restartInProcessHostCallback != null)
                {
                    await _restartInProcessHostCallback();
                }

                await RefreshDashboardSnapshotAsync();

                if (serviceNowRunning)
                {
                    if (!silentSuccess)
                    {
                        ShowUserMessage(
                            "تم تفعيل خدمة الطباعة التلقائية بنجاح ✓\n\nستعمل الخدمة تلقائياً في الخلفية عند تشغيل الكمبيوتر.",
                            "تم التفعيل بنجاح",
                            icon: MessageBoxIcon.Information);
                    }
                }
                else if (exitCode != 1223)
                {
                    // 1223: the user cancelled the elevation prompt, so no warning is shown.
                    ShowUserMessage("تعذّر إكمال تفعيل التشغيل التلقائي. يرجى المحاولة مرة أخرى.", "تنبيه", icon: MessageBoxIcon.Warning);
                }
            }
        }
        finally
        {
            this.Cursor = Cursors.Default;
        }
    }

    private async Task HandleUninstallWindowsServiceClickAsync()
    {
        // Asks for confirmation, with No as the default button, before doing anything.
        var confirmResult = ShowUserMessage(
            "هل ترغب بإيقاف التشغيل التلقائي لخدمة الطباعة عند فتح الكمبيوتر؟",
            "تأكيد إيقاف التشغيل التلقائي",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        if (confirmResult != DialogResult.Yes) return;

        this.Cursor = Cursors.WaitCursor;
        try
        {
            if (WindowsServiceManager.IsCurrentProcessAdmin())
            {
                var (ok, msg) = await WindowsServiceManager.UninstallServiceAsync();
                // In the admin path, the in-process host is restarted only after a successful
                // uninstall.
                if (ok && _isHostingInProcessCallback?.Invoke() == false && _restartInProcessHostCallback != null)
                {
                    await _restartInProcessHostCallback();
                }
                await RefreshDashboardSnapshotAsync();
                ShowUserMessage(msg, "التشغيل التلقائي", icon: MessageBoxIcon.Information);
            }
            else
            {
                WindowsServiceManager.LaunchElevatedSelfCommand("--uninstall-service");
                var snap = WindowsServiceManager.GetStatusSnapshot();
                // Without admin rights no result message is shown. The host restart depends on the
                // snapshot showing no installed service, and the refresh updates the controls
                // either way.
                if (!snap.IsServiceInstalled && _isHostingInProcessCallback?.Invoke() == false && _restartInProcessHostCallback != null)
                {
                    await _restartInProcessHostCallback();
                }
                await RefreshDashboardSnapshotAsync();
            }
        }
        finally
        {
            this.Cursor = Cursors.Default;
        }
    }

    private async Task ExitFromTrayMenuAsync()
    {
        // Confirms with No as the default button, then ends the application's UI.
        var confirmExit = ShowUserMessage(
            "هل تريد إيقاف برنامج الطباعة وإخفاء أيقونته من جانب الساعة؟\n\nملاحظة: عند إيقافه لن تتم طباعة الفواتير وأذون المستودعات تلقائياً حتى تعيد تشغيله.",
            "تأكيد إيقاف خدمة الطباعة",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (confirmExit != DialogResult.Yes) return;

        // Remember the user's explicit exit for the current boot.
        WindowsServiceSessionLauncher.MarkUserExitedTrayForCurrentBoot();
        // _allowRealExit must be set before Close, or OnFormClosing would cancel the close and
        // hide the window to the tray. The icon is hidden at once, so it leaves the tray even
        // while the host is stopping.
        _allowRealExit = true;
        _notifyIcon.Visible = false;

        // The in-process host is stopped, and awaited, only when this process is hosting it.
        if (_isHostingInProcessCallback?.Invoke() == true && _stopInProcessHostCallback != null)
        {
            await _stopInProcessHostCallback();
        }

        // Close runs first, then the caller's exit callback, then ExitThread, which ends this
        // thread's message loop.
        this.Close();
        _onRealExit?.Invoke();
        Application.ExitThread();
    }

    // =========================================================================
    //                           SYSTEM HELPERS
    // =========================================================================

    private void OpenDataFolder()
    {
        // Opens the cached data folder when it is non-empty and exists, otherwise the
        // application's base directory. A failure to start Explorer is ignored.
        string folder = !string.IsNullOrWhiteSpace(_cachedAppDataFolder) && Directory.Exists(_cachedAppDataFolder)
            ? _cachedAppDataFolder
            : AppContext.BaseDirectory;

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
        catch { }
    }

    private static DataGridView CreateBaseGrid()
    {
        // Shared read-only grid style: full-row single selection, no row headers, no user-added or
        // deleted rows, right-aligned cells and 34-pixel rows. Having no new-row placeholder is
        // what lets PopulatePendingGrids style Rows[^1].
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            EnableHeadersVisualStyles = false,
            GridColor = Color.FromArgb(226, 232, 240),
            RowTemplate = { Height = 34 }
        };

        // EnableHeadersVisualStyles is false above, so these header colours are used instead of
        // the system theme.
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(241, 245, 249),
            ForeColor = Color.FromArgb(15, 23, 42),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleRight,
            Padding = new Padding(6, 4, 6, 4)
        };
        grid.ColumnHeadersHeight = 36;

        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = Color.FromArgb(30, 41, 59),
            SelectionBackColor = Color.FromArgb(224, 242, 254),
            SelectionForeColor = Color.FromArgb(15, 23, 42),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            Alignment = DataGridViewContentAlignment.MiddleRight,
            Padding = new Padding(6, 0, 6, 0)
        };

        return grid;
    }

    private static DataGridViewButtonColumn CreateGridButtonColumn(string name, string headerText, string buttonText, int width)
    {
        // UseColumnTextForButtonValue makes every cell show buttonText, so the rows hold no value
        // in this column and the handlers tell the buttons apart by the column Name.
        return new DataGridViewButtonColumn
        {
            Name = name,
            HeaderText = headerText,
            Text = buttonText,
            UseColumnTextForButtonValue = true,
            Width = width,
            FlatStyle = FlatStyle.Popup,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.75f, FontStyle.Bold),
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(2, 0, 2, 1)
            }
        };
    }

    private static CenteredButton CreateStyledButton(string text, Color backColor, Color foreColor, int height = 36)
    {
        // Every styled button is a CenteredButton, with a default height of 36 pixels.
        return new CenteredButton(text, backColor, foreColor, height);
    }
}
