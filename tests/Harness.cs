using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OrderFolderWatcher;
using OrderServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the stubs/ order server on a free port and builds MainForm as Program does: from the
// config.json beside the running exe, which is where MainForm keeps its files.
public abstract class Harness : IDisposable {
    protected const string Phone = "13800000000";
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly string Dir = Path.GetDirectoryName(Application.ExecutablePath);
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "ofw-" + Guid.NewGuid().ToString("N"));
    protected readonly string DataPath;
    internal MainForm Form;
    readonly OrderServer server;
    readonly int port;

    protected Harness() {
        Clean();
        Directory.CreateDirectory(Root);
        DataPath = Path.Combine(Root, "data.json");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), DataPath);
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        server = new OrderServer(port, DataPath);
        server.Start();
    }
    public void Dispose() {
        Quit();
        server.Stop();
        Clean();
        try { Directory.Delete(Root, true); } catch { }
    }
    static void Clean() { foreach (string f in new[] { "config.json", "state.json", "watcher.log" }) File.Delete(Path.Combine(Dir, f)); }
    void Quit() {
        if (Form == null || Form.IsDisposed) return;
        Get<System.Windows.Forms.Timer>("clockTimer").Stop();
        Set("reallyQuit", true);
        Form.Close();
    }

    // Writes config.json (pointing at the server, with today's update prompt already answered) and starts.
    protected void Open(params object[] settings) { WriteConfig(settings); Reopen(); }
    protected void WriteConfig(params object[] settings) {
        Dictionary<string, object> c = new Dictionary<string, object> {
            { "baseUrl", "http://127.0.0.1:" + port }, { "rootDir", Path.Combine(Root, "archive") }, { "updateSnooze", "V2.2.0|" + DateTime.Now.ToString("yyyy-MM-dd") } };
        for (int i = 0; i < settings.Length; i += 2) c[(string)settings[i]] = settings[i + 1];
        File.WriteAllText(Path.Combine(Dir, "config.json"), new JavaScriptSerializer().Serialize(c));
    }
    protected void Reopen() {
        Quit();
        // The server answers nothing until the window exists, as at a real start against a remote server.
        lock (server) {
            Form = new MainForm();
            Form.Show();
        }
        Pump(() => false, 200);
    }

    protected static Dictionary<string, object> Config() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "config.json"))); }
    protected static string Log() { string p = Path.Combine(Dir, "watcher.log"); return File.Exists(p) ? File.ReadAllText(p) : ""; }
    protected static string StatePath { get { return Path.Combine(Dir, "state.json"); } }
    protected static int Count(string text) { return Regex.Matches(Log(), Regex.Escape(text)).Count; }

    protected static bool Pump(Func<bool> until, int ms = 10000) {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return until();
    }

    protected object Call(string name, params object[] args) {
        try { return typeof(MainForm).GetMethod(name, Any).Invoke(Form, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    protected string Error(string name) { return Assert.ThrowsAny<Exception>(() => Call(name)).Message; }
    protected T Get<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(Form); }
    protected void Set(string name, object value) { typeof(MainForm).GetField(name, Any).SetValue(Form, value); }
    protected object Prop(string name) { return typeof(MainForm).GetProperty(name, Any).GetValue(Form); }

    // Answers the modal windows that open next, in turn; gives back their captions.
    protected static List<string> Answer(params Action<Form>[] steps) {
        List<string> seen = new List<string>();
        Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
        Form last = null;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (s, e) => {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x != last);
            if (f == null) return;
            last = f; seen.Add(f.Text); queue.Dequeue()(f);
            if (queue.Count == 0) t.Stop();
        };
        t.Start();
        return seen;
    }
    protected static Action<Form> Reply(DialogResult r) { return f => f.DialogResult = r; }

    // The user's way in: the code from the log, typed into the code box.
    protected void Login() {
        Get<TextBox>("txtPhone").Text = Phone;
        Call("SendCode");
        Get<TextBox>("txtCode").Text = LastCode();
        Call("VerifyLogin");
    }
    protected static string LastCode() { MatchCollection m = Regex.Matches(Log(), @"开发环境验证码：(\d{6})"); return m[m.Count - 1].Groups[1].Value; }
    protected Dictionary<string, object> Post(string path, object body, string token) { return (Dictionary<string, object>)Call("Request", "POST", path, body, token); }
    protected string Code() { return (string)Post("/api/auth/send-code", new Dictionary<string, object> { { "phone", Phone } }, null)["devCode"]; }
    protected string ServerLogin() { return (string)Post("/api/auth/login", new Dictionary<string, object> { { "phone", Phone }, { "code", Code() }, { "role", "B" } }, null)["token"]; }

    protected string Day(string date) { return Path.Combine(Root, "archive", date.Substring(0, 7), date); }
    protected static string[] Folders(string dir) { return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0]; }
}
