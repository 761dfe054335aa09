/*
 * Tests for the order folder watcher's rules: folder naming, order handling, login tokens, version
 * comparison, saved state and settings. Each test starts the harness with Open, sometimes with one
 * setting overridden, then calls watcher members by name and checks their results, fields, log,
 * folders or saved config. Order data always comes fresh from the data file, so a test can change
 * an order without affecting the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using OrderFolderWatcher;
using Xunit;

// The rules the jobs rest on: folder naming, order handling, tokens, versions, state and settings.
public class RuleTests : Harness {
    /// <summary>
    /// Reads the data file, takes the orders of the first studio and returns the order with the
    /// given id. First throws if no order matches. The file is read again on every call, so each
    /// call returns a new dictionary that is safe to change.
    /// </summary>
    Dictionary<string, object> Order(long id) {
        object[] orders = (object[])((Dictionary<string, object>)((object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(DataPath)))["studios"])[0])["orders"];
        return orders.Cast<Dictionary<string, object>>().First(o => Convert.ToInt64(o["id"]) == id);
    }
    /// <summary>
    /// Photographer ids mapped to names; CreateOrderFolder and ProcessOrder look up an order's
    /// photographer here for the folder name.
    /// </summary>
    static readonly Dictionary<long, string> Photographers = new Dictionary<long, string> { { 1, "李明" }, { 2, "王芳" } };

    [Fact]
    public void FolderNamesAreSanitizedShortenedAndNumberedAfterExistingOnes() {
        Open("locationAliases", new Dictionary<string, object> { { "西安市大雁塔风景名胜区", "雁塔" } });
        // Slashes, colons, wildcard and quote characters and whitespace between words each
        // collapse to a single space, and the ends are trimmed, leaving "a b c".
        Assert.Equal("a b c", Call("Sanitize", " a/\\ :b*?\"<>|\t  c\n"));
        Assert.Equal("20+10", Call("PkgShort", Order(101)));
        Assert.Equal("精修5", Call("PkgShort", Order(102)));
        Assert.Equal("证件照", Call("PkgShort", Order(103)));
        Assert.Equal("套餐", Call("PkgShort", new Dictionary<string, object>()));
        Assert.Equal("雁塔", Call("LocationShort", "西安市大雁塔风景名胜区"));
        Assert.Equal("大雁塔", Call("LocationShort", "西安大雁塔风景名胜区"));
        Assert.Equal("钟楼", Call("LocationShort", "陕西省西安市钟楼"));
        Assert.Equal("公园", Call("LocationShort", "公园"));
        Assert.Equal("未指定", Call("LocationShort", ""));
        // An existing "07-" folder makes the next folder number 08, so numbering continues after
        // the highest prefix already on disk.
        Directory.CreateDirectory(Path.Combine(Day("2026-12-12"), "07-old"));
        Assert.Equal(Path.Combine(Day("2026-12-12"), "08-13912345678-20+10-雁塔-李明"), Call("CreateOrderFolder", Order(101), Photographers));
        Dictionary<string, object> unassigned = Order(103);
        // Order 103 has no folder yet on its own day, so it gets 01 and ends with the unassigned
        // marker.
        Assert.EndsWith("01-13600002222-证件照-城墙-未派单", (string)Call("CreateOrderFolder", unassigned, Photographers));
    }

    [Fact]
    public void ProcessOrderFilesOnlyNewOrChangedAssignedOrders() {
        Open();
        Dictionary<string, object> order = Order(101);
        Call("ProcessOrder", order, Photographers);
        // The same order processed again creates no second folder.
        Call("ProcessOrder", order, Photographers);
        Assert.Single(Folders(Day("2026-12-12")));
        // A changed amount changes the stored fingerprint, so a new folder 02 is made and the
        // state points to it. No alias is opened here, so the location is shortened to 大雁塔.
        order["amount"] = 2199;
        Call("ProcessOrder", order, Photographers);
        Assert.Equal(2, Folders(Day("2026-12-12")).Length);
        Assert.EndsWith("02-13912345678-20+10-大雁塔-李明", Get<Dictionary<long, OrderRec>>("stateOrders")[101].folder);
        Assert.Contains("内容变更（改单）", Log());
        Dictionary<string, object> unassigned = Order(103);
        // Photographer 0 means unassigned. The order is parked in the pending state with its time
        // and gets no folder.
        unassigned["photographerId"] = 0;
        Call("ProcessOrder", unassigned, Photographers);
        Assert.Equal("2026-12-13T09:30:00", Get<Dictionary<long, string>>("statePending")[103]);
        Assert.Empty(Folders(Day("2026-12-13")));
        order["status"] = "cancelled";
        // A cancelled order is logged, and its folders stay: there are still two.
        Call("ProcessOrder", order, Photographers);
        Assert.Contains("已退单，原文件夹保留", Log());
        Assert.Equal(2, Folders(Day("2026-12-12")).Length);
    }

    [Fact]
    public void EnsureTokenPrefersTheDeviceTokenThenTheTokenThenLogsInAgain() {
        Open("phone", Phone);
        Set("deviceToken", "device"); Set("token", "ordinary");
        Assert.Equal("device", Call("EnsureToken"));
        Set("deviceToken", "");
        Assert.Equal("ordinary", Call("EnsureToken"));
        // While a block is in the future, EnsureToken fails rather than logging in.
        Set("token", ""); Set("tokenBlockedUntil", DateTime.Now.AddMinutes(5));
        Assert.Equal("账号正在其他设备登录，等待重试", Error("EnsureToken"));
        Set("tokenBlockedUntil", DateTime.MinValue);
        Assert.StartsWith("尚未验证", Error("EnsureToken"));
        Set("verified", true);
        Assert.StartsWith("会话已失效，且本地未保存验证码", Error("EnsureToken"));
        // Once a verification code is stored, EnsureToken logs in and returns a new device token,
        // which is also saved to the config.
        Get<Dictionary<string, object>>("config")["code"] = Code();
        object fresh = Call("EnsureToken");
        Assert.Equal(Config()["deviceToken"], fresh);
        Assert.NotEqual("", fresh);
    }

    [Fact]
    public void TickWaitsOutASupersededTokenAndDropsARevokedDeviceToken() {
        Open("phone", Phone);
        Set("token", ServerLogin());
        // A second server login supersedes the first token, so the next Tick clears it and blocks
        // logins for about five minutes.
        ServerLogin();
        Call("Tick");
        Assert.Equal("", Get<string>("token"));
        Assert.True(Get<DateTime>("tokenBlockedUntil") > DateTime.Now.AddMinutes(4));
        // While the block lasts, Tick logs exactly one poll error.
        Call("Tick");
        Assert.Equal(1, Count("轮询出错"));
        string device = (string)Post("/api/auth/device-token", null, ServerLogin())["token"];
        // Logging out revokes this device token. Tick then clears it and the verified flag, and
        // saves the empty token to the config.
        Post("/api/auth/logout", null, device);
        Set("deviceToken", device); Set("verified", true);
        Call("Tick");
        Assert.Equal("", Get<string>("deviceToken"));
        Assert.False(Get<bool>("verified"));
        Assert.Equal("", Config()["deviceToken"]);
    }

    [Fact]
    public void CompareVersionIsNumericPartByPart() {
        // Parts are compared as numbers, so 10 beats 9. A leading v or V is ignored, missing parts
        // count as 0, and a non-numeric part such as x also counts as 0.
        Assert.Equal(1, Call("CompareVersion", "V2.1.10", "2.1.9"));
        Assert.Equal(0, Call("CompareVersion", "2.1", "2.1.0"));
        Assert.Equal(-1, Call("CompareVersion", "v2.0.9", "V2.1.0"));
        Assert.Equal(0, Call("CompareVersion", "2.x", "2.0"));
    }

    [Fact]
    public void StateSurvivesARoundTripAndSkipsBadIds() {
        Open();
        Get<Dictionary<long, OrderRec>>("stateOrders")[7] = new OrderRec { fingerprint = "f", folder = "d", date = "2026-12-12", orderNo = "N7" };
        Get<Dictionary<long, string>>("statePending")[8] = "2026-12-13T09:30:00";
        Call("SaveState");
        Call("LoadState");
        Assert.Equal("N7", Get<Dictionary<long, OrderRec>>("stateOrders")[7].orderNo);
        Assert.Equal("2026-12-13T09:30:00", Get<Dictionary<long, string>>("statePending")[8]);
        // The ids "x" and "y" are not numbers and are skipped. Id 10 is kept even though its value
        // is null.
        File.WriteAllText(StatePath, "{\"orders\":{\"x\":{\"folder\":\"a\"},\"9\":{\"folder\":\"b\"}},\"pending\":{\"y\":{},\"10\":null}}");
        Call("LoadState");
        Assert.Equal(new long[] { 9 }, Get<Dictionary<long, OrderRec>>("stateOrders").Keys);
        Assert.Equal(new long[] { 10 }, Get<Dictionary<long, string>>("statePending").Keys);
    }

    [Fact]
    public void ABadIntervalFallsBackToTwenty() {
        // An interval of 3 is rejected, so the property gives 20. CollectConfig then writes 20
        // back into the config.
        Open("pollInterval", 3);
        Assert.Equal(20, Prop("PollInterval"));
        Call("CollectConfig");
        Assert.Equal(20, Get<Dictionary<string, object>>("config")["pollInterval"]);
    }
}
