/*
 * Main window for batch-converting PDF files to JPG images. It builds its whole layout in code,
 * restores window bounds and options from a shared Settings object, and keeps a Job list that
 * mirrors the ListView rows one for one. Files added by drop, dialog or constructor appear at
 * once, and their pages are counted in the background, at most three at a time, while a 200 ms
 * timer batches the status refreshes. Convert copies the UI into settings, checks it, then runs
 * each waiting job in turn on the thread pool through Converter and reports page progress on the
 * UI thread. A running flag locks editing until the batch ends or is stopped, and closing saves
 * options and window geometry.
 */
using System.Linq;
namespace PdfToJpg
{
internal class MainForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Shared options object: UiToSettings writes into it, StartConvert and OnFormClosing save it,
    /// and the constructor reads saved window bounds from it.
    /// </summary>
    readonly Settings settings;
    /// <summary>
    /// One Job per list row, in row order; each Job.Item points at its row and each row's Tag
    /// points back at the Job, so removals must touch both collections.
    /// </summary>
    readonly System.Collections.Generic.List<Job> jobs = new System.Collections.Generic.List<Job>();
    /// <summary>
    /// Caps page counting at three files open at once; every CountPagesLater waits on it and
    /// releases it in its finally block.
    /// </summary>
    readonly System.Threading.SemaphoreSlim countGate = new System.Threading.SemaphoreSlim(3);
    /// <summary>
    /// Coalesces refreshes: background counts only set statusDirty, and each tick redraws status
    /// and example at most once.
    /// </summary>
    readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 200 };

    System.Windows.Forms.ListView list;
    System.Windows.Forms.Label dropHint, menuState, startState, progFile, progAll, example;
    System.Windows.Forms.ProgressBar progBar;
    System.Windows.Forms.TableLayoutPanel progRow;
    System.Windows.Forms.Button btnAdd, btnClear, btnHelp, btnUnreg, btnStartUn, btnBrowse, btnExplorer;
    RoundButton btnReport, btnReg, btnStart, btnGo;
    System.Windows.Forms.RadioButton[] rbPages, rbDpi, rbQuality, rbSave;
    System.Windows.Forms.TextBox txtRange, txtDir;
    System.Windows.Forms.ComboBox cmbSub;
    /// <summary>
    /// Set by finished page counts, cleared by the timer tick that then redraws.
    /// </summary>
    bool statusDirty;
    System.Windows.Forms.CheckBox chkOpen;
    System.Windows.Forms.GroupBox gPages, gDpi, gQuality, gSave;
    System.Windows.Forms.ToolStripStatusLabel status;
    readonly System.Windows.Forms.ToolTip tip = new System.Windows.Forms.ToolTip();
    /// <summary>
    /// Created anew for each batch in StartConvert; null until the first batch, hence the
    /// null-conditional cancels.
    /// </summary>
    System.Threading.CancellationTokenSource cts;
    /// <summary>
    /// True only between SetRunning(true) and SetRunning(false); add, remove, drag and enable logic
    /// all check it.
    /// </summary>
    bool running;

    /// <summary>
    /// Used only to time background page counting for the Perf log.
    /// </summary>
    System.DateTime countStart;
    int countLeft;

    public MainForm(Settings s, System.Collections.Generic.IEnumerable<string> initial)
    {
        settings = s;

        // All controls are built while layout is suspended, so layout runs once after Build.
        SuspendLayout();
        Ui.AutoScale(this);
        Text = AppInfo.Name + " " + AppInfo.VersionText;
        Icon = AppInfo.AppIcon;
        Font = Ui.Font;
        BackColor = System.Drawing.Color.FromArgb(243, 243, 243);
        ClientSize = new System.Drawing.Size(820, 754);
        MinimumSize = new System.Drawing.Size(700, 634);
        AllowDrop = true;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Build();
        ResumeLayout(false);
        PerformLayout();

        // A zero width or height means no bounds were saved; saved bounds are reused only if they
        // overlap some screen's working area, otherwise the window stays centered, while the
        // maximized flag applies either way.
        if (s.WinW > 0 && s.WinH > 0)
        {
            var rc = new System.Drawing.Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
            bool onScreen = System.Windows.Forms.Screen.AllScreens.Any(delegate(System.Windows.Forms.Screen x) { return x.WorkingArea.IntersectsWith(rc); });
            if (onScreen)
            {
                StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                Bounds = rc;
            }
            if (s.WinMax) WindowState = System.Windows.Forms.FormWindowState.Maximized;
        }
        // Design-time column widths are in unscaled pixels; with k = 1.5 the 300 px name column
        // becomes 450.
        float k = Ui.K(this);
        if (k != 1f)
            foreach (System.Windows.Forms.ColumnHeader h in list.Columns)
                h.Width = (int)(h.Width * k);
        if (!Shot.On) FitToScreen();
        Shot.Attach(this, new System.Drawing.Size(820, 754));
        // Must run after Build, since it indexes the radio arrays and sets the text boxes.
        LoadSettingsToUi();

        // The IsDisposed check stops a late tick from touching controls after the form is gone.
        statusTimer.Tick += delegate { if (statusDirty && !IsDisposed) { statusDirty = false; UpdateStatus(); UpdateExample(); } };
        statusTimer.Start();

        // AddFiles returns at once on a null sequence, so a missing startup list is fine.
        AddFiles(initial);
        RefreshMenuState();
    }

    void Build()
    {
        // One column; its rows are styled and filled at the end of Build.
        var root = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, Padding = new System.Windows.Forms.Padding(12, 12, 12, 6) };
        root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        Controls.Add(root);

        // The strip docks to the bottom; root.BringToFront at the end makes the Fill-docked root
        // lay out last and take the space left above the strip.
        var strip = new System.Windows.Forms.StatusStrip { SizingGrip = true };
        if (Shot.On) strip.Font = Ui.Small;
        status = new System.Windows.Forms.ToolStripStatusLabel("PDF 0개") { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        strip.Items.Add(status);
        Controls.Add(strip);

        // 목록 영역
        var frame = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, BackColor = System.Drawing.Color.White, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
        list = new System.Windows.Forms.ListView { Dock = System.Windows.Forms.DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = System.Windows.Forms.BorderStyle.None, AllowDrop = true, HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable };
        list.Columns.Add("파일 이름", 300);
        list.Columns.Add("쪽수", 60, System.Windows.Forms.HorizontalAlignment.Center);
        list.Columns.Add("폴더", 220);
        list.Columns.Add("상태", 130);
        // Unlabelled fifth column holds the ✕ mark; List_MouseClick removes a row only when this
        // sub-item index (4) is clicked.
        list.Columns.Add("", 34, System.Windows.Forms.HorizontalAlignment.Center);
        list.MouseClick += List_MouseClick;
        list.KeyDown += delegate(object s, System.Windows.Forms.KeyEventArgs e) { if (e.KeyCode == System.Windows.Forms.Keys.Delete) RemoveSelected(); };
        list.Resize += delegate { FitColumns(); };
        // Drop hint sits under the list inside the same frame; clicking it opens the file dialog
        // like the add button.
        dropHint = new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 56, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "PDF 파일을 여기에 끌어다 놓으세요 (여러 개 가능)", ForeColor = AppInfo.Dim, BackColor = System.Drawing.Color.FromArgb(252, 252, 252), AllowDrop = true };
        // Draws a dashed separator along the hint's top edge.
        dropHint.Paint += delegate(object s, System.Windows.Forms.PaintEventArgs e)
        {
            using (var p = new System.Drawing.Pen(System.Drawing.Color.FromArgb(205, 205, 205)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                e.Graphics.DrawLine(p, 0, 0, dropHint.Width, 0);
        };
        dropHint.Click += delegate { AddByDialog(); };
        frame.Controls.Add(list);
        frame.Controls.Add(dropHint);
        // Form, list and hint all accept file drops, so it does not matter where the user lets go.
        foreach (System.Windows.Forms.Control x in new System.Windows.Forms.Control[] { this, list, dropHint })
        {
            x.DragEnter += OnDragEnter;
            x.DragDrop += OnDragDrop;
        }

        // 버튼 줄
        var btns = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 8, RowCount = 2, AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        btnAdd = Btn("파일 추가", 96);
        btnAdd.Click += delegate { AddByDialog(); };
        btnClear = Btn("목록 지우기", 96);
        btnClear.Click += delegate { ClearList(); };
        btnHelp = Btn("사용법", 80);
        btnHelp.Click += delegate { Ui.OpenUrl(AppInfo.HowtoUrl); };
        tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
        btnReport = Ui.OutlineButton("오류 신고", 88);
        btnReport.Click += delegate { OpenReport(); };
        tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
        menuState = new System.Windows.Forms.Label { AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Right, Margin = new System.Windows.Forms.Padding(3, 0, 6, 0) };
        // In store builds these buttons switch StoreMenu through DoStoreMenu; otherwise they
        // register the shell menu through DoRegister.
        btnReg = RBtn(AppInfo.Store ? "켜기" : "등록", 64);
        if (AppInfo.Store) btnReg.Click += StoreMenuOn_Click; else btnReg.Click += delegate { DoRegister(true); };
        btnUnreg = Btn(AppInfo.Store ? "끄기" : "해제", 64);
        if (AppInfo.Store) btnUnreg.Click += StoreMenuOff_Click; else btnUnreg.Click += delegate { DoRegister(false); };
        startState = new System.Windows.Forms.Label { AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Right, Margin = new System.Windows.Forms.Padding(3, 6, 6, 0) };
        btnStart = RBtn("등록", 64);
        btnStart.Click += delegate { DoStartMenu(true); };
        btnStartUn = Btn("해제", 64);
        btnStartUn.Click += delegate { DoStartMenu(false); };
        // The extra top margin of 6 separates the second button row from the first.
        btnStart.Margin = btnStartUn.Margin = new System.Windows.Forms.Padding(0, 6, 6, 0);
        btns.Controls.Add(btnAdd, 0, 0);
        btns.Controls.Add(btnClear, 1, 0);
        btns.Controls.Add(btnHelp, 2, 0);
        btns.Controls.Add(btnReport, 3, 0);
        btns.Controls.Add(menuState, 5, 0);
        btns.Controls.Add(btnReg, 6, 0);
        btns.Controls.Add(btnUnreg, 7, 0);
        btns.Controls.Add(startState, 5, 1);
        btns.Controls.Add(btnStart, 6, 1);
        btns.Controls.Add(btnStartUn, 7, 1);
        // The explorer restart button exists only in store builds and fills the spacer column,
        // anchored right.
        if (AppInfo.Store)
        {
            btnExplorer = Btn("탐색기 다시 시작", 120);
            btnExplorer.Click += RestartExplorer_Click;
            btns.Controls.Add(btnExplorer, 4, 0);
            btnExplorer.Anchor = System.Windows.Forms.AnchorStyles.Right;
        }

        menuState.Text = "우클릭";
        startState.Text = "시작 메뉴";

        // 진행 줄 (기본은 숨김)
        progRow = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 2, AutoSize = true, Visible = false, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
        progRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        progRow.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        progFile = new System.Windows.Forms.Label { AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 0, 0, 4) };
        progAll = new System.Windows.Forms.Label { AutoSize = true, ForeColor = AppInfo.Dim, Anchor = System.Windows.Forms.AnchorStyles.Right, Margin = new System.Windows.Forms.Padding(0, 0, 0, 4) };
        progBar = new System.Windows.Forms.ProgressBar { Dock = System.Windows.Forms.DockStyle.Fill, Height = 16 };
        progRow.Controls.Add(progFile, 0, 0);
        progRow.Controls.Add(progAll, 1, 0);
        progRow.Controls.Add(progBar, 0, 1);
        progRow.SetColumnSpan(progBar, 2);

        // 옵션 영역
        gPages = Group("페이지");
        // Radio order must match PageMode values, since code indexes rbPages with (int)PageMode
        // and casts the checked index back.
        rbPages = Radios(gPages, new[] { "전체", "1페이지만", "홀수 페이지만", "짝수 페이지만", "범위" });
        txtRange = new System.Windows.Forms.TextBox { Width = 120, Margin = new System.Windows.Forms.Padding(0, 3, 10, 3) };
        tip.SetToolTip(txtRange, "예: 1-3, 5");
        Flow(gPages).Controls.Add(txtRange);
        Flow(gPages).Controls.Add(Hint("예: 1-3, 5 (모든 파일에 같이 적용, 없는 쪽은 건너뜀)"));
        // The range box is editable only while Range is checked and no batch is running; the
        // handler fires on both check and uncheck.
        rbPages[(int)PageMode.Range].CheckedChanged += delegate { txtRange.Enabled = rbPages[(int)PageMode.Range].Checked && !running; };

        gDpi = Group("해상도");
        // Position, not label text, links these radios to Settings.DpiList, so both must stay in
        // the same order.
        rbDpi = Radios(gDpi, new[] { "150", "200", "300", "500", "1000 DPI" });
        Flow(gDpi).Controls.Add(Hint("500·1000은 오래 걸리고 파일이 커집니다"));

        gQuality = Group("JPG 화질");
        // Same position rule as the DPI radios, against Settings.QualityList.
        rbQuality = Radios(gQuality, new[] { "50", "60", "70", "80", "90", "100 %" });
        Flow(gQuality).Controls.Add(Hint("낮을수록 파일이 작아집니다"));

        gSave = Group("저장 위치");
        // Radio order must match SaveMode values, used the same way as the page radios.
        rbSave = Radios(gSave, new[] { "원본과 같은 위치", "원본 아래 PDF 이름 폴더", "지정 폴더" });
        // 저장 방식은 두 번째 라디오 뒤에 두고, 지정 폴더 뒤에서 줄을 바꿔 경로와 찾아보기를 둔다
        var saveFlow = Flow(gSave);
        cmbSub = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 130, Margin = new System.Windows.Forms.Padding(0, 2, 16, 3) };
        cmbSub.Items.AddRange(new object[] { "각각", "첫 번째 폴더에" });
        tip.SetToolTip(cmbSub, "각각: PDF마다 자기 이름 폴더에 저장\n첫 번째 폴더에: 여러 PDF를 첫 번째 PDF 이름 폴더 하나에 모두 저장\n(우클릭 [" + AppInfo.MenuSub + "]도 이 설정을 따름)");
        saveFlow.Controls.Add(cmbSub);
        // Inserting the combo at the Fixed radio's index pushes Fixed one slot later, so the combo
        // sits right after the Sub radio.
        saveFlow.Controls.SetChildIndex(cmbSub, saveFlow.Controls.IndexOf(rbSave[(int)SaveMode.Fixed]));
        // The flow break after Fixed puts the folder box and browse button on the next line.
        saveFlow.SetFlowBreak(rbSave[(int)SaveMode.Fixed], true);
        txtDir = new System.Windows.Forms.TextBox { Width = 430, Margin = new System.Windows.Forms.Padding(0, 3, 8, 3) };
        btnBrowse = Btn("찾아보기", 88);
        btnBrowse.Click += delegate { BrowseDir(); };
        Flow(gSave).Controls.Add(txtDir);
        Flow(gSave).Controls.Add(btnBrowse);
        // Folder box and browse button follow the Fixed radio; unchecking it disables them again.
        rbSave[(int)SaveMode.Fixed].CheckedChanged += delegate { txtDir.Enabled = btnBrowse.Enabled = rbSave[(int)SaveMode.Fixed].Checked && !running; };
        // The sub-folder combo matters only for the Sub save mode and is enabled only then.
        rbSave[(int)SaveMode.Sub].CheckedChanged += delegate { cmbSub.Enabled = rbSave[(int)SaveMode.Sub].Checked && !running; };
        cmbSub.SelectedIndexChanged += delegate { UpdateExample(); };

        // 설정이 바뀌면 예시를 다시 그린다
        foreach (System.Windows.Forms.RadioButton rb in rbPages.Concat(rbDpi).Concat(rbQuality).Concat(rbSave)) rb.CheckedChanged += delegate { UpdateExample(); };
        txtDir.TextChanged += delegate { UpdateExample(); };

        // 변환 줄: [로고] [변환 후 폴더 열기 / 예시] ... [변환]
        var go = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 4, 0, 0) };
        go.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        go.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        go.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        var badge = Ui.LogoBox(tip, 50);
        var mid = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown, AutoSize = true, WrapContents = false, Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new System.Windows.Forms.Padding(0) };
        chkOpen = new System.Windows.Forms.CheckBox { Text = "변환 후 폴더 열기", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 0, 0, 2) };
        example = new System.Windows.Forms.Label { AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(85, 85, 85), Font = Ui.Small, Margin = new System.Windows.Forms.Padding(2, 0, 0, 0) };
        mid.Controls.Add(chkOpen);
        mid.Controls.Add(example);
        btnGo = Ui.AccentButton("변환");
        // The same button stops a batch: while running it cancels the token, which StartConvert
        // checks before each job and passes to the converter.
        btnGo.Click += delegate { if (running) { cts?.Cancel(); } else StartConvert(); };
        go.Controls.Add(badge, 0, 0);
        go.Controls.Add(mid, 1, 0);
        go.Controls.Add(btnGo, 2, 0);

        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        // One AutoSize row per remaining control; row 0 at 100 percent gives the list all extra
        // height when the window grows.
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { btns, progRow, gPages, gDpi, gQuality, gSave, go })
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.Controls.Add(frame, 0, 0);
        root.Controls.Add(btns, 0, 1);
        root.Controls.Add(progRow, 0, 2);
        root.Controls.Add(gPages, 0, 3);
        root.Controls.Add(gDpi, 0, 4);
        root.Controls.Add(gQuality, 0, 5);
        root.Controls.Add(gSave, 0, 6);
        root.Controls.Add(go, 0, 7);
        // Brought to front so docking places the strip first and the root fills the rest.
        root.BringToFront();
    }

    // 작은 화면에 맞춘다
    void FitToScreen()
    {
        // A restored position uses the screen under the saved bounds; a centered start uses the
        // screen under the cursor.
        System.Drawing.Rectangle wa = StartPosition == System.Windows.Forms.FormStartPosition.Manual ? System.Windows.Forms.Screen.FromRectangle(Bounds).WorkingArea : System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        MinimumSize = new System.Drawing.Size(System.Math.Min(MinimumSize.Width, wa.Width), System.Math.Min(MinimumSize.Height, wa.Height));
        System.Drawing.Rectangle b = Bounds;
        b.Width = System.Math.Min(b.Width, wa.Width);
        b.Height = System.Math.Min(b.Height, wa.Height);
        if (StartPosition == System.Windows.Forms.FormStartPosition.Manual)
        {
            b.X = System.Math.Max(wa.Left, System.Math.Min(b.X, wa.Right - b.Width));
            b.Y = System.Math.Max(wa.Top, System.Math.Min(b.Y, wa.Bottom - b.Height));
        }
        Bounds = b;
    }

    /// <summary>
    /// Pushes current options into settings before the report form reads them, and passes each
    /// failed job as "file name: error note".
    /// </summary>
    void OpenReport()
    {
        UiToSettings();
        var problems = jobs.Where(delegate(Job j) { return j.State == JobState.Failed; }).Select(delegate(Job j) { return System.IO.Path.GetFileName(j.Path) + ": " + j.Note; });
        using (var f = new ReportForm(settings, problems)) f.ShowDialog(this);
    }

    /// <summary>
    /// Plain button with a fixed height of 28 and a 6 px right gap; only the width varies.
    /// </summary>
    System.Windows.Forms.Button Btn(string text, int w)
    {
        return new System.Windows.Forms.Button { Text = text, Size = new System.Drawing.Size(w, 28), UseVisualStyleBackColor = true, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0) };
    }

    RoundButton RBtn(string text, int w)
    {
        return new RoundButton { Text = text, Size = new System.Drawing.Size(w, 28), Margin = new System.Windows.Forms.Padding(0, 0, 6, 0) };
    }

    /// <summary>
    /// Each group holds exactly one FlowLayoutPanel as its first child, which Flow relies on when
    /// it casts Controls[0].
    /// </summary>
    static System.Windows.Forms.GroupBox Group(string title)
    {
        var g = new System.Windows.Forms.GroupBox { Text = title, Dock = System.Windows.Forms.DockStyle.Fill, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, Padding = new System.Windows.Forms.Padding(10, 4, 10, 6), Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
        var flow = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, WrapContents = true };
        g.Controls.Add(flow);
        return g;
    }

    static System.Windows.Forms.FlowLayoutPanel Flow(System.Windows.Forms.GroupBox g) { return (System.Windows.Forms.FlowLayoutPanel)g.Controls[0]; }

    /// <summary>
    /// Adds radios to the group's flow in the given order and returns them in that same order, so
    /// array index equals position.
    /// </summary>
    static System.Windows.Forms.RadioButton[] Radios(System.Windows.Forms.GroupBox g, params string[] texts)
    {
        var rbs = texts.Select(delegate(string t) { return new System.Windows.Forms.RadioButton { Text = t, AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 4, 16, 3) }; }).ToArray();
        Flow(g).Controls.AddRange(rbs);
        return rbs;
    }

    static System.Windows.Forms.Label Hint(string text)
    {
        return new System.Windows.Forms.Label { Text = text, AutoSize = true, ForeColor = AppInfo.Dim, Margin = new System.Windows.Forms.Padding(4, 7, 0, 3) };
    }

    /// <summary>
    /// The name column takes whatever width the other four leave, less 2 px, but no less than 160
    /// scaled; e.g. client width 800 minus 444 leaves 354.
    /// </summary>
    void FitColumns()
    {
        int rest = list.Columns[1].Width + list.Columns[2].Width + list.Columns[3].Width + list.Columns[4].Width;
        list.Columns[0].Width = System.Math.Max((int)(160 * Ui.K(this)), list.ClientSize.Width - rest - 2);
    }

    /// <summary>
    /// settings.Dpi and settings.Quality must be entries of DpiList and QualityList, because their
    /// position picks the radio to check.
    /// </summary>
    void LoadSettingsToUi()
    {
        rbPages[(int)settings.Pages].Checked = true;
        txtRange.Text = settings.Range;
        // Enabled states are set directly here because checking a radio that is already checked
        // raises no CheckedChanged.
        txtRange.Enabled = settings.Pages == PageMode.Range;
        rbDpi[System.Array.IndexOf(Settings.DpiList, settings.Dpi)].Checked = true;
        rbQuality[System.Array.IndexOf(Settings.QualityList, settings.Quality)].Checked = true;
        rbSave[(int)settings.SaveTo].Checked = true;
        txtDir.Text = settings.FixedDir;
        txtDir.Enabled = btnBrowse.Enabled = settings.SaveTo == SaveMode.Fixed;
        cmbSub.SelectedIndex = settings.SubFirst ? 1 : 0;
        cmbSub.Enabled = settings.SaveTo == SaveMode.Sub;
        chkOpen.Checked = settings.OpenFolder;
        UpdateExample();
    }

    /// <summary>
    /// Takes the index of the checked radio in each group; one radio per group is always checked
    /// once LoadSettingsToUi has run.
    /// </summary>
    void UiToSettings()
    {
        settings.Pages = (PageMode)System.Array.FindIndex(rbPages, delegate(System.Windows.Forms.RadioButton r) { return r.Checked; });
        settings.Range = txtRange.Text.Trim();
        settings.Dpi = Settings.DpiList[System.Array.FindIndex(rbDpi, delegate(System.Windows.Forms.RadioButton r) { return r.Checked; })];
        settings.Quality = Settings.QualityList[System.Array.FindIndex(rbQuality, delegate(System.Windows.Forms.RadioButton r) { return r.Checked; })];
        settings.SaveTo = (SaveMode)System.Array.FindIndex(rbSave, delegate(System.Windows.Forms.RadioButton r) { return r.Checked; });
        settings.FixedDir = txtDir.Text.Trim();
        settings.SubFirst = cmbSub.SelectedIndex == 1;
        settings.OpenFolder = chkOpen.Checked;
    }

    /// <summary>
    /// Shows where the first output file would go, using the first listed PDF or a 12-page sample
    /// path, and rebuilds on every option change.
    /// </summary>
    void UpdateExample()
    {
        // Radio handlers can fire before every control this method reads exists, so it returns
        // until they do.
        if (rbSave == null || txtDir == null || example == null) return;
        var first = jobs.FirstOrDefault();
        string file = (first != null ? first.Path : null) ?? @"D:\문서\보고서.pdf";
        int pages = first != null && first.Pages > 0 ? first.Pages : 12;
        // A throwaway Settings carries only the save fields; Math.Max(0, …) falls back to the
        // first mode if no save radio is checked.
        var s = new Settings { SaveTo = (SaveMode)System.Math.Max(0, System.Array.FindIndex(rbSave, delegate(System.Windows.Forms.RadioButton r) { return r.Checked; })), FixedDir = txtDir.Text.Trim(), SubFirst = cmbSub != null && cmbSub.SelectedIndex == 1 };
        // A Fixed mode with an empty folder shows a placeholder instead of asking Converter for a
        // path.
        string dir = s.SaveTo == SaveMode.Fixed && s.FixedDir.Length == 0 ? "(지정 폴더)" : Converter.OutputDir(file, s);
        // The name is the PDF's base name, an underscore, and PageSelector's numbering of page 1
        // out of the known page count.
        string name = System.IO.Path.GetFileNameWithoutExtension(file) + "_" + PageSelector.Number(1, pages) + ".jpg";
        string sub = s.SaveTo == SaveMode.Sub && s.SubFirst ? " · 모두 이 폴더에" : "";
        example.Text = "예: " + System.IO.Path.Combine(dir, name) + sub + " · 같은 이름은 덮어씀";
    }

    void BrowseDir()
    {
        using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "JPG를 저장할 폴더를 고르세요", SelectedPath = txtDir.Text })
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) txtDir.Text = dlg.SelectedPath;
    }

    void OnDragEnter(object sender, System.Windows.Forms.DragEventArgs e)
    {
        // Accepts only file drops, and only while no batch runs; otherwise the cursor shows
        // no-drop.
        e.Effect = !running && e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
    }

    void OnDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
        // Checked again because a batch can start between drag enter and drop.
        if (running) return;
        var paths = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
        if (paths != null) AddFiles(paths);
    }

    void AddByDialog()
    {
        if (running) return;
        using (var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "PDF 파일 (*.pdf)|*.pdf", Multiselect = true, Title = "PDF 파일 추가" })
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) AddFiles(dlg.FileNames);
    }

    // 빠르게: 목록에 바로 올리고 백그라운드에서 쪽수를 센다
    void AddFiles(System.Collections.Generic.IEnumerable<string> paths)
    {
        if (paths == null) return;
        System.DateTime t0 = System.DateTime.Now;
        var known = new System.Collections.Generic.Dictionary<string, Job>(System.StringComparer.OrdinalIgnoreCase);
        foreach (Job x in jobs) known[x.Path] = x;
        var added = new System.Collections.Generic.List<Job>();
        foreach (string raw in paths)
        {
            string p;
            // Surrounding spaces and quotes are stripped, and paths that GetFullPath rejects are
            // skipped rather than failing the whole batch.
            try { p = System.IO.Path.GetFullPath(raw.Trim().Trim('"')); } catch { continue; }
            // Only existing files ending in .pdf, in any case, are kept.
            if (!p.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(p)) continue;
            Job job;
            // Duplicates match case-insensitively; a known Done, Stopped or Failed job is reset to
            // Wait so the next Convert runs it again, while Wait or Running jobs are left alone.
            if (known.TryGetValue(p, out job))
            {
                if (job.State == JobState.Done || job.State == JobState.Stopped || job.State == JobState.Failed)
                {
                    job.State = JobState.Wait;
                    job.Note = "";
                    UpdateItem(job);
                }
                continue;
            }
            job = new Job { Path = p };
            // Sub-items are name, pages, folder, state and ✕; turning off item style lets
            // UpdateItem color and bold single cells.
            job.Item = new System.Windows.Forms.ListViewItem(new[] { System.IO.Path.GetFileName(p), "", System.IO.Path.GetDirectoryName(p), "", "✕" }) { Tag = job, UseItemStyleForSubItems = false };
            UpdateItem(job);
            known[p] = job;
            jobs.Add(job);
            added.Add(job);
        }
        if (added.Count > 0)
        {
            // All new rows go in with a single AddRange between BeginUpdate and EndUpdate to avoid
            // repainting per row.
            list.BeginUpdate();
            list.Items.AddRange(added.Select(delegate(Job j) { return j.Item; }).ToArray());
            list.EndUpdate();
            foreach (Job job in added) CountPagesLater(job);
        }

        UpdateStatus();
        UpdateExample();
        Perf(string.Format("added {0} ms={1:0}", added.Count, (System.DateTime.Now - t0).TotalMilliseconds));
        // Timing restarts from this call, while pending counts add up across calls until all
        // finish.
        if (added.Count > 0)
        {
            countStart = t0;
            countLeft += added.Count;
        }
    }

    // 한 번에 여러 파일을 넣어도 동시에 3개까지만 연다
    async void CountPagesLater(Job job)
    {
        await countGate.WaitAsync();
        try
        {
            // A job removed from the list while waiting for a slot is not counted.
            if (!jobs.Contains(job)) return;
            job.Pages = await System.Threading.Tasks.Task.Run(delegate { return Converter.CountPagesAsync(job.Path); });
        }
        catch (System.Exception e)
        {
            job.Pages = 0;
            // A count of 0 shows "–"; only a job still waiting becomes Failed, which keeps it out
            // of the next batch.
            if (job.State == JobState.Wait) { job.State = JobState.Failed; job.Note = Converter.ErrorText(e); }
        }
        finally
        {
            // The slot is released even when counting throws, so later files never stall.
            countGate.Release();
            if (--countLeft == 0) Perf(string.Format("counted ms={0:0}", (System.DateTime.Now - countStart).TotalMilliseconds));
        }
        // Marks status dirty instead of redrawing, so many counts finishing together cost one
        // timer-driven refresh.
        if (!IsDisposed) { UpdateItem(job); statusDirty = true; }
    }

    // 성능 기록 파일(IZ_PERF_LOG)이 켜져 있을 때만 쓴다 — 평소에는 아무 일도 없다
    static void Perf(string line)
    {
        // With the variable unset or empty nothing is written; write errors are swallowed so
        // logging can't break the app.
        string path = System.Environment.GetEnvironmentVariable("IZ_PERF_LOG");
        if (string.IsNullOrEmpty(path)) return;
        try { System.IO.File.AppendAllText(path, line + System.Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Redraws one row from its Job: the page cell shows the count, "–" for 0, or "…" for a
    /// negative (uncounted) value.
    /// </summary>
    void UpdateItem(Job j)
    {
        System.Windows.Forms.ListViewItem it = j.Item;
        it.SubItems[1].Text = j.Pages > 0 ? j.Pages.ToString() : j.Pages == 0 ? "–" : "…";
        string note;
        System.Drawing.Color color;
        switch (j.State)
        {
            case JobState.Running: note = j.Note; color = AppInfo.Accent; break;
            case JobState.Done: note = "완료 " + j.Note; color = AppInfo.Ok; break;
            case JobState.Failed: note = "실패: " + j.Note; color = AppInfo.Bad; break;
            case JobState.Stopped: note = "멈춤"; color = AppInfo.Dim; break;
            default: note = "대기"; color = AppInfo.Dim; break;
        }
        it.SubItems[3].Text = note;
        it.SubItems[3].ForeColor = color;
        it.SubItems[3].Font = j.State == JobState.Running ? Ui.Bold : Ui.Font;
        it.SubItems[2].ForeColor = AppInfo.Dim;
        it.SubItems[4].ForeColor = System.Drawing.Color.FromArgb(150, 150, 150);
        // The ✕ mark is hidden on the running row, matching List_MouseClick, which refuses to
        // remove it.
        it.SubItems[4].Text = j.State == JobState.Running ? "" : "✕";
    }

    void UpdateStatus()
    {
        // Only positive page counts are summed, so uncounted and failed files add nothing.
        int pages = jobs.Where(delegate(Job j) { return j.Pages > 0; }).Sum(delegate(Job j) { return j.Pages; });
        // While running, status keeps what the batch shows; StartConvert writes its own summary at
        // the end.
        if (!running) status.Text = string.Format("PDF {0}개 · {1}쪽", jobs.Count, pages);
    }

    /// <summary>
    /// Removes a row only when its ✕ cell is hit: never the running job, and during a batch not a
    /// waiting job either, since that job is still queued; finished rows can go any time.
    /// </summary>
    void List_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        System.Windows.Forms.ListViewHitTestInfo hit = list.HitTest(e.Location);
        if (hit.Item == null || hit.SubItem == null) return;
        if (hit.Item.SubItems.IndexOf(hit.SubItem) != 4) return;
        var job = (Job)hit.Item.Tag;
        if (job.State == JobState.Running) return;
        if (running && job.State == JobState.Wait) return;
        jobs.Remove(job);
        list.Items.Remove(job.Item);
        UpdateStatus();
        UpdateExample();
    }

    void RemoveSelected()
    {
        if (running) return;
        // The selection is copied with ToList first because removing items changes SelectedItems
        // during the loop.
        foreach (System.Windows.Forms.ListViewItem it in list.SelectedItems.Cast<System.Windows.Forms.ListViewItem>().ToList())
        {
            jobs.Remove((Job)it.Tag);
            list.Items.Remove(it);
        }
        UpdateStatus();
        UpdateExample();
    }

    void ClearList()
    {
        if (running) return;
        jobs.Clear();
        list.Items.Clear();
        UpdateStatus();
        UpdateExample();
    }

    /// <summary>
    /// Registered features show the Done look and unregistered ones the Accent look; unregister
    /// buttons stay disabled when nothing is registered or a batch runs.
    /// </summary>
    void RefreshMenuState()
    {
        bool on = AppInfo.Store ? StoreMenu.IsOn : ShellMenu.IsRegistered;
        btnReg.Look = on ? ButtonLook.Done : ButtonLook.Accent;
        tip.SetToolTip(btnReg, (on ? "등록되어 있습니다. " : "") + "탐색기에서 PDF를 우클릭하면 [" + AppInfo.MenuHere + "] [" + AppInfo.MenuSub + "]가 나옵니다");
        btnUnreg.Enabled = on && !running;
        bool start = StartMenu.IsRegistered;
        btnStart.Look = start ? ButtonLook.Done : ButtonLook.Accent;
        tip.SetToolTip(btnStart, (start ? "등록되어 있습니다. " : "") + "시작 메뉴 [" + StartMenu.Group + "] 폴더에 바로 가기를 만듭니다");
        btnStartUn.Enabled = start && !running;
    }

    /// <summary>
    /// On failure only a warning is shown and the state is not refreshed; on success buttons
    /// refresh and the user is offered an Explorer restart with a note fitting on or off.
    /// </summary>
    void DoStoreMenu(bool on)
    {
        try { StoreMenu.Set(on); }
        catch (System.Exception e)
        {
            System.Windows.Forms.MessageBox.Show(this, "우클릭 메뉴를 " + (on ? "켜지" : "끄지") + " 못했습니다.\n" + e.Message, AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        RefreshMenuState();
        AskRestartExplorer(on ? "우클릭 메뉴를 켰습니다.\n탐색기에서 PDF를 우클릭하면 [" + AppInfo.Name + "] 아래에 두 가지가 나옵니다.\n· [" + AppInfo.MenuHere + "]: PDF가 있는 폴더에 저장\n· [" + AppInfo.MenuSub + "]: PDF 이름 폴더에 저장(각각 / 첫 번째 폴더에: 저장 위치 설정대로)" : "우클릭 메뉴를 껐습니다.\n다시 쓰려면 [켜기]를 누르세요.");
    }

    /// <summary>
    /// A non-null head shows the notice form and continues only on Yes; null, from the explorer
    /// button, asks a plain Yes/No instead.
    /// </summary>
    async void AskRestartExplorer(string head)
    {
        if (head != null)
        {
            // 안내 창에서 예를 고를 때만 탐색기를 다시 시작한다
            using (var f = new MenuNoticeForm(head)) { if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.Yes) return; }
        }
        else
        {
            if (System.Windows.Forms.MessageBox.Show(this, "탐색기를 다시 시작할까요?\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
        }
        // 연속으로 누르지 못하게 막고, 무얼 하는 중인지 보여 준다(멈춘 게 아니다)
        string oldText = btnExplorer?.Text;
        if (btnExplorer != null) { btnExplorer.Enabled = false; btnExplorer.Text = "다시 시작 중…"; }
        status.Text = "탐색기를 다시 시작하는 중입니다…";
        // Progress text is posted to the UI thread; after the await the form may be closed, so
        // nothing more is touched then.
        bool ok = await StoreMenu.RestartExplorerAsync(new System.Progress<string>(delegate(string t) { if (!IsDisposed) status.Text = t; }));
        if (IsDisposed) return;
        if (btnExplorer != null) { btnExplorer.Enabled = true; btnExplorer.Text = oldText; }
        // Restores the normal count text over the restart message.
        UpdateStatus();
        if (!ok)
        {
            System.Windows.Forms.MessageBox.Show(this, "탐색기를 다시 켜지 못했습니다. PC를 다시 켜 주세요.", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
        Activate();
    }

    /// <summary>
    /// Refreshes buttons before the message box so they already show the new state while it is
    /// open; any exception becomes a warning.
    /// </summary>
    void DoStartMenu(bool on)
    {
        try
        {
            if (on) StartMenu.Register(); else StartMenu.Unregister();
            RefreshMenuState();
            System.Windows.Forms.MessageBox.Show(this, on ? "시작 메뉴에 등록했습니다.\n시작 → [" + StartMenu.Group + "] → [" + AppInfo.Name + "]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요." : "시작 메뉴에서 해제했습니다.", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (System.Exception e)
        {
            System.Windows.Forms.MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + e.Message, AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Same pattern as DoStartMenu, applied to the shell context menu.
    /// </summary>
    void DoRegister(bool on)
    {
        try
        {
            if (on) ShellMenu.Register(); else ShellMenu.Unregister();
            RefreshMenuState();
            System.Windows.Forms.MessageBox.Show(this, on ? "우클릭 메뉴를 등록했습니다.\n탐색기에서 PDF를 우클릭하면 두 가지가 나옵니다.\n· [" + AppInfo.MenuHere + "]: PDF가 있는 폴더에 저장\n· [" + AppInfo.MenuSub + "]: PDF 이름 폴더에 저장(각각 / 첫 번째 폴더에: 저장 위치 설정대로)\n(윈도우 11은 [추가 옵션 표시] 안)\n\n해상도·화질은 이 창에서 마지막으로 고른 값을 씁니다.\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요." : "우클릭 메뉴를 해제했습니다.", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (System.Exception e)
        {
            System.Windows.Forms.MessageBox.Show(this, "우클릭 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + e.Message, AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Order matters: copy the UI into settings, check the page range and fixed folder, pick
    /// waiting jobs, save, lock the UI, then convert them one at a time.
    /// </summary>
    async void StartConvert()
    {
        UiToSettings();
        if (settings.Pages == PageMode.Range)
        {
            // Validate returns a message for a bad range and null for a good one.
            string e = PageSelector.Validate(settings.Range);
            if (e != null)
            {
                System.Windows.Forms.MessageBox.Show(this, e, AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                txtRange.Focus();
                return;
            }
        }
        if (settings.SaveTo == SaveMode.Fixed && settings.FixedDir.Length == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "저장할 지정 폴더를 고르세요.", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // Only Wait jobs run; Done, Failed and Stopped ones need re-adding first, as the message
        // below says.
        var todo = jobs.Where(delegate(Job j) { return j.State == JobState.Wait; }).ToList();
        if (todo.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, jobs.Count == 0 ? "PDF 파일을 넣어 주세요." : "변환할 파일이 없습니다. (완료된 파일은 다시 넣으면 다시 변환합니다)", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        settings.Save();
        SetRunning(true);
        cts = new System.Threading.CancellationTokenSource();
        // Every job in the batch uses this one copy, built from a clone and the first job's path,
        // so settings changes during the run have no effect on it.
        Settings snap = Converter.ForBatch(settings.Clone(), todo[0].Path);
        var opened = new System.Collections.Generic.List<string>();
        int done = 0, fail = 0;
        // Uncounted (negative) and failed (0) counts add 0, so the total can understate; the bar
        // maximum is kept at least 1.
        int totalPages = todo.Sum(delegate(Job j) { return System.Math.Max(0, j.Pages); });
        int pagesDone = 0;
        progBar.Maximum = System.Math.Max(1, totalPages);
        progBar.Value = 0;

        foreach (Job job in todo)
        {
            if (cts.IsCancellationRequested) break;
            job.State = JobState.Running;
            job.Note = "변환 중";
            UpdateItem(job);
            // Pages finished before this file; e.g. before = 10 and page 3 of 5 reported gives 10
            // + 3 - 1 = 12 done.
            int before = pagesDone;
            // Created on the UI thread, so its callbacks run there and can touch the row and
            // labels.
            var prog = new System.Progress<ConvertProgress>(delegate(ConvertProgress p)
            {
                job.Note = string.Format("변환 중 {0}/{1}", p.PageIndex, p.PageTotal);
                UpdateItem(job);
                progFile.Text = string.Format("{0} · {1}/{2}쪽", System.IO.Path.GetFileName(p.File), p.PageIndex, p.PageTotal);
                pagesDone = before + p.PageIndex - 1;
                progAll.Text = string.Format("전체 {0}/{1}쪽", pagesDone, totalPages);
                // Clamped because the total may understate the pages actually converted.
                progBar.Value = System.Math.Min(progBar.Maximum, pagesDone);
            });
            System.Threading.CancellationToken token = cts.Token;
            ConvertResult r = await System.Threading.Tasks.Task.Run(delegate { return Converter.ConvertAsync(job.Path, snap, prog, token); });
            if (r.Ok)
            {
                job.State = JobState.Done;
                job.Note = r.Pages + "장";
                done++;
                // Output folders are collected once each, case-insensitively, for opening after
                // the batch.
                if (r.OutDir != null && !opened.Contains(r.OutDir, System.StringComparer.OrdinalIgnoreCase)) opened.Add(r.OutDir);
            }
            else if (r.Canceled) job.State = JobState.Stopped;
            else { job.State = JobState.Failed; job.Note = r.Error; fail++; }
            // The file's counted pages are added whatever the outcome, so the bar moves past
            // stopped or failed files too.
            pagesDone = before + System.Math.Max(0, job.Pages);
            progBar.Value = System.Math.Min(progBar.Maximum, pagesDone);
            UpdateItem(job);
        }
        // Any job still marked Running is shown as Stopped.
        foreach (Job job in jobs.Where(delegate(Job j) { return j.State == JobState.Running; }))
        {
            job.State = JobState.Stopped;
            UpdateItem(job);
        }
        // Read before SetRunning so the summary can mention a stop.
        bool canceled = cts.IsCancellationRequested;
        SetRunning(false);
        status.Text = string.Format("PDF {0}개 중 {1}개 완료", todo.Count, done) + (fail > 0 ? string.Format(" · 실패 {0}", fail) : "") + (canceled ? " · 멈춤" : "");
        // Folders open only when the option is on and at least one file succeeded.
        if (settings.OpenFolder && opened.Count > 0) Ui.OpenFolders(opened);
    }

    /// <summary>
    /// Group boxes are disabled wholesale during a batch; on finish each inner control's state is
    /// recomputed from its radio, and unregister buttons recheck registration.
    /// </summary>
    void SetRunning(bool on)
    {
        running = on;
        Ui.SetStopLook(btnGo, on);
        progRow.Visible = on;
        if (on)
        {
            progFile.Text = "";
            progAll.Text = "";
        }
        foreach (System.Windows.Forms.GroupBox g in new[] { gPages, gDpi, gQuality, gSave }) g.Enabled = !on;
        btnAdd.Enabled = btnClear.Enabled = btnReg.Enabled = btnStart.Enabled = !on;
        btnUnreg.Enabled = !on && (AppInfo.Store ? StoreMenu.IsOn : ShellMenu.IsRegistered);
        btnStartUn.Enabled = !on && StartMenu.IsRegistered;
        chkOpen.Enabled = !on;
        txtRange.Enabled = !on && rbPages[(int)PageMode.Range].Checked;
        txtDir.Enabled = btnBrowse.Enabled = !on && rbSave[(int)SaveMode.Fixed].Checked;
        cmbSub.Enabled = !on && rbSave[(int)SaveMode.Sub].Checked;
    }

    /// <summary>
    /// Columns are fitted here because the list has its real size only once shown; the update check
    /// is awaited without blocking the window.
    /// </summary>
    protected override async void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        FitColumns();
        string v = await UpdateCheck.NewerVersionAsync();
        if (v != null && !IsDisposed) Ui.ShowNewVersion(this, v);
    }

    /// <summary>
    /// While converting, closing needs confirmation; Yes cancels the batch and closing continues.
    /// </summary>
    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
    {
        if (running)
        {
            if (System.Windows.Forms.MessageBox.Show(this, "변환 중입니다. 멈추고 닫을까요?", AppInfo.Name, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            cts?.Cancel();
        }
        UiToSettings();
        // When maximized or minimized, RestoreBounds gives the normal-size rectangle, so the saved
        // size is the one to restore; maximized is stored apart in WinMax.
        System.Drawing.Rectangle rc = WindowState == System.Windows.Forms.FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.WinX = rc.X;
        settings.WinY = rc.Y;
        settings.WinW = rc.Width;
        settings.WinH = rc.Height;
        settings.WinMax = WindowState == System.Windows.Forms.FormWindowState.Maximized;
        settings.Save();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Store build handler that turns the context menu on.
    /// </summary>
    void StoreMenuOn_Click(object s, System.EventArgs e)
    {
        DoStoreMenu(true);
    }

    /// <summary>
    /// Store build handler that turns the context menu off.
    /// </summary>
    void StoreMenuOff_Click(object s, System.EventArgs e)
    {
        DoStoreMenu(false);
    }

    /// <summary>
    /// A null head means a plain Yes/No question instead of the notice form.
    /// </summary>
    void RestartExplorer_Click(object s, System.EventArgs e)
    {
        AskRestartExplorer(null);
    }
}
}
