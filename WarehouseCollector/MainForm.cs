/*
 * Runs a Windows Forms weighing station that pairs a stable gross weight from a serial scale with
 * a camera photo, saves the pair locally and uploads it to the ERP. A 100 ms timer drives the
 * background work: it refreshes the weight display, warms the camera, schedules uploads every 15
 * seconds and polls the ERP every second for remote photo jobs and camera tests. Button handlers
 * and timer work go through Run, and busy flags keep overlapping operations apart and decide which
 * controls are enabled. Local and remote captures both end in CaptureOnce, which writes to the
 * outbox that UploadPending later drains.
 */
namespace WarehouseCollector;

public sealed class MainForm : Form
{
    /// <summary>
    /// Everything a single capture needs. JobId is empty for captures started on this form and
    /// holds the ERP job id for remote ones. ReadingId and ExpectedKg are what CaptureOnce
    /// re-confirms against the scale before the photo.
    /// </summary>
    sealed record CaptureTarget(Merchant Project, Batch Batch, string Scope, string BoxNo, string JobId, DateTimeOffset Deadline, string ReadingId, decimal ExpectedKg);
    private Settings settings;
    private readonly Outbox outbox;
    /// <summary>
    /// Cancelled when the form closes; Run checks it so operations cut short by closing raise no
    /// error messages.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private readonly StableWindow scale = new();
    /// <summary>
    /// Drives Tick. The next* fields are TickCount64 deadlines checked on these ticks, and setting
    /// one to 0 makes that work run on the next tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 100 };
    private ErpClient? api;
    private CameraClient? camera;
    /// <summary>
    /// Together these keep camera warm-ups from overlapping and space them at least 5000 ms apart.
    /// </summary>
    private bool warmingCamera;
    private long nextCameraWarm;
    private ScaleConnection? connection;
    private readonly TextBox username = new() { Width = 125, PlaceholderText = "ERP 员工账号" };
    private readonly TextBox password = new() { Width = 145, UseSystemPasswordChar = true, PlaceholderText = "ERP 密码" };
    private readonly TextBox search = new() { Width = 250, PlaceholderText = "扫码 / 进仓编号 / 搜索货品" };
    private readonly ComboBox projects = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly ComboBox batches = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560 };
    private readonly ComboBox scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly ComboBox boxes = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly Label loginStatus = Label("请使用 ERP 员工账号登录"), message = Label("先配置设备，再连接地磅并测试抓拍。"), weight = Label("— kg"), scaleStatus = Label("地磅未连接"), targetInfo = Label("尚未选择进仓单"), queueSummary = Label("");
    private readonly Label pageLabel = Label(""), remoteStatus = Label("手机远程称重：未启用");
    private readonly TextBox raw = new() { ReadOnly = true, Multiline = true, Height = 52, Dock = DockStyle.Top };
    private readonly PictureBox preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(236, 241, 243) };
    private readonly ListView queue = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    private readonly CheckBox receiveRemote = new() { Text = "同步当前商家的实时重量，并接收 ERP 拍照指令", AutoSize = true, Checked = true };
    private readonly Button login = Button("登录"), configure = Button("设备设置"), connect = Button("连接地磅"), testCamera = Button("测试抓拍"), arm = Button("拍照并保存重量"), retry = Button("重试待上传"), scan = Button("扫码定位"), find = Button("搜索列表"), previous = Button("上一页"), next = Button("下一页");
    /// <summary>
    /// Busy flags shared by all async operations; EnableControls and Tick read them to lock
    /// controls and to skip work that would overlap.
    /// </summary>
    private bool capturing, uploading, polling, lookingUp, loggingIn;
    /// <summary>
    /// lookupVersion is bumped whenever a pending batch lookup result should be discarded;
    /// LoadBatches and Resolve apply their result only if the version they took is still current.
    /// pages stays 0 until the first page loads.
    /// </summary>
    private int lookupVersion, page = 1, pages;
    /// <summary>
    /// Increments on every disconnect or reconfiguration, so callbacks still queued from an older
    /// ScaleConnection see a mismatched session and do nothing.
    /// </summary>
    private int serialSession;
    private long nextUpload, nextPoll, nextHeartbeat;
    /// <summary>
    /// Target consumed by CaptureOnce; StopArm clears it when the selection changes.
    /// </summary>
    private CaptureTarget? active;

    static Label Label(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(0, 5, 0, 5), MaximumSize = new Size(1000, 0) };
    private static Button Button(string text) => new() { Text = text, AutoSize = true, MinimumSize = new Size(90, 34) };
    /// <summary>
    /// Wrapping row that lays controls out left to right and grows with its content.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] children) { var r = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Padding = new Padding(0, 3, 0, 3) }; r.Controls.AddRange(children); return r; }

    /// <summary>
    /// Builds the layout, wires every event to Run-wrapped handlers and starts the timer; startup,
    /// when given, logs in once after the form is first shown.
    /// </summary>
    public MainForm(StartupLogin? startup = null)
    {
        settings = LocalSettings.Load();
        outbox = new Outbox(Path.Combine(LocalSettings.Root, "records"));
        Text = "物流地磅采集 · 新版 ERP";
        Width = 1240; Height = 920; MinimumSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
        var container = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5, };
        container.RowStyles.Add(new RowStyle(SizeType.AutoSize)); container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        container.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); container.RowStyles.Add(new RowStyle(SizeType.Absolute, 185));
        container.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Controls.Add(container);

        var open = Button("打开 ERP"); open.Click += (_, _) => OpenUrl(settings.ServerOrigin + "/warehouse-projects");
        container.Controls.Add(Row(username, password, login, loginStatus, configure, open), 0, 0);
        container.Controls.Add(message, 0, 1); message.ForeColor = Color.FromArgb(18, 87, 63);
        var workspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57)); workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        container.Controls.Add(workspace, 0, 2);
        var stepPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 12, 0) };
        var steps = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        stepPanel.Controls.Add(steps);
        workspace.Controls.Add(stepPanel, 0, 0);
        workspace.Controls.Add(preview, 1, 0);
        scope.Items.AddRange(["整单称重（全部货物一次上磅）", "分箱称重（每个箱号单独称重）"]); scope.SelectedIndex = 0;
        Add(Row(Label("商家项目"), projects)); Add(Row(search, scan, find)); Add(batches); Add(Row(previous, pageLabel, next));
        Add(targetInfo); Add(Row(scope, boxes)); Add(receiveRemote); Add(remoteStatus); Add(Row(connect, testCamera));
        weight.Font = new Font("Microsoft YaHei UI", 34, FontStyle.Bold); Add(weight); Add(scaleStatus); Add(raw);
        Add(Row(arm)); Add(Label("在 ERP 网页选进仓单，核对实时重量后点“拍照并保存”。也可以在这里选单后手动拍照。仅显示重量不会自动保存。"));

        queue.Columns.Add("采集时间", 150); queue.Columns.Add("商家 / 进仓单", 230); queue.Columns.Add("对象 / kg", 150); queue.Columns.Add("上传状态", 560);
        container.Controls.Add(queue, 0, 3);
        var openRecords = Button("打开本机记录"); openRecords.Click += (_, _) => OpenUrl(outbox.Root); container.Controls.Add(Row(queueSummary, retry, openRecords), 0, 4);
        login.Click += (_, _) => Run(Login);
        configure.Click += (_, _) => Run(Configure);
        connect.Click += (_, _) => Run(Connect);
        testCamera.Click += (_, _) => Run(TestCamera);
        // Changing the merchant drops any armed target, invalidates lookups in flight, restarts
        // paging and forces a heartbeat so the ERP sees the new project right away.
        projects.SelectedIndexChanged += (_, _) => { StopArm(); lookupVersion++; page = 1; batches.Items.Clear(); UpdateTarget(); Run(LoadBatches); nextHeartbeat = 0; };
        batches.SelectedIndexChanged += (_, _) => { StopArm(); UpdateTarget(); };
        scope.SelectedIndexChanged += (_, _) => { StopArm(); boxes.Enabled = scope.SelectedIndex == 1; };
        boxes.SelectedIndexChanged += (_, _) => StopArm();
        scan.Click += (_, _) => Run(Resolve);
        find.Click += (_, _) => { page = 1; Run(LoadBatches); };
        // Enter in the search box resolves like the scan button, and the key press is suppressed.
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Run(Resolve); } };
        previous.Click += (_, _) => { if (page > 1) { page--; Run(LoadBatches); } };
        next.Click += (_, _) => { if (page < pages) { page++; Run(LoadBatches); } };
        arm.Click += (_, _) => Run(CaptureLocal);
        receiveRemote.CheckedChanged += (_, _) => { nextHeartbeat = nextPoll = 0; };
        // Unblocks every pending record and makes it due now (NextAttemptAt is MinValue) while
        // keeping its attempt count, then uploads straight away.
        retry.Click += (_, _) => Run(async () => { foreach (var b in outbox.Pending()) outbox.Status(b, new QueueStatus("等待重试", false, b.Status.Attempts, DateTimeOffset.MinValue)); await UploadPending(); });
        tick.Tick += (_, _) => Tick(); tick.Start();
        // Closing is refused while a photo is being saved or uploaded so that work is not cut off;
        // otherwise the timer stops before life is cancelled and the devices and ERP client are
        // disposed.
        FormClosing += (_, e) => { if (capturing || uploading) { e.Cancel = true; Notify("正在保存或上传，请等待本次结束后关闭程序。", false); return; } tick.Stop(); life.Cancel(); connection?.Dispose(); camera?.Dispose(); api?.Dispose(); preview.Image?.Dispose(); };
        RefreshQueue(); EnableControls(); Shown += (_, _) =>
        {
            var work = Screen.FromControl(this).WorkingArea;
            // Shrinks the window to fit the working area with 20 px to spare, then centres it;
            // e.g. a 1240x920 window on a 1366x728 working area becomes 1240x708.
            Size = new Size(Math.Min(Width, work.Width - 20), Math.Min(Height, work.Height - 20));
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
        };
        if (startup is not null)
            Shown += (_, _) =>
            {
                // startup is nulled before use so the credential is used only once, and it is
                // disposed after the login attempt whether that succeeds or fails.
                var credential = startup;
                startup = null;
                if (credential is not null)
                    Run(async () => { try { await LoginViaApi(credential.Username, credential.Password, credential.Origin); } finally { credential.Dispose(); } });
            };

        // Appends a control as a new auto-sized row at the bottom of the step column.
        void Add(Control c) { steps.RowStyles.Add(new RowStyle(SizeType.AutoSize)); steps.Controls.Add(c, 0, steps.RowCount++); }
    }

    private void OpenUrl(string target)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Notify(ex.Message, true); }
    }

    /// <summary>
    /// async void bridge between event handlers and async work: failures become a message instead
    /// of an unhandled exception, and controls are re-enabled afterwards. Cancellations are
    /// reported as a timeout unless the form is closing.
    /// </summary>
    private async void Run(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { if (!life.IsCancellationRequested) Notify("操作超时，请检查设备或网络后重试", true); }
        catch (Exception ex) { if (!life.IsCancellationRequested) Notify(ex.Message, true); }
        finally { if (!IsDisposed) EnableControls(); }
    }

    private void Notify(string text, bool error = false) { if (IsDisposed) return; message.Text = text; message.ForeColor = error ? Color.Firebrick : Color.FromArgb(18, 87, 63); }
    /// <summary>
    /// Recomputes the Enabled state of the controls from the busy flags and current selections; it
    /// runs at the end of each Run and on every tick. Uploading only locks login, settings and
    /// retry, so weighing can go on while the outbox drains.
    /// </summary>
    private void EnableControls()
    {
        var loginLocked = capturing || polling || lookingUp || loggingIn;
        login.Enabled = !loginLocked && !uploading;
        configure.Enabled = !loginLocked && !uploading;
        username.Enabled = password.Enabled = login.Enabled;
        connect.Enabled = testCamera.Enabled = !loginLocked;
        projects.Enabled = !loginLocked && api?.User is not null;
        scan.Enabled = find.Enabled = batches.Enabled = search.Enabled = !loginLocked && projects.SelectedItem is Merchant;
        scope.Enabled = !loginLocked; boxes.Enabled = !loginLocked && scope.SelectedIndex == 1;
        // Photographing is offered only when logged in, connected to the scale, a batch is picked
        // and the scale currently reports a stable reading.
        arm.Enabled = !loginLocked && api?.User is not null && connection != null && batches.SelectedItem is Batch && scale.Ready(Environment.TickCount64) is not null;
        receiveRemote.Enabled = !loginLocked;
        retry.Enabled = !uploading && api?.User is not null;
        previous.Enabled = !loginLocked && page > 1; next.Enabled = !loginLocked && page < pages;
    }

    private Task Login() => LoginViaApi(username.Text.Trim(), password.Text, settings.ServerOrigin);

    /// <summary>
    /// Refuses a login whose origin, passed through AddressPolicy.Erp, differs from the configured
    /// server's. Bumping lookupVersion and replacing api makes any lookup still in flight discard
    /// its result.
    /// </summary>
    private async Task LoginViaApi(string account, string secret, string expectedOrigin)
    {
        if (AddressPolicy.Erp(expectedOrigin, false) != AddressPolicy.Erp(settings.ServerOrigin, false)) throw new InvalidOperationException("ERP 登录目标与当前配置不一致");
        loggingIn = true;
        StopArm();
        lookupVersion++;
        EnableControls();
        try
        {
            api?.Dispose();
            api = new ErpClient(settings.ServerOrigin, null, allowTestLoopback: false);
            projects.Items.Clear(); batches.Items.Clear();
            var op = await api.Login(account, secret, life.Token);
            // The local copy of the secret and the password box are cleared as soon as the ERP
            // accepts the login; finally clears the box again when login fails.
            secret = ""; password.Clear();
            loginStatus.Text = "已登录：" + op.DisplayName;
            var list = await api.Projects(life.Token);
            projects.Items.AddRange([.. list]);
            if (list.Length > 0) projects.SelectedIndex = 0;
            Notify("登录成功；手机任务使用当前选中的商家项目。", false);
            // Zeroed so upload, heartbeat and polling run on the next tick under the new account.
            nextUpload = nextHeartbeat = nextPoll = 0;
        }
        finally
        {
            password.Clear();
            loggingIn = false;
        }
    }

    /// <summary>
    /// Modal settings dialog. On OK the scale connection and the cached camera are dropped so both
    /// are rebuilt from the new settings, and the ERP session is dropped only if the server origin
    /// changed. It completes synchronously and returns a finished task to fit Run.
    /// </summary>
    private Task Configure()
    {
        using var form = new SettingsForm(settings);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            serialSession++;
            connection?.Dispose(); connection = null; scale.Reset(); connect.Text = "连接地磅";
            bool erpChanged = settings.ServerOrigin != form.Value.ServerOrigin;
            camera?.Dispose(); camera = null; settings = form.Value; nextCameraWarm = 0;
            if (erpChanged)
            {
                api?.Dispose(); api = null; projects.Items.Clear(); batches.Items.Clear();
                loginStatus.Text = "ERP 地址已修改，请重新登录";
            }
            Notify("设备配置已保存，连接地磅并测试抓拍后即可称重。", false);
            nextHeartbeat = 0;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Toggles the scale connection. When connecting, the protocol and a fresh session number are
    /// captured for the callbacks, which are posted back to the UI thread through Post.
    /// </summary>
    private Task Connect()
    {
        if (connection is not null)
        {
            serialSession++;
            connection.Dispose(); connection = null; scale.Reset(); connect.Text = "连接地磅"; scaleStatus.Text = "地磅已断开"; nextHeartbeat = 0;
            return Task.CompletedTask;
        }
        // An empty Port means no COM port has been configured yet.
        if (settings.Port.Length == 0) throw new InvalidOperationException("先打开设备设置，选择地磅 COM 端口和实际串口参数");

        scale.Reset();
        var selectedProtocol = settings.Protocol;
        var session = ++serialSession;
        connection = new ScaleConnection(settings, (frame, observedAt, receivedTick) => Post(() =>
        {
            // Frames from a connection that has since been closed or replaced are ignored.
            if (session != serialSession) return;
            // Shows CR and LF as visible \r and \n escapes so the raw frame stays on one line.
            raw.Text = frame.Replace("\r", "\\r").Replace("\n", "\\n");
            // Each frame is parsed with the protocol chosen at connect time, not the current
            // settings, and passed on with the tick at which it arrived.
            scale.Observe(X80.Parse(frame, selectedProtocol, observedAt), receivedTick);
        }), error => Post(() =>
        {
            if (session != serialSession) return;
            // A serial error tears the connection down the same way a manual disconnect does, and
            // also clears any armed target.
            serialSession++;
            connection?.Dispose(); connection = null; scale.Reset(); StopArm(); connect.Text = "连接地磅"; Notify(error, true); nextHeartbeat = 0;
        }));
        connect.Text = "断开地磅"; Notify("串口已打开，等待仪表数据。仅 ST / GS 的稳定毛重允许采集。", false); nextHeartbeat = 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marshals a callback onto the UI thread; a handle destroyed between the check and BeginInvoke
    /// throws InvalidOperationException, which is swallowed.
    /// </summary>
    private void Post(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The camera client is created lazily from settings and cached until Configure discards it.
    /// </summary>
    private CameraClient Camera() => camera ??= settings.Camera();

    /// <summary>
    /// Background warm-up started by Tick; failures are ignored here, and the flag stops a second
    /// warm-up from starting while one runs.
    /// </summary>
    private async Task WarmCamera()
    {
        warmingCamera = true;
        try { await Camera().Warm(life.Token); }
        catch { }
        finally { warmingCamera = false; }
    }

    /// <summary>
    /// The camera counts as configured only when address, user and password are all non-empty.
    /// </summary>
    private bool CameraConfigured => settings.CameraAddress.Length > 0 && settings.CameraUser.Length > 0 && settings.CameraPassword.Length > 0;

    private void Preview(byte[] bytes)
    {
        // The image is copied into a new Bitmap so it no longer depends on the stream disposed
        // here, and the old preview is disposed only after the new one is shown.
        using var s = new MemoryStream(bytes); using var img = Image.FromStream(s); var previous = preview.Image; preview.Image = new Bitmap(img); previous?.Dispose();
    }

    /// <summary>
    /// Local camera check: capturing stops timer uploads and polls during the shot, and nothing is
    /// saved or uploaded.
    /// </summary>
    private async Task TestCamera()
    {
        capturing = true; EnableControls();
        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var jpeg = await Camera().Capture(life.Token);
            Preview(jpeg);
            Notify($"摄像头抓拍成功，用时 {stopwatch.Elapsed.TotalMilliseconds:0} 毫秒。此测试照片未关联进仓单，也未上传 ERP。", false);
        }
        finally { capturing = false; }
    }

    /// <summary>
    /// Handles a camera test requested from the ERP web page: claims it unless the heartbeat
    /// already did, captures, previews and uploads the photo, and reports failure back to the ERP
    /// before rethrowing.
    /// </summary>
    private async Task RemoteCameraTest(ErpClient client, Merchant project, CameraTestJob job, bool alreadyClaimed = false)
    {
        capturing = true;
        EnableControls();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        // The whole test gets until the job expires, clamped to 1–60 seconds; a job expiring in 90
        // s gets 60 s, one already expired gets 1 s.
        deadline.CancelAfter(TimeSpan.FromSeconds(Math.Clamp((job.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds, 1, 60)));
        try
        {
            // A job already "claimed" that this call did not claim is left over from an
            // interrupted run, so it fails instead of being resumed.
            if (job.Status == "claimed" && !alreadyClaimed) throw new InvalidOperationException("程序恢复后发现中断的摄像头测试，请从网页重新点击拍照");
            if (!alreadyClaimed) await client.CameraTestAction(project.Id, job.Id, settings.StationId, "claim", null, deadline.Token);
            Notify("收到 ERP 摄像头测试指令，正在抓拍。本次不读取地磅、不生成称重记录。", false);
            var captureClock = System.Diagnostics.Stopwatch.StartNew();
            var jpeg = await Camera().Capture(deadline.Token);
            var capturedAt = DateTimeOffset.UtcNow;
            var captureMs = captureClock.Elapsed.TotalMilliseconds;
            Preview(jpeg);
            // Upload is retried on network errors: attempts 0 and 1 wait 500 ms and try again,
            // while the third failure, or any failure once the deadline has passed, propagates.
            for (var attempt = 0; ; attempt++)
            {
                try { await client.UploadCameraTest(project.Id, job.Id, settings.StationId, capturedAt, jpeg, deadline.Token); break; }
                catch (HttpRequestException) when (attempt < 2 && !deadline.IsCancellationRequested) { await Task.Delay(500, deadline.Token); }
            }
            Notify($"测试照片已同步到 ERP，摄像头取图 {captureMs:0} 毫秒；未关联进仓单，也未保存重量。", false);
        }
        catch (Exception ex)
        {
            // Failure is reported under its own 5-second token because the deadline token may
            // already be cancelled. The message is cut to at most 280 characters, and any error
            // from reporting is dropped so the original exception is rethrown.
            using var failed = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            failed.CancelAfter(TimeSpan.FromSeconds(5));
            try { await client.CameraTestAction(project.Id, job.Id, settings.StationId, "fail", ex.Message[..Math.Min(280, ex.Message.Length)], failed.Token); } catch { }
            throw;
        }
        finally { capturing = false; nextHeartbeat = 0; }
    }

    /// <summary>
    /// Rebuilds the box list from the selected batch, listing each distinct BoxNo among its items
    /// once and selecting the first.
    /// </summary>
    private void UpdateTarget()
    {
        boxes.Items.Clear();
        if (batches.SelectedItem is Batch batch)
        {
            targetInfo.Text = batch.ToString();
            boxes.Items.AddRange([.. batch.Items.Select(i => i.BoxNo).Distinct()]);
            if (boxes.Items.Count > 0) boxes.SelectedIndex = 0;
        }
        else targetInfo.Text = "尚未选择进仓单";
        EnableControls();
    }

    /// <summary>
    /// Loads one page of the selected merchant's batches filtered by the search text. Both the
    /// version and the client are checked after the await, so results are dropped if a newer lookup
    /// started or a login replaced api meanwhile. lookingUp is cleared only by the newest lookup.
    /// </summary>
    private async Task LoadBatches()
    {
        if (api?.User is null || projects.SelectedItem is not Merchant project) return;
        var version = ++lookupVersion;
        var client = api;
        lookingUp = true; EnableControls();
        try
        {
            var (items, total) = await client.Batches(project.Id, search.Text.Trim(), page, life.Token);
            if (version != lookupVersion || !ReferenceEquals(api, client)) return;
            // total is used as the page count, and the label never shows fewer than one page, e.g.
            // "1 / 1" when total is 0.
            batches.Items.Clear(); batches.Items.AddRange([.. items]); pages = total; pageLabel.Text = $"{page} / {Math.Max(1, pages)}";
            if (items.Length > 0) batches.SelectedIndex = 0;
        }
        finally { if (version == lookupVersion) lookingUp = false; }
    }

    /// <summary>
    /// Looks up a single batch by the scanned or typed code and shows it as the only choice; only
    /// batches still in "draft" status are accepted. Stale results are dropped as in LoadBatches.
    /// </summary>
    private async Task Resolve()
    {
        if (api?.User is null || projects.SelectedItem is not Merchant project) return;
        StopArm();
        var version = ++lookupVersion;
        var client = api;
        lookingUp = true; EnableControls();
        try
        {
            var batch = await client.Resolve(project.Id, search.Text.Trim(), life.Token);
            if (version != lookupVersion || !ReferenceEquals(client, api)) return;
            if (batch.Status != "draft") throw new InvalidOperationException("此进仓单已结束，请选择未入库的进仓单");
            // The page label shows the scan text instead of a page count, as this list is a single
            // lookup result.
            batches.Items.Clear(); batches.Items.Add(batch); batches.SelectedIndex = 0; pageLabel.Text = "扫码定位";
        }
        finally { if (version == lookupVersion) lookingUp = false; }
    }

    /// <summary>
    /// Manual capture: checks settings, takes the current stable reading, tells the ERP the station
    /// is busy, then re-confirms the same reading before arming a target with a 30-second deadline
    /// and calling CaptureOnce.
    /// </summary>
    private async Task CaptureLocal()
    {
        if (api?.User is null || projects.SelectedItem is not Merchant project || batches.SelectedItem is not Batch batch || connection is null) return;
        // Builds and at once disposes a camera client, so an exception from settings.Camera()
        // stops the capture before anything is sent.
        using (settings.Camera()) { }
        if (settings.Protocol == "diagnostic") throw new InvalidOperationException("诊断模式不能称重，请按现场仪表设置选择 tF=0 或 tF=5");
        if (scope.SelectedIndex == 1 && boxes.SelectedItem is null) throw new InvalidOperationException("请选择对应箱号");
        var reading = scale.Ready(Environment.TickCount64) ?? throw new InvalidOperationException("请等待实时重量稳定后再点拍照");
        // ReadingId is taken right after the stable reading so the later Confirm can tell whether
        // the scale moved on while the heartbeat was in flight.
        var confirmedId = scale.ReadingId;
        polling = true;
        EnableControls();
        try
        {
            // A true result is treated as a web photo job already pending for this station; that
            // exception is not caught below and aborts the capture. Network failures and timeouts
            // (unless the form is closing) only warn, and weighing continues offline.
            if (await api.Heartbeat(project.Id, settings.StationId, settings.StationName, "busy", life.Token, scale.Telemetry(Environment.TickCount64), CameraConfigured))
                throw new InvalidOperationException("采集站已有网页拍照任务，请等待结果或在网页取消");
        }
        catch (HttpRequestException) { Notify("ERP 暂时离线，本次将保存在本机，恢复后补传。", false); }
        catch (TaskCanceledException) when (!life.IsCancellationRequested) { Notify("ERP 暂时无响应，本次将保存在本机，恢复后补传。", false); }
        finally { polling = false; }

        // Second confirmation after the heartbeat round trip: the same reading id and gross weight
        // must still hold, or the capture stops.
        reading = scale.Confirm(confirmedId, reading.GrossKg, Environment.TickCount64) ?? throw new InvalidOperationException("重量已变化或数据中断，请核对后重新点拍照");
        // Whole-batch scope uses an empty box number; JobId is empty because the ERP did not
        // request this capture.
        active = new CaptureTarget(project, batch, scope.SelectedIndex == 0 ? "batch" : "box", scope.SelectedIndex == 0 ? "" : boxes.Text, "", DateTimeOffset.UtcNow.AddSeconds(30), confirmedId, reading.GrossKg);
        await CaptureOnce(reading);
    }

    /// <summary>
    /// Selection changes clear the armed target, but not while a capture runs; CaptureOnce clears
    /// it itself when done.
    /// </summary>
    private void StopArm() { if (!capturing) active = null; }

    /// <summary>
    /// Runs every 100 ms: refreshes weight and status text and starts a camera warm-up every 5 s,
    /// an upload pass every 15 s and an ERP poll every second, each only when the work it would
    /// overlap is idle.
    /// </summary>
    private void Tick()
    {
        if (IsDisposed) return;
        var now = Environment.TickCount64;
        var reading = scale.Ready(now);
        var fresh = scale.Fresh(now);
        if (CameraConfigured && !warmingCamera && !capturing && now >= nextCameraWarm)
        {
            nextCameraWarm = now + 5000;
            // Not awaited; WarmCamera swallows its own errors and resets warmingCamera when done.
            WarmCamera();
        }
        // Shows the latest fresh reading even if unstable, with up to three decimals, e.g. 1250.50
        // becomes "1250.5 kg".
        weight.Text = fresh is null ? "— kg" : $"{fresh.GrossKg:0.###} kg";
        // Picks the first matching case: no connection, stable and ready, no fresh data, a reading
        // whose Kind is not "GS", or gross but not yet stable.
        scaleStatus.Text = connection is null ? "地磅未连接" : reading is not null ? "稳定毛重 · 可以采集" : fresh is null ? "等待有效仪表数据" : fresh.Kind != "GS" ? "当前是净重或皮重，请切换为毛重输出" : "等待稳定重量（或数据已过期）";
        if (!capturing && !uploading && now >= nextUpload) { nextUpload = now + 15000; Run(UploadPending); }
        if (!polling && !lookingUp && !loggingIn && !capturing && now >= nextPoll) { nextPoll = now + 1000; Run(PollRemote); }
        EnableControls();
    }

    /// <summary>
    /// Shared end point of local and remote captures: confirms the armed reading, photographs,
    /// checks that the weight held through the shot and the deadline was not passed, then stamps
    /// the photo and saves it with its metadata to the outbox.
    /// </summary>
    private async Task CaptureOnce(ScaleReading reading)
    {
        var target = active ?? throw new InvalidOperationException("没有选定进仓单");
        var client = api ?? throw new InvalidOperationException("请先登录");
        var op = client.User ?? throw new InvalidOperationException("请先登录");
        // The finally block resets the scale and clears active whatever happens, so each capture
        // needs a new stable reading and a new target.
        capturing = true;
        // Snapshot so that any change of scale.Generation during the photo fails the capture.
        var generation = scale.Generation;
        EnableControls();
        var saved = false;
        try
        {
            if (scale.Confirm(target.ReadingId, target.ExpectedKg, Environment.TickCount64) is null) throw new InvalidOperationException("重量已变化或数据中断，请重新确认后拍照");
            var jpeg = await Camera().Capture(life.Token);
            var paired = scale.Ready(Environment.TickCount64);
            var capturedAt = DateTimeOffset.UtcNow;
            // The photo counts only if the generation is unchanged, a stable reading still exists
            // with exactly the same gross weight and the deadline has not passed; otherwise
            // nothing is saved.
            if (scale.Generation != generation || paired is null || paired.GrossKg != reading.GrossKg || capturedAt > target.Deadline) throw new InvalidOperationException("抓拍期间重量变化、串口数据中断或任务超时，本次未保存，请重新称重");
            // CaptureId is the ERP job id for remote captures, which lets PollRemote skip jobs
            // already in the outbox, or a new GUID for local ones.
            var metadata = new CaptureMetadata(target.JobId.Length > 0 ? target.JobId : Guid.NewGuid().ToString("D"), target.Project.Id, target.Batch.Id, op.Id,
                settings.StationId, settings.StationName, target.Scope, target.BoxNo, target.Batch.Revision, paired.GrossKg, paired.Protocol, paired.Raw, capturedAt, paired.ObservedAt, target.JobId, target.ReadingId);
            var envelope = new CaptureEnvelope(client.Origin, target.Project.Name, target.Batch.EntryNo ?? target.Batch.Code, "", metadata);
            jpeg = Photo.Stamp(jpeg, envelope);
            // The digest is taken over the stamped bytes, so it matches the photo that is saved
            // and uploaded.
            envelope = envelope with { PhotoSha256 = Outbox.Digest(jpeg) };
            // saved is set right after the outbox write, so a later error in preview or list
            // refresh is not reported to the ERP as a failed job.
            outbox.Save(envelope, jpeg); saved = true; Preview(jpeg); RefreshQueue(); Notify("重量和照片已保存在本机，等待 ERP 确认上传。", false); nextUpload = 0;
        }
        catch (Exception ex) when (!saved)
        {
            // Remote jobs are marked failed on the ERP with the message cut to 280 characters;
            // errors while reporting are ignored and the original exception is rethrown.
            if (target.JobId.Length > 0)
            {
                try { await client.JobAction(target.Project.Id, target.Batch.Id, target.JobId, "fail", settings.StationId, ex.Message[..Math.Min(ex.Message.Length, 280)], life.Token); }
                catch { }
            }
            throw;
        }
        finally { capturing = false; active = null; scale.Reset(); nextHeartbeat = 0; }
    }

    /// <summary>
    /// Uploads at most 20 due records per pass, only those saved against the same ERP origin by the
    /// logged-in operator, and skips blocked ones.
    /// </summary>
    private async Task UploadPending()
    {
        if (api?.User is null || uploading) return;
        uploading = true; EnableControls();
        try
        {
            var client = api;
            var pending = outbox.Pending().Where(e => e.Envelope.ServerOrigin == client.Origin && e.Envelope.Metadata.OperatorId == client.User.Id && !e.Status.Blocked && e.Status.NextAttemptAt <= DateTimeOffset.UtcNow).Take(20).ToArray();
            foreach (var entry in pending)
            {
                try
                {
                    var receipt = await client.Upload(entry, outbox.Photo(entry));
                    outbox.Status(entry, new QueueStatus($"已保存 · #{receipt.AttachmentId}", false, entry.Status.Attempts, DateTimeOffset.MaxValue));
                    outbox.Acknowledge(entry, receipt);
                }
                catch (ApiException rejected)
                {
                    // An ApiException locks the record (Blocked, never due) until the retry button
                    // unblocks it; network errors and timeouts instead retry in 30 s and end the
                    // pass, leaving later records for the next one.
                    outbox.Status(entry, new QueueStatus($"已锁定：{rejected.Message}", true, entry.Status.Attempts + 1, DateTimeOffset.MaxValue));
                }
                catch (HttpRequestException) { outbox.Status(entry, new QueueStatus("ERP 暂时不可用，将自动续传", false, entry.Status.Attempts + 1, DateTimeOffset.UtcNow.AddSeconds(30))); break; }
                catch (TaskCanceledException) { outbox.Status(entry, new QueueStatus("ERP 无响应，稍后续传", false, entry.Status.Attempts + 1, DateTimeOffset.UtcNow.AddSeconds(30))); break; }
            }
            if (!IsDisposed) RefreshQueue();
        }
        finally { uploading = false; if (!IsDisposed) EnableControls(); }
    }

    /// <summary>
    /// Shows up to 100 pending records, in the reverse of the order Pending returns, with blocked
    /// ones in red; the summary counts all pending records and sent archives.
    /// </summary>
    private void RefreshQueue()
    {
        queue.BeginUpdate(); queue.Items.Clear();
        try
        {
            var pending = outbox.Pending();
            foreach (var entry in pending.Reverse().Take(100))
            {
                var m = entry.Envelope.Metadata;
                // Invariant culture keeps timestamp and weight formats the same under any Windows
                // locale.
                var item = new ListViewItem(m.CapturedAt.ToLocalTime().ToString("MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                item.SubItems.Add(entry.Envelope.ProjectName + " / " + entry.Envelope.BatchLabel);
                item.SubItems.Add((m.Scope == "batch" ? "整单" : m.BoxNo) + " / " + m.GrossKg.ToString(System.Globalization.CultureInfo.InvariantCulture));
                item.SubItems.Add(entry.Status.Message + (entry.Status.Blocked ? "（需处理后重试）" : ""));
                if (entry.Status.Blocked) item.ForeColor = Color.Firebrick;
                queue.Items.Add(item);
            }
            queueSummary.Text = $"待上传 {pending.Count} 条 · 本机已上传存档 {outbox.SentCount} 条";
        }
        finally { queue.EndUpdate(); }
    }

    /// <summary>
    /// Sends a heartbeat at most once per second, then, when the ERP reports online and remote
    /// control is on, runs one camera test or one photo job for the selected merchant. ApiException
    /// pauses polling for 30 s; network failures and timeouts only update the status line.
    /// </summary>
    private async Task PollRemote()
    {
        if (api?.User is null || projects.SelectedItem is not Merchant project) return;
        polling = true; var client = api; EnableControls();
        try
        {
            bool online = false; CameraTestJob? heartbeatCameraTest = null;
            // Reported state is "offline" when remote is turned off, "error" when the scale is
            // disconnected, no camera address is set or the diagnostic protocol is selected, and
            // "idle" otherwise; telemetry is sent only while connected.
            if (Environment.TickCount64 >= nextHeartbeat) { nextHeartbeat = Environment.TickCount64 + 1000; var state = !receiveRemote.Checked ? "offline" : connection is null || settings.CameraAddress.Length == 0 || settings.Protocol == "diagnostic" ? "error" : "idle";
                (online, heartbeatCameraTest) = await client.HeartbeatAndTakeCamera(project.Id, settings.StationId, settings.StationName, state, life.Token, connection is null ? null : scale.Telemetry(Environment.TickCount64), CameraConfigured);
                remoteStatus.Text = receiveRemote.Checked ? $"ERP 采集站：{settings.StationName} · {project.Name} · {(state == "idle" ? "已同步重量，等待人工拍照" : CameraConfigured ? "地磅未连接；可从网页测试摄像头" : "请配置摄像头")}" : "ERP 实时重量与拍照：未启用"; }
            // online is set only by a heartbeat, so polls between heartbeats stop here.
            if (!online || !receiveRemote.Checked) return;
            // A camera test handed over with the heartbeat takes priority; otherwise the first
            // listed test is taken, and RemoteCameraTest still has to claim it.
            var task = heartbeatCameraTest ?? (await client.CameraTests(project.Id, settings.StationId, life.Token)).FirstOrDefault();
            if (task is not null) { await RemoteCameraTest(client, project, task, heartbeatCameraTest is not null); return; }
            // Photo jobs need a connected scale, a camera address and a weighing protocol.
            if (connection is null || settings.CameraAddress.Length == 0 || settings.Protocol == "diagnostic") return;
            var jobs = await client.Jobs(project.Id, settings.StationId, life.Token);
            var pending = outbox.Pending();
            // Jobs whose id already appears as a CaptureId in the outbox were captured earlier and
            // are skipped.
            var job = jobs.FirstOrDefault(j => !pending.Any(p => p.Envelope.Metadata.CaptureId == j.Id));
            if (job?.BatchId is null) return;
            // A job already "claimed" before this program claims it was interrupted, so it is
            // failed rather than retried.
            if (job.Status == "claimed") { await client.JobAction(project.Id, job.BatchId, job.Id, "fail", settings.StationId, "采集程序恢复后发现中断任务，请核对货物并重新发起", life.Token); return; }
            // The scale must still show the reading the web page confirmed; otherwise the job is
            // failed.
            var confirmed = scale.Confirm(job.ExpectedReadingId, job.ExpectedGrossKg, Environment.TickCount64);
            if (confirmed is null) { await client.JobAction(project.Id, job.BatchId, job.Id, "fail", settings.StationId, "网页确认后重量已变化、数据中断或任务版本过旧，请核对实时重量后重新拍照", life.Token); return; }
            var batch = await client.JobAction(project.Id, job.BatchId, job.Id, "claim", settings.StationId, "", life.Token);
            // Setting these selections raises the change handlers, which call StopArm, so active
            // must be assigned after them.
            batches.Items.Clear(); batches.Items.Add(batch); batches.SelectedIndex = 0; scope.SelectedIndex = job.Scope == "batch" ? 0 : 1;
            if (job.Scope == "box") boxes.SelectedItem = job.BoxNo;
            // The job's expiry becomes the capture deadline, and its confirmed reading is what
            // CaptureOnce checks.
            active = new CaptureTarget(project, batch, job.Scope, job.BoxNo, job.Id, job.ExpiresAt, job.ExpectedReadingId, job.ExpectedGrossKg.Value);
            Notify($"收到 ERP 拍照指令：{project.Name} / {batch.EntryNo ?? batch.Code} / {(job.Scope == "batch" ? "整单" : job.BoxNo)}。正在抓拍，请保持货物不动。", false);
            nextHeartbeat = 0;
            await CaptureOnce(confirmed);
        }
        catch (HttpRequestException) { remoteStatus.Text = "ERP 网络暂不可用，手机任务暂停；本机待上传记录会保留。"; }
        catch (TaskCanceledException) { remoteStatus.Text = "ERP 连接超时，手机任务暂不可用。"; }
        catch (ApiException ex) { remoteStatus.Text = ex.Message; nextPoll = Environment.TickCount64 + 30000; }
        finally { polling = false; }
    }
}
