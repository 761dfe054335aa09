// Stand-in for the studio's order server, which cannot be had here. A small HTTP/1.1 program on
// 127.0.0.1 that answers the calls OrderFolderWatcher makes. It reads requests off a TcpListener, since
// Mono's HttpListener refuses (411) the bodyless POSTs that Mono's HttpWebRequest sends without a
// Content-Length (device-token, logout). It answers one request at a time. Studios (owner phone and
// e-mail, photographers, orders) and the version come from a JSON data file, read again on each request;
// verification codes and tokens live in memory. Nothing sends SMS or mail: a code is returned as devCode.
// Usage: mono OrderServer.exe <port> <data.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace OrderServerStub {
    public class OrderServer {
        const int CODE_MINUTES = 10;

        class Session { public string Account; public bool Superseded; }
        class ApiError : Exception { public int Status; public ApiError(int status, string message) : base(message) { Status = status; } }

        readonly TcpListener listener;
        readonly string dataPath;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Random random = new Random();
        readonly Dictionary<string, KeyValuePair<string, DateTime>> codes = new Dictionary<string, KeyValuePair<string, DateTime>>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, string> lastLogin = new Dictionary<string, string>(); // account -> its newest ordinary token

        public OrderServer(int port, string dataPath) {
            this.dataPath = dataPath;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        static void Main(string[] args) {
            if (args.Length < 2) { Console.Error.WriteLine("usage: OrderServer.exe <port> <data.json>"); Environment.Exit(2); }
            new OrderServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("order server stand-in on http://127.0.0.1:" + args[0] + " with " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public void Stop() { listener.Stop(); }

        void Serve() {
            while (true) {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { return; }
                client.ReceiveTimeout = 5000;
                try { using (client) Answer(client.GetStream()); } catch { }
            }
        }

        void Answer(NetworkStream stream) {
            // Request line and headers up to the blank line, then a body of Content-Length bytes (none without it).
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) {
                int b = stream.ReadByte();
                if (b < 0) return;
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++) { int c = lines[i].IndexOf(':'); if (c > 0) headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim(); }
            string len;
            byte[] body = new byte[headers.TryGetValue("Content-Length", out len) ? int.Parse(len) : 0];
            for (int read = 0; read < body.Length; ) { int n = stream.Read(body, read, body.Length - read); if (n <= 0) return; read += n; }
            string auth;
            headers.TryGetValue("Authorization", out auth);

            int status = 200;
            object reply;
            try {
                Dictionary<string, object> req = json.DeserializeObject(body.Length == 0 ? "{}" : Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                lock (this) reply = new Dictionary<string, object> { { "data", Handle(first[0], new Uri("http://127.0.0.1" + first[1]), auth ?? "", req ?? new Dictionary<string, object>()) } };
            } catch (ApiError e) {
                status = e.Status; reply = new Dictionary<string, object> { { "message", e.Message } };
            } catch (Exception e) {
                status = 500; reply = new Dictionary<string, object> { { "message", e.Message } };
            }
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(reply));
            byte[] top = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(top, 0, top.Length);
            stream.Write(data, 0, data.Length);
        }

        object Handle(string method, Uri url, string auth, Dictionary<string, object> body) {
            Dictionary<string, object> data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataPath, Encoding.UTF8));
            bool byEmail = body.ContainsKey("email");
            string account = Str(body, byEmail ? "email" : "phone");
            switch (method + " " + url.AbsolutePath) {
                case "POST /api/auth/send-code": {
                    if (!Regex.IsMatch(account, byEmail ? @"^[^@\s]+@[^@\s]+\.[^@\s]+$" : @"^1\d{10}$")) throw new ApiError(400, byEmail ? "邮箱格式不正确" : "手机号格式不正确");
                    string code = random.Next(100000, 1000000).ToString();
                    codes[account] = new KeyValuePair<string, DateTime>(code, DateTime.Now.AddMinutes(CODE_MINUTES));
                    return new Dictionary<string, object> { { "devCode", code } };
                }
                case "POST /api/auth/login": {
                    KeyValuePair<string, DateTime> c;
                    if (!codes.TryGetValue(account, out c) || c.Key != Str(body, "code") || DateTime.Now > c.Value) throw new ApiError(400, "验证码错误或已过期");
                    string old;
                    if (lastLogin.TryGetValue(account, out old) && sessions.ContainsKey(old)) sessions[old].Superseded = true;
                    string token = NewToken(account);
                    lastLogin[account] = token;
                    return new Dictionary<string, object> { { "token", token }, { "needRegister", StudioOf(data, account) == null } };
                }
                case "POST /api/auth/device-token":
                    // A device token is never recorded as the account's newest login, so later logins leave it alone.
                    return new Dictionary<string, object> { { "token", NewToken(Auth(auth).Account) } };
                case "POST /api/auth/logout":
                    Auth(auth);
                    sessions.Remove(Bearer(auth));
                    return new Dictionary<string, object> { { "ok", true } };
                case "GET /api/me": {
                    string acc = Auth(auth).Account;
                    Dictionary<string, object> studio = StudioOf(data, acc);
                    return new Dictionary<string, object> { { "user", new Dictionary<string, object> { { "account", acc }, { "role", "B" }, { "storeName", studio == null ? "" : Str(studio, "name") } } } };
                }
                case "GET /api/orders": {
                    List<object> list = new List<object>((object[])Studio(data, auth)["orders"]);
                    list.Sort((a, b) => string.CompareOrdinal(Str((Dictionary<string, object>)b, "createdAt"), Str((Dictionary<string, object>)a, "createdAt")));
                    Match limit = Regex.Match(url.Query, @"[?&]limit=(\d+)");
                    int n = limit.Success ? int.Parse(limit.Groups[1].Value) : list.Count;
                    if (n < list.Count) list.RemoveRange(n, list.Count - n);
                    return new Dictionary<string, object> { { "list", list } };
                }
                case "GET /api/store-b/photographers":
                    return new Dictionary<string, object> { { "list", Studio(data, auth)["photographers"] } };
                case "GET /api/version":
                    return data["version"];
            }
            throw new ApiError(404, "接口不存在");
        }

        string NewToken(string account) {
            string token = Guid.NewGuid().ToString("N");
            sessions[token] = new Session { Account = account };
            return token;
        }
        static string Bearer(string auth) {
            return auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
        }
        Session Auth(string auth) {
            string token = Bearer(auth);
            if (token == "") throw new ApiError(401, "请先登录");
            Session s;
            if (!sessions.TryGetValue(token, out s)) throw new ApiError(401, "登录已过期，请重新登录");
            if (s.Superseded) throw new ApiError(401, "账号已在其他设备登录");
            return s;
        }
        Dictionary<string, object> Studio(Dictionary<string, object> data, string auth) {
            Dictionary<string, object> studio = StudioOf(data, Auth(auth).Account);
            if (studio == null) throw new ApiError(403, "该账号尚未注册摄影店");
            return studio;
        }
        static Dictionary<string, object> StudioOf(Dictionary<string, object> data, string account) {
            foreach (object o in (object[])data["studios"]) {
                Dictionary<string, object> s = (Dictionary<string, object>)o;
                if (account != "" && (Str(s, "ownerPhone") == account || Str(s, "ownerEmail") == account)) return s;
            }
            return null;
        }
        static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }
    }
}
