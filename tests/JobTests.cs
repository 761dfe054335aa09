using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using OrderFolderWatcher;
using Xunit;

// One test for each job the program offers, driven the way its menus and buttons drive it.
public class JobTests : Harness {
    const string Today = "01-13700001111-精修5-芙蓉园-王芳", Earlier = "02-13912345678-20+10-大雁塔-李明";

    [Fact]
    public void StartShowsTheLoginPanelAndRewritesTheListedHost() {
        Open("baseUrl", "http://203.0.113.95:8080");
        Assert.True(Get<BackdropPanel>("loginPanel").Visible);
        Assert.False(Get<BackdropPanel>("mainPanel").Visible);
        Assert.Equal("https://orders.example", Config()["baseUrl"]);
    }

    [Fact]
    public void EachLoginModeKeepsItsOwnAccount() {
        Open("phone", Phone, "email", "owner@studio.example");
        TextBox box = Get<TextBox>("txtPhone");
        Assert.Equal(Phone, box.Text);
        Call("SwitchLoginMode", true);
        Assert.Equal("owner@studio.example", box.Text);
        box.Text = "other@studio.example";
        Call("SwitchLoginMode", false);
        Assert.Equal(Phone, box.Text);
        Assert.Equal("other@studio.example", Config()["email"]);
    }

    [Fact]
    public void GetCodeLogsTheDevCodeAndRefusesAMalformedPhone() {
        Open();
        Get<TextBox>("txtPhone").Text = Phone;
        Call("SendCode");
        Assert.Matches(@"开发环境验证码：\d{6}", Log());
        Get<TextBox>("txtPhone").Text = "1380000";
        List<string> seen = Answer(Reply(DialogResult.OK));
        Call("SendCode");
        Assert.Equal(new[] { "提示" }, seen);
        Assert.Equal(1, Count("正在获取验证码"));
    }

    [Fact]
    public void LoginWithTheCodeShowsTheMainPanelAndSavesTheDeviceToken() {
        Open();
        Get<TextBox>("txtPhone").Text = Phone;
        Call("SendCode");
        Get<TextBox>("txtCode").Text = "000000";
        Answer(Reply(DialogResult.OK));
        Call("VerifyLogin");
        Assert.True(Get<BackdropPanel>("loginPanel").Visible);
        Get<TextBox>("txtCode").Text = LastCode();
        Call("VerifyLogin");
        Assert.True(Get<BackdropPanel>("mainPanel").Visible);
        Assert.Equal(Get<string>("deviceToken"), Config()["deviceToken"]);
        Assert.Equal(Phone, Config()["devicePhone"]);
    }

    [Fact]
    public void SavedDeviceTokenLogsInAtStartUntilItIsRevoked() {
        Open();
        Login();
        string device = (string)Config()["deviceToken"];
        Reopen();
        Assert.True(Pump(() => Get<BackdropPanel>("mainPanel").Visible));
        Post("/api/auth/logout", null, device);
        Reopen();
        Assert.True(Pump(() => Get<Label>("lblLoginStatus").Text.Contains("登录已失效")));
        Assert.Equal("", Config()["deviceToken"]);
    }

    [Fact]
    public void SyncCreatesOneFolderForEachAssignedOrder() {
        Open();
        Login();
        Call("Start");
        Assert.True(Pump(() => Get<Label>("lblStatTotal").Text == "2"));
        Assert.Equal(new[] { Today, Earlier }, Folders(Day("2026-12-12")));
        Assert.Empty(Folders(Day("2026-12-13")));
        Assert.True(Get<Dictionary<long, string>>("statePending").ContainsKey(103));
        Assert.Contains("订单 D20261211001 已退单，跳过", Log());
        Assert.Equal("2", Get<Label>("lblStatToday").Text);
    }

    [Fact]
    public void StopEndsTheWorkerAndSwapsTheButtons() {
        Open("pollInterval", 5);
        Login();
        Call("Start");
        Assert.False(Get<FlatButton>("btnStart").Enabled);
        Assert.True(Pump(() => Get<Label>("lblStatTotal").Text == "2"));
        Thread old = Get<Thread>("worker");
        Call("Stop");
        Assert.Null(Get<Thread>("worker"));
        Assert.True(Get<FlatButton>("btnStart").Enabled);
        Assert.False(Get<FlatButton>("btnStop").Enabled);
        // Started again while the stopped worker sleeps: that worker ends when it wakes.
        Call("Start");
        Assert.True(Pump(() => !old.IsAlive));
    }

    [Fact]
    public void TypedArchiveRootIsSavedAndUsed() {
        Open();
        Login();
        string root = Path.Combine(Root, "typed");
        Get<TextBox>("txtRootDir").Text = root;
        Call("Start");
        Assert.True(Pump(() => Directory.Exists(Path.Combine(root, "2026-12", "2026-12-12", Earlier))));
        Assert.Equal(root, Config()["rootDir"]);
    }

    [Fact]
    public void OpenArchiveCreatesTheFolderAndHandsItToExplorer() {
        // A recorder named explorer.exe first on PATH, where stubs/explorer.exe stands otherwise.
        string bin = Path.Combine(Root, "bin"), record = Path.Combine(Root, "opened"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" > '" + record + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try {
            Open();
            Login();
            string root = Path.Combine(Root, "shown");
            Get<TextBox>("txtRootDir").Text = root;
            Get<FlatButton>("btnOpen").PerformClick();
            Assert.True(Directory.Exists(root));
            Assert.True(Pump(() => File.Exists(record) && File.ReadAllText(record).Trim() == root));
        } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void IntervalBelowFiveIsRefusedAndAValidOneIsSaved() {
        Open();
        List<string> seen = Answer(Type("3"), Reply(DialogResult.OK));
        Call("ShowPollDialog");
        Assert.Equal(new[] { "同步间隔设置", "提示" }, seen);
        Assert.False(Config().ContainsKey("pollInterval"));
        Answer(Type("8"));
        Call("ShowPollDialog");
        Assert.Equal(8, Config()["pollInterval"]);
        Assert.Equal("8", Get<Label>("lblStatInterval").Text);
    }
    static Action<Form> Type(string seconds) {
        return f => { Find(f).Text = seconds; f.AcceptButton.PerformClick(); };
    }
    static TextBox Find(Control c) {
        foreach (Control x in c.Controls) { TextBox t = x as TextBox ?? Find(x); if (t != null) return t; }
        return null;
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunValue() {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", name = "订单文件夹自动创建程序";
        Registry.CurrentUser.CreateSubKey(run).Close();
        Open();
        ToolStripMenuItem item = Get<ToolStripMenuItem>("miAutoStart");
        item.PerformClick();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue(name));
        Assert.True(item.Checked);
        item.PerformClick();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue(name));
    }

    [Fact]
    public void ToggledThemeIsSavedAndAppliedAtTheNextStart() {
        Open();
        Call("ToggleTheme");
        Assert.Equal("dark", Config()["theme"]);
        Reopen();
        Assert.True(Get<Theme>("theme").IsDark);
        Assert.Equal(Theme.Dark().Bg, Form.BackColor);
    }

    [Fact]
    public void UpdateCheckOffersOnlyANewerVersion() {
        Open();
        Answer(Reply(DialogResult.No));
        Call("CheckUpdate");
        Assert.True(Pump(() => Log().Contains("检查更新：发现新版本 V2.2.0")));
        File.WriteAllText(DataPath, File.ReadAllText(DataPath).Replace("V2.2.0", "V2.1.0"));
        Answer(Reply(DialogResult.OK));
        Call("CheckUpdate");
        Assert.True(Pump(() => Log().Contains("检查更新：已是最新版本 V2.1.0")));
        Assert.Equal(1, Count("发现新版本"));
    }

    [Fact]
    public void LogoutRevokesTheDeviceTokenAndShowsTheLoginPanel() {
        Open();
        Login();
        string device = Get<string>("deviceToken");
        Call("Logout");
        Assert.True(Get<BackdropPanel>("loginPanel").Visible);
        Assert.Equal("", Config()["deviceToken"]);
        Assert.Contains("登录已过期", Assert.ThrowsAny<Exception>(() => Call("Request", "GET", "/api/me", null, device)).Message);
    }

    [Fact]
    public void LogToggleGrowsAndShrinksTheWindowAndTheLogCard() {
        Open();
        Login();
        Card log = Get<Card>("cardLog");
        Assert.Equal(Ui.P(44), log.Height);
        Call("ToggleLog");
        Assert.Equal(Ui.P(210), log.Height);
        Assert.Equal(Ui.P(620), Form.ClientSize.Height);
        Call("ToggleLog");
        Assert.Equal(Ui.P(44), log.Height);
        Assert.Equal(Ui.P(452), Form.ClientSize.Height);
    }

    [Fact]
    public void CloseChoiceHidesToTheTrayOrQuits() {
        Open();
        Answer(Reply(DialogResult.No));
        Form.Close();
        Assert.False(Form.IsDisposed);
        Assert.False(Form.Visible);
        Assert.True(Get<NotifyIcon>("notifyIcon").Visible);
        Call("ShowFromTray");
        Answer(Reply(DialogResult.Yes));
        Form.Close();
        Assert.True(Form.IsDisposed);
    }

    [Fact]
    public void SelfTestLogsInWithTheSavedCodeAndPollsOnce() {
        Open();
        WriteConfig("phone", Phone, "code", Code());
        try {
            typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new[] { "--selftest" } });
        } finally { Program.SelfTestMode = false; }
        Assert.Contains("自检完成：无异常", Log());
        Assert.Equal(new[] { Today, Earlier }, Folders(Day("2026-12-12")));
    }
}
