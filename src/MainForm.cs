/*
 * Signs a shop account in with a phone or email verification code, then polls an order API on a
 * background thread and creates one folder per photographer-assigned order under root, month and
 * date folders. The form holds two panels at the same spot and shows one at a time: login, and a
 * main panel with status, stats and a log. The constructor's order matters: build controls, load
 * config.json into them, adjust the base URL, load state.json, then try a saved device token
 * before checking for updates. The config dictionary, the two state dictionaries and the token
 * fields are shared by UI handlers and the worker thread, and UI updates from that thread go
 * through Invoke. Closing the window is intercepted so the user can choose between the tray and a
 * real exit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Threading;

namespace OrderFolderWatcher {
    // 登录/主界面（双面板切换）
    class MainForm : Form {
        // 登录态常量
        const string DEFAULT_BASE_URL = "https://orders.example";
        /// <summary>
        /// Shown in both version chips and menus, and compared with the server's latestVersion by
        /// CompareVersion, which ignores the leading V.
        /// </summary>
        const string APP_VERSION = "V2.1.0";
        /// <summary>
        /// Layout numbers in this class are design units, passed through Ui.P before they become
        /// pixel locations or sizes.
        /// </summary>
        const int WIN_W = 700;                 // 设计逻辑宽
        /// <summary>
        /// ClientSize height while the login panel shows; ShowLoginPanel and LayoutVersionChip both
        /// use it.
        /// </summary>
        const int LOGIN_CLIENT_H = 540;
        const int FULL_CLIENT_H = 620;            // 运行日志更多量
        /// <summary>
        /// With the log collapsed the log card spans 360 to 404, and the version chip sits at 452 -
        /// 14 - 26 = 412, just below it.
        /// </summary>
        const int COLLAPSED_CLIENT_H = 452;        // 运行日志收起量

        /// <summary>
        /// Top of the log card; expanded it reaches 360 + 210 = 570, leaving the chip at 620 - 40 =
        /// 580.
        /// </summary>
        const int LOG_TOP = 360;
        const int ICON_BUTTON_H = 34;
        /// <summary>
        /// Thrown by EnsureToken during the block window and compared by exact equality in Tick,
        /// which then skips logging for that poll.
        /// </summary>
        const string BLOCKED_MSG = "账号正在其他设备登录，等待重试";

        // 面板与控件（登录态）
        BackdropPanel loginPanel;
        BackdropPanel mainPanel;
        /// <summary>
        /// Every control made by the factory methods lands in one of these lists so ApplyTheme can
        /// recolor it after a theme switch.
        /// </summary>
        List<Label> inkLabels = new List<Label>();
        List<Label> mutedLabels = new List<Label>();
        List<Card> cards = new List<Card>();
        List<InputHost> inputs = new List<InputHost>();
        List<FlatButton> primaryBtns = new List<FlatButton>();
        List<FlatButton> ghostBtns = new List<FlatButton>();
        TextBox txtPhone, txtCode, txtRootDir;
        InputHost inPhone, inCode, inRoot;
        FlatButton btnSendCode, btnLogin, btnBrowse, btnStart, btnStop, btnOpen, btnSettings, btnSettingsLogin, btnLogToggle;

        Label lblLoginStatus, lblStatus; RichTextBox rtbLog;
        ContextMenuStrip mnuSettings, mnuLogin;
        ContextMenuStrip trayMenu; NotifyIcon notifyIcon;
        Theme theme;
        Card cardStatus, cardRoot, cardLog;
        Card cardStat1, cardStat2, cardStat3, chipVersion, chipVersion2, cardLogin;
        Dot dotStatus, dotLogin, dotLog;
        FlatButton tabPhone, tabEmail;
        PictureBox picBrand;
        Label lblRootLabel, lblLogTitle, lblBrand, lblVersion, lblVersion2, lblAccount, lblClock;
        Label lblStatToday, lblStatTotal, lblStatInterval, lblUnitToday, lblUnitTotal, lblUnitInterval;
        /// <summary>
        /// Picks which config key, email or phone, holds the account, and which field is sent to
        /// the auth endpoints.
        /// </summary>
        bool emailMode;
        System.Windows.Forms.Timer clockTimer;
        /// <summary>
        /// Used only by ApplyDarkTitleBar, which sets two window attributes to match the theme.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Kept with lastLoginStatus so SetLoginStatus can be replayed with the new colors after a
        /// theme change; levels run 0 to 3.
        /// </summary>
        int lastLoginLevel;
        /// <summary>
        /// Only when this is true does OnFormClosing let a user-initiated close go through; the
        /// tray menu and the close dialog set it.
        /// </summary>
        bool reallyQuit;
        ToolStripMenuItem miAutoStart, miTheme, miThemeLogin;

        // 业务状态
        string appDir, configPath, statePath, logPath;
        /// <summary>
        /// All persisted settings: account, code, root folder, interval, theme, tokens, update
        /// snooze and today's counter; SaveConfig writes the whole dictionary.
        /// </summary>
        Dictionary<string, object> config = new Dictionary<string, object>();
        /// <summary>
        /// Order id to the folder already created for it and the fingerprint it was created from;
        /// its count is the "total archived" stat.
        /// </summary>
        Dictionary<long, OrderRec> stateOrders = new Dictionary<long, OrderRec>();
        /// <summary>
        /// Orders seen without a photographer, mapped to their createdAt text; an entry is removed
        /// once a folder is made.
        /// </summary>
        Dictionary<long, string> statePending = new Dictionary<long, string>();
        /// <summary>
        /// Volatile because the worker thread reads it between sleeps while the UI thread sets it
        /// in Start, Stop and on close.
        /// </summary>
        volatile bool running;
        string token = "";       // 普通登录令牌
        string deviceToken = ""; // 长期设备令牌（优先于普通登录令牌）
        bool verified;          // 登录已验证
        bool warnedAccessDenied;
        /// <summary>
        /// The current polling thread; WorkerLoop compares itself against this field to know
        /// whether it is still the active worker.
        /// </summary>
        Thread worker;
        /// <summary>
        /// Left at its default (DateTime.MinValue) until Tick sees an other-device message and sets
        /// it five minutes ahead.
        /// </summary>
        DateTime tokenBlockedUntil;
        /// <summary>
        /// Last texts shown in the two status labels, kept so a theme change can redraw them.
        /// </summary>
        string lastLoginStatus = "状态：未登录", lastStatusText = "已登录，等待开始同步";
        /// <summary>
        /// Starts true, so the main panel first opens at the collapsed height.
        /// </summary>
        bool logCollapsed = true;

        public MainForm() {
            // Config, state and log files all live next to the executable.
            appDir = Path.GetDirectoryName(Application.ExecutablePath);
            configPath = Path.Combine(appDir, "config.json");
            statePath = Path.Combine(appDir, "state.json");
            logPath = Path.Combine(appDir, "watcher.log");
            // BuildUI must run first: LoadConfigToUI writes into txtPhone, txtCode and txtRootDir.
            // At this point config is still empty, so BuildUI sees defaults.
            BuildUI();
            LoadConfigToUI();
            // Runs after the config is loaded, so it sees the saved baseUrl.
            MigrateBaseUrl();
            LoadState();
            // Needs deviceToken, which LoadConfigToUI sets only when the saved device account
            // matches the current account.
            TryAutoLogin();
            CheckUpdateOnStartup();
        }


        /// <summary>
        /// An empty baseUrl, or one containing the listed host text, is replaced with
        /// DEFAULT_BASE_URL and saved at once; any other value is kept.
        /// </summary>
        void MigrateBaseUrl() {
            string cur = Str(config, "baseUrl");
            if (cur == "" || cur.IndexOf("203.0.113.95", StringComparison.OrdinalIgnoreCase) >= 0) {
                config["baseUrl"] = DEFAULT_BASE_URL;
                SaveConfig();
            }
        }

        // ========================= 界面 =========================

        void BuildUI() {
            // config is still empty here, so Theme.Get gets ""; LoadConfigToUI later reads the
            // saved theme and calls ApplyTheme.
            theme = Theme.Get(Str(config, "theme"));
            Text = "订单文件夹自动创建程序";
            Font = new Font("微软雅黑", 9F);
            BackColor = theme.Bg;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            // The window starts at login height; ApplyLogCollapsed changes it once the main panel
            // shows.
            ClientSize = new Size(Ui.P(WIN_W), Ui.P(LOGIN_CLIENT_H));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // If icon extraction fails the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // innerW = 700 - 60 = 640; the three 204-wide stat cards at offsets 0, 212 and 424 end
            // at 628, inside that width.
            int padX = 30, innerW = WIN_W - padX * 2;

            // ---------------- 登录面板 ----------------
            loginPanel = new BackdropPanel { Location = new Point(0, 0), Size = new Size(Ui.P(WIN_W), Ui.P(LOGIN_CLIENT_H)), Theme = theme };
            // Both panels sit at (0,0); ShowLoginPanel and EnterMain switch between them by
            // Visible.
            Controls.Add(loginPanel);

            // 登录版本芯片 + 设置按钮
            chipVersion = MakeChip(loginPanel, WIN_W - padX - 112, 20, APP_VERSION);
            // MakeChip adds exactly one label to the chip, so Controls[0] is that label.
            lblVersion = chipVersion.Controls[0] as Label;
            // mnuLogin is created further down, but the lambda reads it only on click. The menu's
            // x offset, button width minus menu width, right-aligns it under the button.
            btnSettingsLogin = MakeIconButton(loginPanel, WIN_W - padX - 34, 19, "⚙", (s, e) => { mnuLogin.Show(btnSettingsLogin, new Point(btnSettingsLogin.Width - mnuLogin.Width, btnSettingsLogin.Height)); });

            // 品牌标
            picBrand = new PictureBox { Location = new Point(Ui.P(270), Ui.P(88)), Size = new Size(Ui.P(48), Ui.P(48)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            loginPanel.Controls.Add(picBrand);
            try {
                string pic = Path.Combine(appDir, "app.ico");
                // A file named app.ico beside the executable wins over the executable's own icon;
                // any failure leaves the picture empty.
                picBrand.Image = File.Exists(pic) ? new Icon(pic, new Size(Ui.P(48), Ui.P(48))).ToBitmap() : Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap();
            } catch { }
            lblBrand = AddLabel(loginPanel, "订单文件夹", 330, 100, 15F, false, true);
            lblBrand.Font = new Font("微软雅黑", 15F, FontStyle.Bold);

            // 登录卡片（圆角卡 + 分段标签 + 验证码 + 主按钮 + 状态行）
            cardLogin = MakeCard(loginPanel, 130, 172, 440, 310, false);
            // Both tabs call SwitchLoginMode, which does nothing when the chosen mode is already
            // active.
            tabPhone = MakeTab(cardLogin, 12, 12, "手机号登录", (s, e) => { SwitchLoginMode(false); });
            tabEmail = MakeTab(cardLogin, 224, 12, "邮箱登录", (s, e) => { SwitchLoginMode(true); });
            inPhone = MakeInput(cardLogin, 24, 78, 392, 46, "", 0);
            txtPhone = inPhone.Inner;
            // Any edit of the account box drops the login: verified is cleared and both in-memory
            // tokens are emptied. The device token saved in config stays until a later save
            // overwrites it.
            txtPhone.TextChanged += (s, e) => { verified = false; token = ""; deviceToken = ""; SetLoginStatus("状态：未登录", 0); };
            // The code box sits on the left at width 250 and this button on the right, together
            // filling the card's 392-wide content row.
            btnSendCode = MakeButton(cardLogin, 286, 138, 130, 46, "获取验证码", false, (s, e) => { SendCode(); });
            inCode = MakeInput(cardLogin, 24, 138, 250, 46, "", 0);
            txtCode = inCode.Inner;
            btnLogin = MakeButton(cardLogin, 24, 210, 392, 48, "登  录", true, (s, e) => { VerifyLogin(); });
            dotLogin = MakeDot(cardLogin, 26, 282, 9);
            lblLoginStatus = AddLabel(cardLogin, "状态：未登录", 46, 276, 9F, true, true);

            // ---------------- 主面板 ----------------
            mainPanel = new BackdropPanel { Location = new Point(0, 0), Size = new Size(Ui.P(WIN_W), Ui.P(FULL_CLIENT_H)), Visible = false, Theme = theme };
            Controls.Add(mainPanel);

            // 状态卡片（带状态横条）
            chipVersion2 = MakeChip(mainPanel, WIN_W - padX - 112, 20, APP_VERSION);
            lblVersion2 = chipVersion2.Controls[0] as Label;
            cardStatus = MakeCard(mainPanel, padX, 24, innerW, 64, true);
            dotStatus = MakeDot(cardStatus, 18, 27, 10);
            lblStatus = AddLabel(cardStatus, "状态：已登录，等待开始同步", 38, 22, 10F, false, true);
            lblStatus.Font = new Font("微软雅黑", 10F, FontStyle.Bold);
            // Right-aligned at innerW - 264 = 376 so the masked account ends just before the
            // 84-wide clock.
            lblAccount = new Label { Text = "账号", Location = new Point(Ui.P(innerW - 24 - 240), Ui.P(21)), Size = new Size(Ui.P(148), Ui.P(22)), TextAlign = ContentAlignment.MiddleRight, AutoSize = false };
            cardStatus.Controls.Add(lblAccount); mutedLabels.Add(lblAccount);
            lblClock = new Label { Text = "--:--:--", Location = new Point(Ui.P(innerW - 24 - 84), Ui.P(21)), Size = new Size(Ui.P(84), Ui.P(22)), TextAlign = ContentAlignment.MiddleRight, AutoSize = false };
            cardStatus.Controls.Add(lblClock); inkLabels.Add(lblClock);

            // 存档目录卡片（内嵌输入 + 浏览 + 设置）
            cardRoot = MakeCard(mainPanel, padX, 100, innerW, 56, false);
            lblRootLabel = AddLabel(cardRoot, "存档根目录", 16, 17, 9F, true, true);
            inRoot = MakeInput(cardRoot, 104, 8, 372, 40, @"D:\订单存档", 0);
            txtRootDir = inRoot.Inner;
            btnBrowse = MakeButton(cardRoot, 484, 8, 78, 40, "浏览...", false, (s, e) => {
                using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                    // A picked folder is saved at once; CollectConfig also writes the account,
                    // code and interval from the current fields.
                    if (f.ShowDialog(this) == DialogResult.OK) { txtRootDir.Text = f.SelectedPath; CollectConfig(); SaveConfig(); }
                }
            });
            // Same right-aligned popup placement as the login panel's settings button.
            btnSettings = MakeIconButton(cardRoot, 570, 8, "⚙", (s, e) => { mnuSettings.Show(btnSettings, new Point(btnSettings.Width - mnuSettings.Width, btnSettings.Height)); });
            ToolTip ttSettings = new ToolTip();
            ttSettings.SetToolTip(btnSettings, "设置（同步间隔 / 开机自启 / 皮肤主题 / 检查更新 / 退出登录）");
            ttSettings.SetToolTip(btnSettingsLogin, "设置（皮肤主题 / 检查更新）");

            // 登录面板设置菜单
            mnuLogin = new ContextMenuStrip { Font = new Font("微软雅黑", 9F) };
            miThemeLogin = new ToolStripMenuItem("切换主题");
            miThemeLogin.Click += (s, e) => { ToggleTheme(); };
            // The item text is refreshed on every open so it always names the current theme and
            // the one a click switches to.
            mnuLogin.Opening += (s, e) => { miThemeLogin.Text = theme.IsDark ? "皮肤主题（当前 深色 → 浅色）" : "皮肤主题（当前 浅色 → 深色）"; };
            mnuLogin.Items.Add(miThemeLogin);
            mnuLogin.Items.Add("当前版本 " + APP_VERSION + "（检查更新）", null, (s, e) => { CheckUpdate(); });

            // 右上角设置菜单
            mnuSettings = new ContextMenuStrip { Font = new Font("微软雅黑", 9F) };
            miAutoStart = new ToolStripMenuItem("开机自启");
            miAutoStart.Click += (s, e) => { bool en = !miAutoStart.Checked; SetAutoStart(en); miAutoStart.Checked = en; AppendLog(en ? "已开启开机自启" : "已关闭开机自启"); };
            miTheme = new ToolStripMenuItem("皮肤主题");
            miTheme.Click += (s, e) => { ToggleTheme(); };
            mnuSettings.Opening += (s, e) => {
                // Relies on the interval item being the first one added below; the Opening handler
                // rewrites its text with the current interval.
                ToolStripMenuItem pollItem = mnuSettings.Items[0] as ToolStripMenuItem;
                if (pollItem != null) pollItem.Text = "同步间隔（当前 " + PollInterval + " 秒）";
                // The checkmark is read back from the registry on each open, not from a cached
                // flag.
                miAutoStart.Checked = IsAutoStartEnabled();
                miTheme.Text = theme.IsDark ? "皮肤主题（当前 深色 → 浅色）" : "皮肤主题（当前 浅色 → 深色）";
            };
            // At build time config is empty, so this first text shows the default 20; the Opening
            // handler corrects it before display.
            mnuSettings.Items.Add("同步间隔（当前 " + PollInterval + " 秒）", null, (s, e) => { ShowPollDialog(); });
            mnuSettings.Items.Add(miAutoStart);
            mnuSettings.Items.Add(miTheme);
            mnuSettings.Items.Add("当前版本 " + APP_VERSION + "（检查更新）", null, (s, e) => { CheckUpdate(); });
            mnuSettings.Items.Add(new ToolStripSeparator());
            // Logout stops syncing, revokes the device token on the server and returns to the
            // login panel.
            mnuSettings.Items.Add("退出登录", null, (s, e) => { Logout(); });

            // 操作按钮行
            btnStart = MakeButton(mainPanel, padX, 168, 156, 46, "▶  开始同步", true, (s, e) => { Start(); });
            btnStop = MakeButton(mainPanel, padX + 168, 168, 136, 46, "■  停止同步", false, (s, e) => { Stop(); });
            // Stop stays disabled until Start sets running; SetButtons keeps the pair opposite
            // afterwards.
            btnStop.Enabled = false;
            btnOpen = MakeButton(mainPanel, padX + 316, 168, 176, 46, "打开存档目录", false, (s, e) => {
                // Uses the text box, not the saved config, so an unsaved path can still be opened.
                string root = txtRootDir.Text.Trim();
                if (root == "") return;
                // The folder is created first so Explorer opens an existing path; failures such as
                // a bad path show a message box.
                try { Directory.CreateDirectory(root); System.Diagnostics.Process.Start("explorer.exe", root); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            });

            // 数据统计（三等分彩色数值）
            cardStat1 = MakeStatCard(mainPanel, padX, 230, "今日新建", "个文件夹", out lblStatToday, out lblUnitToday);
            cardStat2 = MakeStatCard(mainPanel, padX + 212, 230, "累计归档", "个订单", out lblStatTotal, out lblUnitTotal);
            cardStat3 = MakeStatCard(mainPanel, padX + 424, 230, "监听间隔", "秒 / 次", out lblStatInterval, out lblUnitInterval);

            // 运行日志（更多 / 收起切换；收起时仅状态+统计）
            dotLog = MakeDot(mainPanel, padX, 332, 9);
            lblLogTitle = AddLabel(mainPanel, "运行日志", padX + 18, 326, 10F, false, true);
            lblLogTitle.Font = new Font("微软雅黑", 10F, FontStyle.Bold);
            btnLogToggle = MakeButton(mainPanel, padX + innerW - 68, 322, 68, 30, "更多 ▾", false, (s, e) => { ToggleLog(); });
            // Built at the full 210 height; ApplyLogCollapsed shrinks it to 44 when the main panel
            // first shows.
            cardLog = MakeCard(mainPanel, padX, LOG_TOP, innerW, 210, false);
            rtbLog = new RichTextBox {
                Location = new Point(Ui.P(16), Ui.P(12)), Size = new Size(cardLog.Width - Ui.P(32), cardLog.Height - Ui.P(24)),
                ReadOnly = true, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9F), HideSelection = false
            };
            cardLog.Controls.Add(rtbLog);
            // These intro lines go only to the log box; AppendLogLine does not write watcher.log.
            AppendLogLine("欢迎使用订单文件夹自动创建程序。", theme.Muted);
            AppendLogLine("新订单会自动创建文件夹：根目录 / 月份 / 日期 / 序号-手机号-套餐-地点-摄影师", theme.Muted);
            AppendLogLine("", theme.Muted);
            // Ticks once a second on the UI thread to refresh the clock label.
            clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            clockTimer.Tick += (s, e) => { if (lblClock != null) lblClock.Text = DateTime.Now.ToString("HH:mm:ss"); };
            clockTimer.Start();

            // Moves both version chips to the bottom-right corner of their panels.
            LayoutVersionChip();

            // In self-test mode no tray icon or tray menu is created.
            if (!Program.SelfTestMode) {
                notifyIcon = new NotifyIcon();
                try { notifyIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { notifyIcon.Icon = SystemIcons.Application; }
                notifyIcon.Text = "订单文件夹自动创建程序";
                notifyIcon.Visible = false;
                // Double-click and the "open main window" item both restore the form and hide the
                // tray icon.
                notifyIcon.DoubleClick += (s, e) => ShowFromTray();

                trayMenu = new ContextMenuStrip { Font = new Font("微软雅黑", 9F) };
                trayMenu.Items.Add("打开主界面", null, (s, e) => ShowFromTray());
                trayMenu.Items.Add(new ToolStripSeparator());
                // Sets reallyQuit first so OnFormClosing does not intercept this close.
                trayMenu.Items.Add("退出程序", null, (s, e) => { reallyQuit = true; Close(); });
                notifyIcon.ContextMenuStrip = trayMenu;
            }
        }

        // ----- 控件工厂方法 -----
        Label AddLabel(Control parent, string text, int x, int y, float size, bool muted, bool autoSize) {
            // Position and font size are in design units; the muted flag chooses which color list
            // the label joins.
            Label l = new Label { Text = text, Location = new Point(Ui.P(x), Ui.P(y)), AutoSize = autoSize, Font = new Font("微软雅黑", size), BackColor = Color.Transparent };
            if (muted) mutedLabels.Add(l); else inkLabels.Add(l);
            parent.Controls.Add(l);
            return l;
        }
        Card MakeCard(Control parent, int x, int y, int w, int h, bool accentBar) {
            // Cards get a 14-unit corner radius; the accent bar is enabled only for the status
            // card.
            Card c = new Card { Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(w), Ui.P(h)), Radius = Ui.P(14), AccentBar = accentBar, BackColor = Color.Transparent };
            cards.Add(c); parent.Controls.Add(c);
            return c;
        }
        Card MakeChip(Control parent, int x, int y, string text) {
            Card c = new Card { Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(74), Ui.P(26)), Radius = Ui.P(13), BackColor = Color.Transparent };
            // The label fills the whole chip and starts with the card color; ApplyTheme later sets
            // it from the label's Card parent.
            Label l = new Label { Text = text, Location = new Point(0, 0), Size = new Size(Ui.P(74), Ui.P(26)), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("微软雅黑", 8.5F), AutoSize = false, BackColor = theme.Card };
            c.Controls.Add(l);
            mutedLabels.Add(l);
            cards.Add(c); parent.Controls.Add(c);
            return c;
        }
        Dot MakeDot(Control parent, int x, int y, int size) {
            Dot d = new Dot { Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(size), Ui.P(size)), BackColor = Color.Transparent };
            parent.Controls.Add(d);
            return d;
        }
        FlatButton MakeButton(Control parent, int x, int y, int w, int h, string text, bool primary, EventHandler onClick) {
            // Primary buttons use a bold 10pt font and primary colors; other buttons use 9pt
            // regular and the ghost style.
            FlatButton b = new FlatButton { Text = text, Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(w), Ui.P(h)), Radius = Ui.P(12), Font = new Font("微软雅黑", primary ? 10F : 9F, primary ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
            b.Click += onClick;
            (primary ? primaryBtns : ghostBtns).Add(b);
            parent.Controls.Add(b);
            return b;
        }
        FlatButton MakeIconButton(Control parent, int x, int y, string text, EventHandler onClick) {
            // Icon buttons are fixed at 40 by ICON_BUTTON_H and always use the ghost style.
            FlatButton b = new FlatButton { Text = text, Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(40), Ui.P(ICON_BUTTON_H)), Radius = Ui.P(12), Font = new Font("微软雅黑", 12F), BackColor = Color.Transparent };
            b.Click += onClick;
            ghostBtns.Add(b);
            parent.Controls.Add(b);
            return b;
        }
        FlatButton MakeTab(Control parent, int x, int y, string text, EventHandler onClick) {
            // Tabs join neither button list; StyleTab colors them by whether they are the active
            // login mode.
            FlatButton b = new FlatButton { Text = text, Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(204), Ui.P(48)), Radius = Ui.P(12), Font = new Font("微软雅黑", 9.5F), BackColor = Color.Transparent };
            b.Click += onClick;
            parent.Controls.Add(b);
            return b;
        }
        InputHost MakeInput(Control parent, int x, int y, int w, int h, string text, int maxLen) {
            InputHost host = new InputHost { Location = new Point(Ui.P(x), Ui.P(y)), Size = new Size(Ui.P(w), Ui.P(h)), Radius = Ui.P(12), BackColor = Color.Transparent };
            // The box is centered vertically, for h = 46 the top is (46 - 18) / 2 = 14 units, and
            // inset 12 units on each side.
            TextBox t = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("微软雅黑", 10F), Location = new Point(Ui.P(12), (Ui.P(h) - Ui.P(18)) / 2), Width = Ui.P(w) - Ui.P(24), Text = text };
            // Zero leaves the TextBox default length; all three calls in BuildUI pass 0.
            if (maxLen > 0) t.MaxLength = maxLen;
            host.Inner = t;
            host.Controls.Add(t);
            inputs.Add(host);
            parent.Controls.Add(host);
            return host;
        }
        Card MakeStatCard(Control parent, int x, int y, string title, string unit, out Label value, out Label unitLabel) {
            // Each stat card is 204 by 84 design units; the title sits at the top and the value is
            // a bold 18pt number.
            Card c = MakeCard(parent, x, y, 204, 84, false);
            AddLabel(c, title, 18, 14, 9F, true, true);
            value = AddLabel(c, "0", 18, 34, 18F, false, true);
            value.Font = new Font("微软雅黑", 18F, FontStyle.Bold);
            // Starts at x = 74, but UpdateStats moves the unit to 6 units right of the value's
            // current width.
            unitLabel = AddLabel(c, unit, 74, 46, 9F, true, true);
            return c;
        }
        void LayoutVersionChip() {
            // Login chip goes to y = 540 - 14 - 26 = 500, 30 units from the right edge.
            if (chipVersion != null) chipVersion.Location = new Point(Ui.P(WIN_W - 30 - 74), Ui.P(LOGIN_CLIENT_H - 14 - 26));
            if (chipVersion2 != null) {
                // The main chip follows the current height, so it moves every time the log is
                // expanded or collapsed.
                int mainClientH = logCollapsed ? COLLAPSED_CLIENT_H : FULL_CLIENT_H;
                chipVersion2.Location = new Point(Ui.P(WIN_W - 30 - 74), Ui.P(mainClientH - 14 - 26));
            }
        }
        void ShowLoginPanel() {
            // Keeps the width and restores only the login height, since the main panel may have
            // changed it.
            ClientSize = new Size(ClientSize.Width, Ui.P(LOGIN_CLIENT_H));
            loginPanel.Visible = true;
            mainPanel.Visible = false;
            SetLoginStatus("状态：未登录", 0);
        }
        void EnterMain() {
            loginPanel.Visible = false;
            mainPanel.Visible = true;
            // Applying the collapse state also sets the window height for the main panel.
            ApplyLogCollapsed();
            UpdateStatus("已登录，等待开始同步");
            UpdateAccount();
            UpdateStats();
            SetButtons();
        }
        void Logout() {
            // 退出登录：向服务器撤销设备令牌，并清除本机登录状态
            Stop();
            // Only a device token is revoked on the server; a failed revoke is logged and the
            // local sign-out still goes ahead.
            try {
                if (!string.IsNullOrEmpty(deviceToken)) Request("POST", "/api/auth/logout", null, deviceToken);
            } catch (Exception ex) { AppendLog("撤销登录令牌失败：" + ex.Message + "（已清除本机登录状态）"); }
            deviceToken = "";
            token = "";
            verified = false;
            // Clearing devicePhone as well means LoadConfigToUI will not reuse any device token on
            // the next start.
            config["deviceToken"] = "";
            config["devicePhone"] = "";
            SaveConfig();
            AppendLog("已退出登录");
            ShowLoginPanel();
        }

        // ----- 轮询间隔弹窗（自建原生 Form，替代 InputBox / MsgBox） -----
        void ShowPollDialog() {
            // A throwaway themed dialog; using disposes it whether the user confirms or cancels.
            using (Form dlg = new Form()) {
                dlg.Text = "同步间隔设置";
                dlg.Font = new Font("微软雅黑", 9F);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.AutoScaleMode = AutoScaleMode.None;
                dlg.ClientSize = new Size(Ui.P(320), Ui.P(136));
                dlg.BackColor = theme.Bg; dlg.ForeColor = theme.Ink;
                Label lbl = new Label { Text = "每隔多少秒向服务器请求一次新订单？", Location = new Point(Ui.P(18), Ui.P(16)), AutoSize = true, ForeColor = theme.Ink };
                InputHost inp = new InputHost { Location = new Point(Ui.P(18), Ui.P(46)), Size = new Size(Ui.P(74), Ui.P(36)), Radius = Ui.P(10), BackColor = theme.Bg };
                TextBox tb = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("微软雅黑", 10F), Location = new Point(Ui.P(12), Ui.P(9)), Width = Ui.P(50), Text = PollInterval.ToString() };
                inp.Inner = tb;
                inp.Controls.Add(tb);
                // The host is drawn with the current theme's input colors, the same as the main
                // form's inputs.
                inp.ApplyColors(theme.InputBg, theme.GhostBorder, theme.Accent, theme.Ink, theme.Bg);
                Label lbl2 = new Label { Text = "秒（5 秒以上）", Location = new Point(Ui.P(102), Ui.P(57)), AutoSize = true, ForeColor = theme.Muted };
                FlatButton btnOk = new FlatButton { Text = "确定", Location = new Point(Ui.P(146), Ui.P(92)), Size = new Size(Ui.P(74), Ui.P(32)), Radius = Ui.P(10), Font = new Font("微软雅黑", 9F), BackColor = theme.Bg, DialogResult = DialogResult.OK };
                FlatButton btnCancel = new FlatButton { Text = "取消", Location = new Point(Ui.P(228), Ui.P(92)), Size = new Size(Ui.P(74), Ui.P(32)), Radius = Ui.P(10), Font = new Font("微软雅黑", 9F), BackColor = theme.Bg, DialogResult = DialogResult.Cancel };
                btnOk.ApplyColors(theme.Accent, Gfx.Mix(theme.Accent, Color.White, 0.14F), Gfx.Mix(theme.Accent, Color.Black, 0.12F), theme.Accent, theme.AccentInk, Gfx.Mix(theme.Accent, theme.Bg, 0.55F), theme.Muted, theme.Bg);
                btnCancel.ApplyColors(theme.Card, Gfx.Mix(theme.Card, theme.Accent, 0.12F), Gfx.Mix(theme.Card, theme.Accent, 0.20F), theme.GhostBorder, theme.GhostInk, theme.Card, theme.Muted, theme.Bg);
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(inp);
                dlg.Controls.Add(lbl2);
                dlg.Controls.Add(btnOk);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;
                // Cancel or closing the dialog returns without changing anything.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                int n;
                // Values below 5 are rejected with a warning and nothing is saved, matching
                // PollInterval's fallback rule.
                if (!int.TryParse(tb.Text.Trim(), out n) || n < 5) { MessageBox.Show(this, "请输入不小于 5 的秒数。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Stored as an int; PollInterval and CollectConfig read it back by parsing its
                // text.
                config["pollInterval"] = n;
                SaveConfig();
                AppendLog("同步间隔已设为 " + n + " 秒");
                UpdateStats();
                // Only the status text changes here; the running worker reads the new value
                // itself.
                if (running) UpdateStatus("同步中（每 " + n + " 秒检查一次）");
            }
        }

        // ----- 版本检查更新（接入 /api/version；服务未就绪时以当前版本兜底） -----
        void CheckUpdateOnStartup() {
            // A background thread that waits 4 seconds before checking, so a check still in
            // progress does not keep the process alive on exit.
            Thread updThread = new Thread(() => {
                Thread.Sleep(4000);
                try {
                    // Request unwraps a data envelope, so the version fields come from the payload
                    // itself.
                    Dictionary<string, object> ver = Request("GET", "/api/version", null, null) as Dictionary<string, object>;
                    if (ver == null) return;
                    string latest = Str(ver, "latestVersion");
                    string dlUrl = Str(ver, "downloadUrl");
                    string notes = Str(ver, "releaseNotes");
                    // Only a strictly newer version goes on; an empty or equal version ends the
                    // check silently.
                    if (latest == "" || CompareVersion(latest, APP_VERSION) <= 0) return;
                    // The snooze key joins the version and today's date, so one version prompts at
                    // most once per day.
                    if (Str(config, "updateSnooze") == (latest + "|" + DateTime.Now.ToString("yyyy-MM-dd"))) return;
                    // Message boxes and config writes happen on the UI thread through Invoke.
                    Invoke((Action)(() => {
                        string ask = "发现新版本 " + latest + "（当前 " + APP_VERSION + "）";
                        if (notes != "") ask += "\r\n\r\n更新内容：\r\n" + notes;
                        ask += "\r\n\r\n是否立即下载？";
                        DialogResult r = MessageBox.Show(this, ask, "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (r == DialogResult.Yes && dlUrl != "") {
                            try { System.Diagnostics.Process.Start(dlUrl); }
                            catch (Exception ex) { MessageBox.Show(this, "打开下载地址失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        }
                        // The snooze is saved whether the user chose Yes or No.
                        config["updateSnooze"] = latest + "|" + DateTime.Now.ToString("yyyy-MM-dd");
                        SaveConfig();
                        AppendLog("自动检查更新：发现新版本 " + latest);
                    }));
                } catch { }
            }) { IsBackground = true };
            updThread.Start();
        }
        void CheckUpdate() {
            // Unlike the startup check this always reports a result, even when the server could
            // not be reached.
            AppendLog("正在检查更新（当前 " + APP_VERSION + "）...");
            Thread t = new Thread(() => {
                string latest = "", notes = "", url = ""; bool reachable = false;
                try {
                    Dictionary<string, object> ver = Request("GET", "/api/version", null, null) as Dictionary<string, object>;
                    if (ver != null) {
                        // Reachable means only that a dictionary came back; a failed request or
                        // non-object response leaves it false.
                        reachable = true;
                        latest = Str(ver, "latestVersion");
                        notes = Str(ver, "releaseNotes");
                        url = Str(ver, "downloadUrl");
                    }
                } catch { }
                Invoke((Action)(() => {
                    // Only a strictly newer version from a reachable server counts as an update.
                    if (reachable && latest != "" && CompareVersion(latest, APP_VERSION) > 0) {
                        string msg = "发现新版本：" + latest + "\r\n当前版本：" + APP_VERSION;
                        if (notes != "") msg += "\r\n\r\n更新内容：\r\n" + notes;
                        // Without a download URL the dialog just shows the version and notes with
                        // an OK button.
                        if (url != "") {
                            msg += "\r\n\r\n是否前往下载？";
                            if (MessageBox.Show(this, msg, "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                                try { System.Diagnostics.Process.Start(url); }
                                catch (Exception ex) { MessageBox.Show(this, "打开下载地址失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                            }
                        } else MessageBox.Show(this, msg, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        AppendLog("检查更新：发现新版本 " + latest);
                    } else {
                        string tip = "当前已是最新版本：" + APP_VERSION;
                        // An unreachable server still gets the "already latest" message, with an
                        // extra line added.
                        if (!reachable) tip += "\r\n（更新检查服务尚未接入，暂以当前版本为准）";
                        MessageBox.Show(this, tip, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        AppendLog("检查更新：已是最新版本 " + APP_VERSION);
                    }
                }));
            }) { IsBackground = true };
            t.Start();
        }
        /// <summary>
        /// Compares dot-separated numeric parts after NormVer. "V2.1.0" against "2.1.10" compares 0
        /// with 10 in the third part and returns -1. Missing parts count as 0, so "2.1" equals
        /// "2.1.0".
        /// </summary>
        static int CompareVersion(string a, string b) {
            string[] pa = NormVer(a).Split('.'), pb = NormVer(b).Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                // A part that is not a plain integer, such as "0-beta", counts as 0 through ToInt.
                int x = i < pa.Length ? ToInt(pa[i]) : 0, y = i < pb.Length ? ToInt(pb[i]) : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }
        static string NormVer(string v) {
            // Null, empty and "V" alone all become "0".
            if (v == null) return "0";
            v = v.Trim();
            if (v.StartsWith("V") || v.StartsWith("v")) v = v.Substring(1);
            return v == "" ? "0" : v;
        }
        static int ToInt(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        // ----- 自动登录：启动时若已有设备令牌则跳登录直进主界面 -----
        void TryAutoLogin() {
            // Runs only when LoadConfigToUI restored a device token for the current account.
            if (deviceToken == "") return;
            SetLoginStatus("状态：检测到已保存的登录，正在验证...", 1);
            Thread t = new Thread(() => {
                try {
                    // Runs off the UI thread; /api/me with the device token shows whether the
                    // saved login is still accepted.
                    Dictionary<string, object> me = Request("GET", "/api/me", null, deviceToken) as Dictionary<string, object>;
                    // A response without a user field is turned into a 401-style message so the
                    // classification below treats it as an auth failure.
                    if (me == null || !me.ContainsKey("user")) throw new Exception("HTTP 401 登录已失效");
                    // Invoke throws if the form is already gone; that is swallowed.
                    try { Invoke((Action)(() => { verified = true; AppendLog("已自动登录（" + (emailMode ? Str(config, "email") : Str(config, "phone")) + "）"); EnterMain(); })); } catch { }
                } catch (Exception ex) {
                    string msg = ex.Message;
                    // Auth failures are recognized by substrings of the exception text, such as
                    // 401, words about login or expiry, or another device; anything else, such as
                    // a network error, keeps the saved token.
                    bool authFail = msg.Contains("401") || msg.Contains("登录") || msg.Contains("过期") || msg.Contains("其他设备") || msg.Contains("请先登录");
                    if (authFail) {
                        // The token is revoked on the server before it is cleared, and revoke
                        // errors are ignored.
                        try { Request("POST", "/api/auth/logout", null, deviceToken); } catch { }
                        deviceToken = "";
                        config["deviceToken"] = "";
                        SaveConfig();
                    }
                    // Auth failure shows a level-1 warning; a connection problem shows a neutral
                    // level-0 message and leaves the user on the login panel.
                    try { Invoke((Action)(() => { SetLoginStatus(authFail ? "状态：登录已失效，请重新登录" : "状态：无法连接服务器，请手动登录", authFail ? 1 : 0); })); } catch { }
                }
            }) { IsBackground = true };
            t.Start();
        }

        // 从界面输入框收集配置写入 config
        void CollectConfig() {
            // The account text goes to the email or phone key depending on the mode, so the other
            // mode's saved account stays.
            if (emailMode) config["email"] = txtPhone.Text.Trim(); else config["phone"] = txtPhone.Text.Trim();
            config["loginMode"] = emailMode ? "email" : "phone";
            // The code is kept in config because EnsureToken and RunSelfTest log in again with it.
            config["code"] = txtCode.Text.Trim();
            config["rootDir"] = txtRootDir.Text.Trim();
            // A missing, non-numeric or too-small interval is written back as 20; a valid value is
            // left alone.
            int pi; if (!int.TryParse(Str(config, "pollInterval"), out pi) || pi < 5) config["pollInterval"] = 20;
        }

        void SaveConfig() {
            // Serializes the whole dictionary and overwrites config.json; a failure is shown in a
            // message box owned by this form.
            try { File.WriteAllText(configPath, new JavaScriptSerializer().Serialize(config), Encoding.UTF8); }
            catch (Exception ex) { MessageBox.Show(this, "保存配置失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        void LoadConfigToUI() {
            try {
                // A missing or unreadable file keeps the current dictionary; a null result also
                // keeps it.
                Dictionary<string, object> c = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Encoding.UTF8));
                if (c != null) config = c;
            } catch { }
            emailMode = Str(config, "loginMode") == "email";
            // Setting this text fires the TextChanged handler, which clears token, deviceToken and
            // verified, so tokens are restored only after this line.
            txtPhone.Text = emailMode ? Str(config, "email") : Str(config, "phone");
            txtCode.Text = Str(config, "code");
            txtRootDir.Text = Str(config, "rootDir") == "" ? @"D:\订单存档" : Str(config, "rootDir");
            // The plain token is restored only if config holds a non-empty token key.
            if (Str(config, "token") != "") token = Str(config, "token");
            // 设备令牌与账号绑定：只在登录账号一致时复用
            string curAccount = emailMode ? Str(config, "email") : Str(config, "phone");
            // A saved device token is reused only if devicePhone matches the current account, so
            // switching accounts never reuses another account's token.
            if (Str(config, "deviceToken") != "" && Str(config, "devicePhone") == curAccount) deviceToken = Str(config, "deviceToken");
            // The theme chosen in BuildUI came from an empty config; it is read again here and
            // applied.
            theme = Theme.Get(Str(config, "theme"));
            ApplyTheme();
            UpdateLoginMode();
            UpdateAccount();
            UpdateStats();
        }

        /// <summary>
        /// Falls back to DEFAULT_BASE_URL and trims trailing slashes so paths starting with "/"
        /// join cleanly.
        /// </summary>
        string BaseUrl { get { string u = Str(config, "baseUrl"); if (u == "") u = DEFAULT_BASE_URL; return u.TrimEnd('/'); } }
        string RootDir { get { return Str(config, "rootDir"); } }
        /// <summary>
        /// Any missing, non-numeric or below-5 value reads as 20 seconds.
        /// </summary>
        int PollInterval { get { int n; return (!int.TryParse(Str(config, "pollInterval"), out n) || n < 5) ? 20 : n; } }

        /// <summary>
        /// Missing keys, null values and a null dictionary all give "", so callers test for ""
        /// instead of null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key) {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            return v.ToString();
        }

        // ---------------- 状态持久化 ----------------
        void LoadState() {
            // Cleared first, so a missing or broken state.json leaves both maps empty.
            stateOrders.Clear(); statePending.Clear();
            try {
                Dictionary<string, object> raw = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(statePath, Encoding.UTF8));
                if (raw == null) return;
                object o;
                if (raw.TryGetValue("orders", out o) && o is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o) {
                        // JSON object keys are strings; a key that is not a long is skipped.
                        long id; if (!long.TryParse(kv.Key, out id)) continue;
                        Dictionary<string, object> r = kv.Value as Dictionary<string, object>; if (r == null) continue;
                        stateOrders[id] = new OrderRec { fingerprint = Str(r, "fingerprint"), folder = Str(r, "folder"), date = Str(r, "date"), orderNo = Str(r, "orderNo") };
                    }
                }
                if (raw.TryGetValue("pending", out o) && o is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)o) {
                        long id; if (!long.TryParse(kv.Key, out id)) continue;
                        Dictionary<string, object> r = kv.Value as Dictionary<string, object>;
                        // A pending entry that is not an object keeps its id with an empty
                        // createdAt.
                        statePending[id] = r != null ? Str(r, "createdAt") : "";
                    }
                }
            } catch { }
        }
        /// <summary>
        /// Rewrites the whole state file from memory; errors are ignored, so a failed write only
        /// shows up as a missing file later.
        /// </summary>
        void SaveState() {
            try {
                Dictionary<string, object> raw = new Dictionary<string, object>();
                Dictionary<string, object> orders = new Dictionary<string, object>();
                foreach (KeyValuePair<long, OrderRec> kv in stateOrders) {
                    // Ids are written as string keys, the same shape LoadState parses back.
                    orders[kv.Key.ToString()] = new Dictionary<string, object> { { "fingerprint", kv.Value.fingerprint }, { "folder", kv.Value.folder }, { "date", kv.Value.date }, { "orderNo", kv.Value.orderNo } };
                }
                Dictionary<string, object> pend = new Dictionary<string, object>();
                foreach (KeyValuePair<long, string> kv in statePending) pend[kv.Key.ToString()] = new Dictionary<string, object> { { "createdAt", kv.Value } };
                raw["orders"] = orders;
                raw["pending"] = pend;
                File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(raw), Encoding.UTF8);
            } catch { }
        }

        // ---------------- 日志 ----------------
        void AppendLog(string msg) {
            // Every message goes to watcher.log with a timestamp first, then to the log box if it
            // exists.
            string line = "[" + DateTime.Now.ToString("yyyy/M/d HH:mm:ss") + "] " + msg;
            try { File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8); } catch { }
            // Before BuildUI creates the box, messages go only to the file.
            if (rtbLog == null) return;
            Color c = LogColor(msg);
            Action a = () => AppendLogLine(line, c);
            // Invoke runs the append on the box's UI thread when called from the worker; before
            // the handle exists it runs directly.
            if (rtbLog.IsHandleCreated) { try { rtbLog.Invoke(a); } catch { } }
            else a();
        }
        Color LogColor(string msg) {
            // Checked in order, first match wins: failure, error, unable and denied words mean
            // Danger, even in a message that also contains a success word.
            if (msg.IndexOf("失败") >= 0 || msg.IndexOf("错误") >= 0 || msg.IndexOf("无法") >= 0 || msg.IndexOf("拒绝") >= 0) return theme.Danger;
            // Created, success, generated and logged-in words mean Ok.
            if (msg.IndexOf("已创建") >= 0 || msg.IndexOf("成功") >= 0 || msg.IndexOf("已生成") >= 0 || msg.IndexOf("已登录") >= 0) return theme.Ok;
            // Hint, waiting, stopped, cancelled-order and in-progress words mean Warn; anything
            // else is Muted.
            if (msg.IndexOf("提示") >= 0 || msg.IndexOf("等待") >= 0 || msg.IndexOf("已停止") >= 0 || msg.IndexOf("退单") >= 0 || msg.IndexOf("正在") >= 0) return theme.Warn;
            return theme.Muted;
        }
        void AppendLogLine(string text, Color c) {
            if (rtbLog == null) return;
            // The caret is moved to the end with an empty selection so the chosen color applies
            // only to the appended text.
            rtbLog.SelectionStart = rtbLog.TextLength;
            rtbLog.SelectionLength = 0;
            rtbLog.SelectionColor = c;
            rtbLog.AppendText(text + Environment.NewLine);
            // The color is reset afterward so later typing or appends do not inherit it.
            rtbLog.SelectionColor = theme.Ink;
            rtbLog.ScrollToCaret();
        }

        // ---------------- HTTP ----------------
        object Request(string method, string urlPath, object body, string tk) {
            // Every call builds a new request against BaseUrl; the timeout is 15 seconds.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + urlPath);
            req.Method = method;
            req.ContentType = "application/json";
            req.Timeout = 15000;
            req.UserAgent = "order-folder-watcher";
            // Every request carries the client key header; a bearer token is added only when one
            // is given.
            req.Headers["X-Client-Key"] = "YOUR_CLIENT_KEY";
            if (!string.IsNullOrEmpty(tk)) req.Headers["Authorization"] = "Bearer " + tk;
            if (body != null) {
                // The body is serialized to UTF-8 JSON and its length set before the stream is
                // written.
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                req.ContentLength = data.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            }
            string resp = "";
            HttpWebResponse res = null;
            try {
                res = (HttpWebResponse)req.GetResponse();
            } catch (WebException wex) {
                HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                if (errorResponse != null) {
                    using (StreamReader sr = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
                    string msg = "";
                    Dictionary<string, object> d = ParseJson(resp) as Dictionary<string, object>;
                    if (d != null) msg = Str(d, "message");
                    // Without a JSON message the raw body is used, cut to 200 characters.
                    if (msg == "") msg = resp.Length > 200 ? resp.Substring(0, 200) : resp;
                    throw new Exception("HTTP " + (int)errorResponse.StatusCode + " " + msg);
                }
                // Failures without any response, such as DNS errors or timeouts, get a
                // network-error prefix instead of a status code.
                throw new Exception("网络错误：" + wex.Message);
            }
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
            object raw = ParseJson(resp);
            Dictionary<string, object> rd = raw as Dictionary<string, object>;
            // A top-level object with a data key is unwrapped, so callers read the payload fields
            // directly; any other shape is returned as parsed.
            if (rd != null && rd.ContainsKey("data")) return rd["data"];
            return raw;
        }
        object ParseJson(string s) {
            // Unparseable text yields null instead of throwing, so callers read a bad body as "no
            // data".
            try { return new JavaScriptSerializer().DeserializeObject(s); } catch { return null; }
        }

        void SendCode() {
            string account = txtPhone.Text.Trim();
            if (emailMode) {
                // Email needs one @ and a dot in the domain part, with no spaces.
                if (!Regex.IsMatch(account, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { MessageBox.Show(this, "请填写有效的邮箱地址。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            } else {
                // Phone numbers must be 11 digits starting with 1.
                if (!Regex.IsMatch(account, @"^1\d{10}$")) { MessageBox.Show(this, "请填写正确的 11 位手机号。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            // The account is saved before the request, so it survives even if sending fails.
            CollectConfig(); SaveConfig();
            AppendLog("正在获取验证码（" + (emailMode ? "邮箱 " : "") + account + "）...");
            try {
                Dictionary<string, object> body = new Dictionary<string, object>();
                if (emailMode) { body["email"] = account; body["type"] = "email"; }
                else body["phone"] = account;
                Dictionary<string, object> d = Request("POST", "/api/auth/send-code", body, null) as Dictionary<string, object>;
                // A devCode in the response is shown in the log so the code can be entered without
                // a real message.
                string dev = d != null && d.ContainsKey("devCode") && d["devCode"] != null ? d["devCode"].ToString() : "";
                if (dev != "") AppendLog("验证码已发送。开发环境验证码：" + dev + "（请输入到「验证码」框）");
                else AppendLog(emailMode ? "验证码已发送，请到邮箱查收（若未收到请检查垃圾邮件）" : "验证码已发送，请注意查收短信");
                SetLoginStatus(emailMode ? "状态：验证码已发送至邮箱" : "状态：验证码已发送，请输入验证码", 1);
                txtCode.Focus();
            } catch (Exception ex) {
                AppendLog("获取验证码失败：" + ex.Message);
                MessageBox.Show(this, "获取验证码失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        void VerifyLogin() {
            string account = txtPhone.Text.Trim();
            // Only emptiness is checked here; the format rules apply only in SendCode.
            if (account == "") { MessageBox.Show(this, emailMode ? "请先填写登录邮箱。" : "请先填写店主手机号。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string code = txtCode.Text.Trim();
            if (code == "") { MessageBox.Show(this, "请先点击「获取验证码」，并输入收到的验证码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Saving here writes the code into config, where EnsureToken can later use it to log
            // in again.
            CollectConfig(); SaveConfig();
            AppendLog("正在验证登录（" + account + "）...");
            try {
                Dictionary<string, object> body = new Dictionary<string, object>();
                if (emailMode) body["email"] = account; else body["phone"] = account;
                body["code"] = code;
                body["role"] = "B";
                Dictionary<string, object> d = Request("POST", "/api/auth/login", body, null) as Dictionary<string, object>;
                // A response without a token counts as failure even with a 2xx status.
                if (d == null || !d.ContainsKey("token")) throw new Exception("登录失败：未返回 token");
                token = d["token"].ToString();
                verified = true;
                // needRegister only changes the log line; login still goes ahead.
                bool need = d.ContainsKey("needRegister") && d["needRegister"] != null && Convert.ToBoolean(d["needRegister"]);
                AppendLog(need ? "验证成功，但该账号尚未注册摄影店，获取订单可能失败" : "验证成功，已登录");
                try {
                    // The fresh login token is traded for a long-lived device token. If that fails
                    // the user is still logged in with the plain token.
                    Dictionary<string, object> dt = Request("POST", "/api/auth/device-token", null, token) as Dictionary<string, object>;
                    if (dt != null && dt.ContainsKey("token")) {
                        deviceToken = dt["token"].ToString();
                        // devicePhone records which account the device token belongs to;
                        // LoadConfigToUI checks it on the next start.
                        config["deviceToken"] = deviceToken;
                        config["devicePhone"] = account;
                        SaveConfig();
                        AppendLog("已生成长期设备令牌，之后不再受网页登录影响");
                    }
                } catch (Exception ex2) { AppendLog("设备令牌获取失败：" + ex2.Message + "（暂用普通登录，可能被网页登录挤掉）"); }
                // Reached after a successful login whether or not a device token was obtained.
                EnterMain();
            } catch (Exception ex) {
                AppendLog("验证失败：" + ex.Message);
                MessageBox.Show(this, "验证失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the device token, then the plain token, and only logs in again when both are
        /// empty; it runs on the worker thread inside Tick.
        /// </summary>
        string EnsureToken() {
            if (!string.IsNullOrEmpty(deviceToken)) return deviceToken; // 长期设备令牌优先
            if (!string.IsNullOrEmpty(token)) return token; // 其次使用已登录 Token
            // After an other-device message Tick blocks automatic re-login for five minutes.
            if (DateTime.Now < tokenBlockedUntil) throw new Exception(BLOCKED_MSG);
            // Automatic re-login needs a prior successful verification in this session or the
            // auto-login.
            if (!verified) throw new Exception("尚未验证，请先获取验证码并完成验证");
            string account = emailMode ? Str(config, "email") : Str(config, "phone");
            if (account == "") throw new Exception(emailMode ? "未配置登录邮箱" : "未配置店主手机号");
            string code = Str(config, "code");
            // The saved code is sent again as is.
            if (code == "") throw new Exception("会话已失效，且本地未保存验证码，请退出后重新登录");
            AppendLog("会话已失效，自动重新登录（" + account + "）...");
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (emailMode) body["email"] = account; else body["phone"] = account;
            body["code"] = code;
            body["role"] = "B";
            Dictionary<string, object> d = Request("POST", "/api/auth/login", body, null) as Dictionary<string, object>;
            if (d == null || !d.ContainsKey("token")) throw new Exception("自动重新登录失败，请退出后重新登录");
            token = d["token"].ToString();
            verified = true;
            try {
                Dictionary<string, object> dt = Request("POST", "/api/auth/device-token", null, token) as Dictionary<string, object>;
                if (dt != null && dt.ContainsKey("token")) {
                    deviceToken = dt["token"].ToString();
                    config["deviceToken"] = deviceToken;
                    config["devicePhone"] = account;
                    SaveConfig();
                    AppendLog("已生成长期设备令牌");
                }
            } catch (Exception ex) { AppendLog("设备令牌获取失败：" + ex.Message); }
            // After re-login the device token is returned if one was obtained, else the plain
            // token.
            return string.IsNullOrEmpty(deviceToken) ? token : deviceToken;
        }
        object[] FetchOrders(string tk) {
            // Only the first 300 orders the endpoint returns are read each poll.
            Dictionary<string, object> d = Request("GET", "/api/orders?limit=300", null, tk) as Dictionary<string, object>;
            // A missing or non-array list gives an empty array, so Tick processes nothing but
            // still saves state.
            if (d != null && d.ContainsKey("list") && d["list"] is object[]) return (object[])d["list"];
            return new object[0];
        }

        Dictionary<long, string> FetchPhotographerMap(string tk) {
            Dictionary<long, string> map = new Dictionary<long, string>();
            // Fetched again every poll, so renamed or new photographers show up on the next folder
            // created.
            Dictionary<string, object> d = Request("GET", "/api/store-b/photographers", null, tk) as Dictionary<string, object>;
            if (d == null || !d.ContainsKey("list")) return map;
            object[] list = d["list"] as object[];
            if (list == null) return map;
            foreach (object o in list) {
                Dictionary<string, object> p = o as Dictionary<string, object>;
                // An id that cannot be converted to a long is skipped; a missing name maps to "".
                if (p != null && p.ContainsKey("id") && p["id"] != null) { long pid; try { pid = Convert.ToInt64(p["id"]); } catch { continue; } map[pid] = Str(p, "name"); }
            }
            return map;
        }

        // ---------------- 业务命名（对齐 Web 端） ----------------
        // 规整为可用的文件夹名片段：去掉 \ / : * ? " < > | 和换行、制表等 Windows 非法字符，
        // 再去掉首尾空白并把连续空白合并为单个空格。
        static string Sanitize(string s) {
            // Null gives "". For "  A:B\n  C " the colon and newline are removed, giving "  AB  C
            // ", then trimming and collapsing give "AB C".
            if (s == null) return "";
            s = Regex.Replace(s, @"[\\/:*?""<>|\r\n\t]", ""); // 去掉 Windows 非法字符 / 换行制表
            s = s.Trim();
            s = Regex.Replace(s, @"\s+", " ");      // 多空白规整为单个空格
            return s;
        }
        static string PkgShort(Dictionary<string, object> o) {
            // Reads counts from the includes text. Both a "底片" count and a "精修" count give "30+10"
            // for 30 and 10; a refine count alone gives "精修10". A "底片" count alone is ignored and
            // the package name is used.
            string inc = Str(o, "includes");
            Match m1 = Regex.Match(inc, @"底片\s*[×x张]?\s*(\d+)");
            Match m2 = Regex.Match(inc, @"精修\s*[×x张]?\s*(\d+)");
            if (m1.Success && m2.Success) return m1.Groups[1].Value + "+" + m2.Groups[1].Value;
            if (m2.Success) return "精修" + m2.Groups[1].Value;
            string name = Str(o, "packageItemName");
            if (name == "") name = Str(o, "packageName");
            // With no package item name or package name the folder part falls back to a fixed
            // label.
            if (name == "") name = "套餐";
            return Sanitize(name);
        }
        // 订单的拍摄地点名（兼容 shootLocation / shootLocations 两种返回形态）
        static string LocationNameOf(Dictionary<string, object> o) {
            // A shootLocation object wins; otherwise the first element of the shootLocations array
            // is used.
            object v = (o != null && o.ContainsKey("shootLocation")) ? o["shootLocation"] : null;
            Dictionary<string, object> loc = v as Dictionary<string, object>;
            if (loc != null) return Str(loc, "name");
            if (o != null && o.ContainsKey("shootLocations") && o["shootLocations"] is object[]) {
                object[] arr = (object[])o["shootLocations"];
                if (arr.Length > 0) { Dictionary<string, object> loc2 = arr[0] as Dictionary<string, object>; if (loc2 != null) return Str(loc2, "name"); }
            }
            // No location data in either form gives "", which LocationShort turns into its
            // fallback label.
            return "";
        }
        // 简化拍摄地点名作为文件夹名：优先用设置里的精确对应表；
        // 对表之外的情况做通用规则——去掉地市前缀「西安市」/省市前缀「陕西省西安市」/常见景区后缀「风景名胜区」等。
        const string LOC_PREFIX = "西安市|西安|大唐|陕西省西安市";
        /// <summary>
        /// Split on "|" in LocationShort; only the first matching prefix and the first matching
        /// suffix are removed.
        /// </summary>
        const string LOC_SUFFIX = "风景名胜区|旅游度假区|景区|公园";
        /// <summary>
        /// An exact match in config's locationAliases wins over the generic trimming rules.
        /// </summary>
        string LocationShort(string name) {
            object v; Dictionary<string, object> aliases = null;
            if (config.TryGetValue("locationAliases", out v)) aliases = v as Dictionary<string, object>;
            if (aliases != null && aliases.ContainsKey(name) && aliases[name] != null) return aliases[name].ToString();
            string x = (name ?? "").Trim();
            string[] pre = LOC_PREFIX.Split('|');
            // Prefixes are tried in list order and at most one is removed, so a name like "西安市X公园"
            // loses "西安市" here and "公园" below, leaving "X".
            foreach (string p in pre) { if (x.StartsWith(p, StringComparison.Ordinal)) { x = x.Substring(p.Length); break; } }
            string[] suf = LOC_SUFFIX.Split('|');
            foreach (string s in suf) { if (x.EndsWith(s, StringComparison.Ordinal)) { x = x.Substring(0, x.Length - s.Length); break; } }
            // If trimming leaves nothing, as for a name that is just "公园", the whole sanitized
            // name is used instead.
            string sa = Sanitize(x); if (sa != "") return sa;
            // A fully empty name becomes a fixed "未指定" label.
            string s2 = Sanitize(name); return s2 != "" ? s2 : "未指定";
        }
        // 指纹：订单不可变字段 → 改单则内容变化，按新订单处理
        string Fingerprint(Dictionary<string, object> o) {
            // The fingerprint covers customer phone, package or package item id, location name and
            // amount. The photographer is not included, so reassigning an order does not create a
            // new folder.
            string pkg = Str(o, "packageItemId"); if (pkg == "") pkg = Str(o, "packageId");
            string locName = LocationNameOf(o);
            string f = Str(o, "customerPhone") + "|" + pkg + "|" + locName + "|" + Str(o, "amount");
            // The MD5 of the joined fields is written as 32 lowercase hex characters and compared
            // as text with the stored value.
            using (MD5 md5 = MD5.Create()) {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(f));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Unparseable or empty dates fall back to now, putting the folder under today.
        /// </summary>
        DateTime ParseDate(string iso) { DateTime t; return DateTime.TryParse(iso, out t) ? t : DateTime.Now; }
        // 序号 = 扫描文件夹里最大前缀 + 1（重启/重装不归零）
        int MaxSeq(string dateDir) {
            // Any entry, file or folder, whose name starts with digits and a dash counts, so
            // "07-..." gives 7; a missing or unreadable folder gives 0.
            int max = 0;
            try {
                foreach (string p in Directory.GetFileSystemEntries(dateDir)) {
                    string name = Path.GetFileName(p);
                    Match m = Regex.Match(name, @"^(\d+)-");
                    int n;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n > max) max = n;
                }
            } catch { }
            return max;
        }
        string CreateOrderFolder(Dictionary<string, object> o, Dictionary<long, string> phMap) {
            // Month and date folders come from the order's createdAt, not from when it is
            // processed.
            DateTime t = ParseDate(Str(o, "createdAt"));
            string monthDir = Path.Combine(RootDir, t.ToString("yyyy-MM"));
            string dateDir = Path.Combine(monthDir, t.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(dateDir);
            // The sequence continues from what is already on disk, so it survives lost state and
            // restarts.
            int seq = MaxSeq(dateDir) + 1;
            string phone = Sanitize(Str(o, "customerPhone"));
            string pkg = PkgShort(o);
            string locName = LocationNameOf(o);
            string loc = LocationShort(locName);
            string ph = "";
            if (o.ContainsKey("photographerId") && o["photographerId"] != null) {
                long pid; try { pid = Convert.ToInt64(o["photographerId"]); if (phMap.ContainsKey(pid)) ph = Sanitize(phMap[pid]); } catch { }
            }
            if (ph == "") ph = "未派单";
            // The sequence is padded to two digits, so 3 gives "03" and 100 stays "100"; the parts
            // are joined by dashes in the order shown in the welcome text.
            string name = seq.ToString("00") + "-" + phone + "-" + pkg + "-" + loc + "-" + ph;
            string full = Path.Combine(dateDir, name);
            // If that exact name exists, "-2" is appended once.
            if (Directory.Exists(full)) { name = name + "-2"; full = Path.Combine(dateDir, name); }
            Directory.CreateDirectory(full);
            return full;
        }
        void ProcessOrder(Dictionary<string, object> o, Dictionary<long, string> phMap) {
            long id;
            // Orders whose id cannot be converted to a long are skipped silently.
            try { id = Convert.ToInt64(o["id"]); } catch { return; }
            string no = Str(o, "orderNo");
            string status = Str(o, "status");
            bool known = stateOrders.ContainsKey(id);

            // Cancelled orders are only logged; their state entry and folder are both kept.
            if (status == "cancelled") {
                if (known) { AppendLog("订单 " + no + " 已退单，原文件夹保留：" + stateOrders[id].folder); }
                else AppendLog("订单 " + no + " 已退单，跳过");
                return;
            }
            object pv;
            bool assigned = o.TryGetValue("photographerId", out pv) && pv != null;
            long pidv = 0;
            if (assigned) { try { pidv = Convert.ToInt64(pv); } catch { pidv = 0; } }
            // A missing, unconvertible or zero photographer id means not assigned yet; the order
            // is noted as pending the first time and no folder is made.
            if (!assigned || pidv == 0) {
                if (!known && !statePending.ContainsKey(id)) statePending[id] = Str(o, "createdAt");
                return;
            }
            string fp = Fingerprint(o);
            if (known) {
                // A known order with an unchanged fingerprint needs no work; this is the common
                // case on every poll.
                if (stateOrders[id].fingerprint == fp) return;
                AppendLog("订单 " + no + " 内容变更（改单），原文件夹保留：" + stateOrders[id].folder + "，按新订单重新创建");
                // For a changed order the old record is dropped but its folder stays on disk; a
                // new folder is created below.
                stateOrders.Remove(id);
            }
            statePending.Remove(id);
            string folder = CreateOrderFolder(o, phMap);
            DateTime t = ParseDate(Str(o, "createdAt"));
            // The record keeps the new folder path, fingerprint and date so later polls can tell
            // whether the order changed again.
            stateOrders[id] = new OrderRec { fingerprint = fp, folder = folder, date = t.ToString("yyyy-MM-dd"), orderNo = no };
            AppendLog("已创建文件夹：" + folder);
            // BumpTodayNew moves itself to the UI thread before touching config.
            BumpTodayNew();
        }
        void Tick() {
            try {
                // Token, orders and photographer map are fetched in that order; a failure in any
                // of them skips the whole poll.
                string tk = EnsureToken();
                object[] orders = FetchOrders(tk);
                Dictionary<long, string> phMap = FetchPhotographerMap(tk);
                foreach (object raw in orders) {
                    Dictionary<string, object> o = raw as Dictionary<string, object>;
                    if (o != null && o.ContainsKey("id")) ProcessOrder(o, phMap);
                }
                // State is saved only after every order is processed; an exception mid-loop leaves
                // the new entries only in memory until a later poll saves them.
                SaveState();
                UpdateStats();
            } catch (Exception ex) {
                // During the five-minute block each poll ends without logging.
                if (ex.Message == BLOCKED_MSG) { return; }
                AppendLog("轮询出错：" + ex.Message);
                // The access-denied hint is logged once per run; warnedAccessDenied is never
                // reset.
                if (ex.Message.Contains("访问被拒绝") || ex.Message.Contains("denied")) {
                    if (!warnedAccessDenied) { warnedAccessDenied = true; AppendLog("提示：存档目录写入被拒绝，若持续发生请检查安全软件（如火绒/360 勒索防护）是否拦截了本程序，或更换存档目录"); }
                }
                // Auth-like errors clear only the plain token, so the next poll tries the device
                // token or re-logs in with the saved code.
                if (ex.Message.Contains("其他设备登录") || ex.Message.Contains("401") || ex.Message.Contains("403") || ex.Message.Contains("未登录") ||
                    ex.Message.Contains("登录已过期")) {
                    token = ""; // 仅清理普通登录令牌，保留设备令牌与验证码
                    // With the plain token cleared and no device token, EnsureToken throws
                    // BLOCKED_MSG until this time passes.
                    if (ex.Message.Contains("其他设备登录")) { tokenBlockedUntil = DateTime.Now.AddMinutes(5); AppendLog("账号正在其他设备登录（如后台网页），5 分钟内不自动重登，避免互相挤下线"); }
                    // 设备令牌失效（登录已过期 / 请先登录，如被撤销或过期）：清除设备令牌并回到未验证状态，需重新登录
                    if (!string.IsNullOrEmpty(deviceToken)) {
                        // Only expiry or please-log-in messages drop the device token; a 401 or
                        // 403 with other wording keeps it.
                        if (ex.Message.Contains("登录已过期") || ex.Message.Contains("请先登录")) {
                            deviceToken = "";
                            verified = false;
                            config["deviceToken"] = "";
                            SaveConfig();
                            AppendLog("设备令牌已失效（可能已被撤销），请重新登录");
                        }
                    }
                }
            }
        }

        void Start() {
            // A second Start while running does nothing.
            if (running) return;
            CollectConfig(); SaveConfig();
            // A token saved in config fills an empty in-memory token before the check below.
            if (Str(config, "token") != "" && token == "") token = Str(config, "token");
            // Syncing needs at least one of: a verified login, a plain token or a device token.
            if (!verified && token == "" && deviceToken == "") { MessageBox.Show(this, "请先登录后再开始同步。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // State is reloaded from disk, replacing whatever is in memory.
            LoadState();
            try { if (!Directory.Exists(RootDir)) { Directory.CreateDirectory(RootDir); AppendLog("已创建根目录：" + RootDir); } }
            catch (Exception ex) { AppendLog("无法创建根目录：" + ex.Message); }
            // 启动前实测根目录可写（安全软件常静默拦截导致看似成功实则失败）
            try { if (!Path.IsPathRooted(RootDir)) throw new Exception("不是完整路径"); string tp = Path.Combine(RootDir, ".wtest"); Directory.CreateDirectory(tp); Directory.Delete(tp); }
            catch (Exception ex) {
                AppendLog("存档目录写入测试失败：" + ex.Message);
                MessageBox.Show(this, "存档目录无法写入：\r\n" + RootDir + "\r\n\r\n" + ex.Message +
                    "\r\n\r\n常见原因：\r\n1. 该目录没有写入权限\r\n2. 安全软件（如火绒、360）的「勒索病毒防护/目录保护」拦截了本程序\r\n\r\n解决办法：\r\na. 更换一个普通文件夹作为存档目录\r\nb. 在安全软件中把本程序加入白名单/信任区后重试",
                    "目录无法写入", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // running is set before the thread starts so the loop condition holds on its first
            // check.
            running = true;
            worker = new Thread(WorkerLoop);
            worker.IsBackground = true;
            worker.Start();
            UpdateStatus("同步中（每 " + PollInterval + " 秒检查一次）");
            SetButtons();
            AppendLog("开始同步订单...");
        }
        void Stop() {
            if (!running) return;
            // Clearing running and then the worker field lets a sleeping worker see it is no
            // longer current; the UI thread waits up to 2 seconds for it.
            running = false;
            if (worker != null) { try { worker.Join(2000); } catch { } worker = null; }
            UpdateStatus("已停止");
            SetButtons();
            AppendLog("已停止同步");
        }
        /// <summary>
        /// The first poll runs immediately on start. Afterwards the interval is re-read from config
        /// on every pass, so a new value from the interval dialog applies from the next sleep
        /// without a restart. The running flag and the worker field are checked again after the
        /// sleep, so Stop does not trigger one more poll, and a worker replaced by a later Start ends.
        /// </summary>
        void WorkerLoop() {
            // Tick catches its own exceptions, so a failing poll never ends the loop.
            Tick();
            while (running) {
                Thread.Sleep(PollInterval * 1000);
                if (!running || worker != Thread.CurrentThread) return;
                Tick();
            }
        }


        void UpdateStatus(string s) {
            // Saved before the label update so ApplyTheme can redraw the same text later.
            lastStatusText = s;
            ApplyStatusColors();
            UpdateStats();
        }

        // ----- 登录面板操作 -----
        void SetLoginStatus(string text, int level) {
            // Stored before the null check, so calls made before the label exists are still
            // replayed by ApplyTheme.
            lastLoginStatus = text; lastLoginLevel = level;
            if (lblLoginStatus == null) return;
            lblLoginStatus.Text = text;
            Color c = theme.Muted;
            // Level 1 is Warn, 2 Ok, 3 Danger, and anything else Muted; level 0 also makes the dot
            // muted.
            if (level == 1) c = theme.Warn;
            else if (level == 2) c = theme.Ok;
            else if (level == 3) c = theme.Danger;
            lblLoginStatus.ForeColor = c;
            if (dotLogin != null) { dotLogin.DotColor = level == 0 ? theme.Muted : c; dotLogin.Invalidate(); }
        }

        void UpdateAccount() {
            if (lblAccount == null) return;
            string acc = emailMode ? Str(config, "email") : Str(config, "phone");
            // Email is masked only when the @ is past the second character, keeping two characters
            // and the domain; an 11-character phone keeps its first three and last four.
            if (emailMode) { int at = acc.IndexOf('@'); if (at > 2) acc = acc.Substring(0, 2) + "***" + acc.Substring(at); }
            else if (acc.Length == 11) acc = acc.Substring(0, 3) + "****" + acc.Substring(7);
            // An empty account reads as not logged in.
            lblAccount.Text = acc == "" ? "未登录" : "账号  " + acc;
        }

        // ----- 运行面板：状态文字 / 统计 / 登录状态刷新 -----
        void ApplyStatusColors() {
            // Running shows Ok-colored text with an Ok dot; stopped shows ink text with a Warn
            // dot.
            if (lblStatus == null) return;
            lblStatus.Text = "状态：" + lastStatusText;
            lblStatus.ForeColor = running ? theme.Ok : theme.Ink;
            if (dotStatus != null) { dotStatus.DotColor = running ? theme.Ok : theme.Warn; dotStatus.Invalidate(); }
        }

        void UpdateStats() {
            if (lblStatToday == null) return;
            // Runs through Invoke on the label's thread, because Tick calls this from the worker.
            Action a = () => {
                lblStatToday.Text = TodayNew().ToString();
                lblStatTotal.Text = stateOrders.Count.ToString();
                lblStatInterval.Text = PollInterval.ToString();
                // 单位紧跟在数值右侧
                lblUnitToday.Left = lblStatToday.Left + lblStatToday.Width + Ui.P(6);
                lblUnitTotal.Left = lblStatTotal.Left + lblStatTotal.Width + Ui.P(6);
                lblUnitInterval.Left = lblStatInterval.Left + lblStatInterval.Width + Ui.P(6);
            };
            if (lblStatToday.IsHandleCreated) { try { lblStatToday.Invoke(a); } catch { } }
            else a();
        }

        int TodayNew() {
            // A stored day other than today reads as 0 without writing anything; BumpTodayNew
            // resets the stored value.
            if (Str(config, "todayKey") != DateTime.Now.ToString("yyyy-MM-dd")) return 0;
            int n; return int.TryParse(Str(config, "todayNew"), out n) ? n : 0;
        }
        void BumpTodayNew() {
            // Runs on the UI thread, which also writes and saves config.
            if (InvokeRequired) { try { Invoke((Action)BumpTodayNew); } catch { } return; }
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The first folder of a new day resets the counter before incrementing.
            if (Str(config, "todayKey") != today) { config["todayKey"] = today; config["todayNew"] = 0; }
            // Saved right away so the count survives a restart on the same day.
            config["todayNew"] = TodayNew() + 1;
            SaveConfig();
            UpdateStats();
        }

        // ----- 通用 UI 方法 -----
        void SetButtons() {
            // Start and Stop are always enabled opposite each other, following running.
            btnStart.Enabled = !running;
            btnStop.Enabled = running;
        }

        // ----- 设置菜单：主题 / 日志 -----
        void ToggleTheme() {
            // Only two themes exist here; the choice is saved by name and reloaded through
            // Theme.Get.
            theme = theme.IsDark ? Theme.Light() : Theme.Dark();
            config["theme"] = theme.Name;
            SaveConfig();
            ApplyTheme();
            AppendLog("已切换为" + (theme.IsDark ? "深色" : "浅色") + "主题");
        }
        void ApplyTheme() {
            BackColor = theme.Bg;
            loginPanel.Theme = theme; mainPanel.Theme = theme;
            // Labels placed on a card take the card color as background so text blends in; others
            // stay transparent over the panel.
            foreach (Label l in inkLabels) { l.ForeColor = theme.Ink; l.BackColor = l.Parent is Card ? theme.Card : Color.Transparent; }
            foreach (Label l in mutedLabels) { l.ForeColor = theme.Muted; l.BackColor = l.Parent is Card ? theme.Card : Color.Transparent; }
            foreach (Card c in cards) { c.FillColor = theme.Card; c.BorderColor = theme.Border; c.AccentColor = theme.Accent; c.BackColor = Color.Transparent; c.Invalidate(); }
            foreach (InputHost h in inputs) h.ApplyColors(theme.InputBg, theme.GhostBorder, theme.Accent, theme.Ink, HostBackOf(h));
            foreach (FlatButton b in primaryBtns) b.ApplyColors(theme.Accent, Gfx.Mix(theme.Accent, Color.White, 0.14F), Gfx.Mix(theme.Accent, Color.Black, 0.12F), theme.Accent, theme.AccentInk, Gfx.Mix(theme.Accent, theme.Bg, 0.55F), theme.Muted, HostBackOf(b));
            // Ghost buttons on a card get a slightly inked fill from GhostFillOf; hover and press
            // colors are mixed from that fill.
            foreach (FlatButton b in ghostBtns) { Color fill = GhostFillOf(b); b.ApplyColors(fill, Gfx.Mix(fill, theme.Accent, 0.12F), Gfx.Mix(fill, theme.Accent, 0.22F), theme.GhostBorder, theme.GhostInk, fill, theme.Muted, HostBackOf(b)); }
            if (rtbLog != null) { rtbLog.BackColor = theme.Card; rtbLog.ForeColor = theme.Ink; }
            if (dotLog != null) { dotLog.DotColor = theme.Accent; dotLog.BackColor = Color.Transparent; dotLog.Invalidate(); }
            if (dotStatus != null) { dotStatus.BackColor = theme.Card; dotStatus.Invalidate(); }
            if (dotLogin != null) { dotLogin.BackColor = Color.Transparent; dotLogin.Invalidate(); }
            // Status, login status, title bar and tabs are redrawn from their saved state so they
            // take the new colors.
            ApplyStatusColors();
            SetLoginStatus(lastLoginStatus, lastLoginLevel);
            ApplyDarkTitleBar();
            UpdateLoginTabs();
            // Invalidate(true) repaints child controls too, including owner-drawn cards and dots.
            Invalidate(true);
        }
        void StyleTab(FlatButton b, bool active) {
            // The active tab gets a fill 6% toward the ink color and bold text; the inactive one
            // shows the plain card color with muted text.
            Color fill = active ? Gfx.Mix(theme.Card, theme.Ink, 0.06F) : theme.Card;
            b.Font = new Font("微软雅黑", 9.5F, active ? FontStyle.Bold : FontStyle.Regular);
            b.ApplyColors(fill, Gfx.Mix(fill, theme.Accent, 0.10F), Gfx.Mix(fill, theme.Accent, 0.18F), Color.Transparent, active ? theme.Ink : theme.Muted, fill, theme.Muted, Color.Transparent);
        }
        void UpdateLoginTabs() {
            if (tabPhone == null || tabEmail == null) return;
            StyleTab(tabPhone, !emailMode);
            StyleTab(tabEmail, emailMode);
        }
        void UpdateLoginMode() {
            // The account placeholder follows the mode; the code placeholder is fixed.
            if (inPhone != null) { inPhone.Placeholder = emailMode ? "请输入邮箱地址" : "请输入手机号"; inPhone.Invalidate(); }
            if (inCode != null) { inCode.Placeholder = "请输入验证码"; inCode.Invalidate(); }
            UpdateLoginTabs();
        }
        void SwitchLoginMode(bool toEmail) {
            // Clicking the already active tab does nothing.
            if (emailMode == toEmail) return;
            // 切换前把当前输入存入对应键，避免两种账号串号
            string cur = txtPhone.Text.Trim();
            // The typed account is saved under the old mode's key before switching.
            if (emailMode) config["email"] = cur; else config["phone"] = cur;
            emailMode = toEmail;
            config["loginMode"] = emailMode ? "email" : "phone";
            SaveConfig();
            // Loading the other account fires TextChanged, which clears the tokens and verified.
            txtPhone.Text = emailMode ? Str(config, "email") : Str(config, "phone");
            // The code is cleared because a code belongs to one account.
            txtCode.Text = "";
            UpdateLoginMode();
            SetLoginStatus("状态：未登录", 0);
            AppendLog(emailMode ? "已切换为邮箱登录" : "已切换为手机号登录");
            txtPhone.Focus();
        }
        string LoginAccount() {
            // Prefers the typed account and falls back to the saved one for the current mode.
            string a = txtPhone != null ? txtPhone.Text.Trim() : "";
            if (a != "") return a;
            return emailMode ? Str(config, "email") : Str(config, "phone");
        }


        Color HostBackOf(Control c) {
            // Every control gets a transparent host background, whatever it is passed.
            return Color.Transparent;
        }

        Color GhostFillOf(Control c) {
            // 幽灵按钮底色：卡片内的按钮相对卡片稍提一点明度
            if (!(c.Parent is Card)) return theme.Card;
            // Buttons on a card get a fill 5% toward the ink color; elsewhere the plain card
            // color.
            return Gfx.Mix(theme.Card, theme.Ink, 0.05F);
        }

        void ApplyDarkTitleBar() {
            // Does nothing before the window handle exists; OnHandleCreated calls it again once it
            // does.
            if (!IsHandleCreated) return;
            try {
                int dark = theme.IsDark ? 1 : 0;
                // Both window attributes get the same flag; failures are ignored and the title bar
                // keeps its default look.
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(Handle, 19, ref dark, 4);
            } catch { }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            ApplyDarkTitleBar();
        }

        // ----- 更多 / 收起 -----
        void ApplyLogCollapsed() {
            // The toggle text names the action the next click performs.
            btnLogToggle.Text = logCollapsed ? "更多 ▾" : "收起 ▴";
            // The log card is 44 units collapsed and 210 expanded; the rich text box is resized to
            // keep its 16/12-unit inset.
            int lh = Ui.P(logCollapsed ? 44 : 210);
            cardLog.Height = lh;
            rtbLog.Size = new Size(cardLog.Width - Ui.P(32), cardLog.Height - Ui.P(24));
            // The window height follows, between 452 and 620 design units, and LayoutVersionChip
            // moves the main chip to match.
            ClientSize = new Size(ClientSize.Width, Ui.P(logCollapsed ? COLLAPSED_CLIENT_H : FULL_CLIENT_H));
            LayoutVersionChip();
            if (!logCollapsed && rtbLog != null) rtbLog.ScrollToCaret();
        }
        void ToggleLog() {
            // Flips the state and reapplies the whole layout; expanding scrolls the log to the
            // latest line.
            logCollapsed = !logCollapsed;
            ApplyLogCollapsed();
            if (!logCollapsed) rtbLog.ScrollToCaret();
        }

        // ----- 开机自启（写入当前用户启动项，无需管理员权限）-----
        bool IsAutoStartEnabled() {
            // Enabled means a value with AUTO_START_NAME exists under the current user's Run key;
            // any registry error reads as disabled.
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AUTO_START_RUN_KEY, false)) {
                    return k != null && k.GetValue(AUTO_START_NAME) != null;
                }
            } catch { return false; }
        }
        void SetAutoStart(bool enable) {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AUTO_START_RUN_KEY, true)) {
                    // If the Run key cannot be opened nothing changes and no error is shown.
                    if (k == null) return;
                    // The path is quoted so paths with spaces start correctly; disabling with a
                    // missing value does not throw.
                    if (enable) k.SetValue(AUTO_START_NAME, "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue(AUTO_START_NAME, false);
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "设置开机自启失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ----- 系统托盘（最小化到托盘而非直接退出）-----
        void MinimizeToTray() {
            // The tray icon is shown before hiding so the app is still reachable; the worker keeps
            // running.
            notifyIcon.Visible = true;
            Hide();
            notifyIcon.ShowBalloonTip(2000, "订单文件夹自动创建程序", "程序已最小化到托盘，仍在后台同步订单。双击托盘图标恢复窗口。", ToolTipIcon.Info);
        }
        void ShowFromTray() {
            // base.Show plus Normal state and Activate bring the window back to the front; the
            // tray icon is hidden again.
            base.Show();
            WindowState = FormWindowState.Normal;
            Activate();
            notifyIcon.Visible = false;
        }
        void ShowCloseChoice() {
            // Themed dialog with two outcomes; closing it any other way returns a result that does
            // neither.
            using (Form dlg = new Form()) {
                dlg.Text = "关闭程序";
                dlg.Font = new Font("微软雅黑", 9F);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.AutoScaleMode = AutoScaleMode.None;
                dlg.ClientSize = new Size(Ui.P(360), Ui.P(140));
                dlg.BackColor = theme.Bg; dlg.ForeColor = theme.Ink;
                Label lbl = new Label { Text = "关闭后程序仍会在后台同步订单。\r\n请选择操作：", Location = new Point(Ui.P(18), Ui.P(16)), AutoSize = true, ForeColor = theme.Ink };
                // 最小化到托盘 → DialogResult.No
                FlatButton btnMin = new FlatButton { Text = "最小化到托盘（继续运行）", Location = new Point(Ui.P(18), Ui.P(82)), Size = new Size(Ui.P(200), Ui.P(36)), Radius = Ui.P(10), Font = new Font("微软雅黑", 9F), BackColor = theme.Bg, DialogResult = DialogResult.No };
                // 退出程序 → DialogResult.Yes
                FlatButton btnExit = new FlatButton { Text = "退出程序", Location = new Point(Ui.P(228), Ui.P(82)), Size = new Size(Ui.P(114), Ui.P(36)), Radius = Ui.P(10), Font = new Font("微软雅黑", 9F), BackColor = theme.Bg, DialogResult = DialogResult.Yes };
                btnMin.ApplyColors(theme.Accent, Gfx.Mix(theme.Accent, Color.White, 0.14F), Gfx.Mix(theme.Accent, Color.Black, 0.12F), theme.Accent, theme.AccentInk, Gfx.Mix(theme.Accent, theme.Bg, 0.55F), theme.Muted, theme.Bg);
                btnExit.ApplyColors(theme.Card, Gfx.Mix(theme.Card, theme.Accent, 0.12F), Gfx.Mix(theme.Card, theme.Accent, 0.20F), theme.GhostBorder, theme.GhostInk, theme.Card, theme.Muted, theme.Bg);
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(btnMin);
                dlg.Controls.Add(btnExit);
                // Enter picks minimize-to-tray, the non-destructive choice.
                dlg.AcceptButton = btnMin;
                DialogResult r = dlg.ShowDialog(this);
                // Exit sets reallyQuit before calling Close so OnFormClosing lets it through.
                if (r == DialogResult.Yes) { reallyQuit = true; Close(); }
                else if (r == DialogResult.No) MinimizeToTray();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Only user closes are intercepted; shutdown or application exit go straight through.
            if (!reallyQuit && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                ShowCloseChoice();
                return;
            }
            // Stops the worker the same way Stop does, but without status or log updates.
            running = false;
            if (worker != null) { try { worker.Join(2000); } catch { } worker = null; }
            // The current field values are saved one last time on exit.
            CollectConfig();
            SaveConfig();
            if (notifyIcon != null) notifyIcon.Visible = false;
            // Disposing the tray icon removes it from the notification area at once.
            if (notifyIcon != null) { try { notifyIcon.Dispose(); } catch { } }
            base.OnFormClosing(e);
        }

        // ---------------- 自检模式（写日志验证） ----------------
        public void RunSelfTest() {
            // Runs the login and one poll in sequence, writing each step to the log.
            AppendLog("===== 自检模式开始 =====");
            LoadState();
            try {
                string acc = emailMode ? Str(config, "email") : Str(config, "phone");
                // Without a saved account for the current mode the test ends at once.
                if (acc == "") { AppendLog("自检失败：config.json 未配置 " + (emailMode ? "email" : "phone")); AppendLog("===== 自检结束 ====="); return; }
                CollectConfig(); SaveConfig();
                // With no token in memory it logs in with the saved code but does not request a
                // device token.
                if (token == "") {
                    string code = Str(config, "code");
                    if (code == "") throw new Exception("自检登录失败：未填写验证码，请先获取验证码并登录");
                    AppendLog("自检：验证登录（" + acc + "）...");
                    Dictionary<string, object> body = new Dictionary<string, object>();
                    if (emailMode) body["email"] = acc; else body["phone"] = acc;
                    body["code"] = code;
                    body["role"] = "B";
                    Dictionary<string, object> d = Request("POST", "/api/auth/login", body, null) as Dictionary<string, object>;
                    if (d == null || !d.ContainsKey("token")) throw new Exception("自检登录失败：验证码错误或账号不可用");
                    token = d["token"].ToString();
                }
                // A single Tick runs on the calling thread; Tick logs its own errors, so "no
                // exception" is logged even when the poll itself failed.
                Tick();
                AppendLog("自检完成：无异常");
            } catch (Exception ex) {
                AppendLog("自检失败：" + ex.Message);
            }
            AppendLog("===== 自检结束 =====");
        }

        /// <summary>
        /// Per-user Run key, which needs no admin rights.
        /// </summary>
        static readonly string AUTO_START_RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The value name under the Run key; it must stay the same so IsAutoStartEnabled and
        /// disabling find the same entry.
        /// </summary>
        static readonly string AUTO_START_NAME = "订单文件夹自动创建程序";
    }
}
