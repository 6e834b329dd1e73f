/*
 * Checks once, after startup, whether Thunderstore lists a newer release of the package, and
 * records the outcome in static fields that other code can read. Start launches the Check
 * coroutine. Check fetches the package JSON, takes the version string out with plain text
 * searching, and compares it with the plugin's own version. Status moves from Idle to Checking,
 * then to UpToDate, Available or Failed. Dismiss can only turn Available into Dismissed.
 */
using System;
using System.Collections;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.SocialPlatforms;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace SkyfallIsles;

/// <summary>
/// 更新提醒。
///
/// 怎么查更新：找雷霆商店（thunderstore.io）自己的网址，问它"这个包最新是几号"。
/// 找到新版只记下状态、写日志，不会自动下载或安装。
/// </summary>
public class Updater : MonoBehaviour
{
    private const string Cat = "更新";

    public const string Team = "elrania";              // 雷霆商店的队伍名（插件发布在 elrania 下）
    public const string Package = "SkyfallIsles"; // 雷霆商店的包名 = 文件夹名 thunderstore\SkyfallIsles\
    public const string QQGroup = "100000001";    // QQ 群

    private static string ApiUrl => "https://thunderstore.io/api/experimental/package/" + Team + "/" + Package + "/";
    public static string PageUrl => "https://thunderstore.io/c/peak/p/" + Team + "/" + Package + "/";

    public enum State { Idle, Checking, UpToDate, Available, Failed, Dismissed }

    public static State Status = State.Idle;
    public static string Latest = "";                // 雷霆商店那边的最新号

    public static Updater Instance;
    void Awake() { Instance = this; }

    void Start()
    {
        // A missing config entry counts as disabled, so Status stays Idle and no request is sent.
        if (Cfg.CheckUpdates == null || !Cfg.CheckUpdates.Value) { Log.Info(Cat, "已关闭检查更新"); return; }
        StartCoroutine(Check());
    }

    IEnumerator Check()
    {
        Status = State.Checking;
        yield return new WaitForSecondsRealtime(3f);   // 等一下再去

        using (var req = UnityWebRequest.Get(ApiUrl))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) { Status = State.Failed; Log.Info(Cat, "检查更新失败（不影响游戏）: " + req.error); yield break; }
            var json = req.downloadHandler.text;
            // Searching from the "latest" key makes the next version_number found belong to that
            // entry rather than an earlier one; if the key is absent, the whole response is
            // searched.
            int li = json.IndexOf("\"latest\"", StringComparison.Ordinal);   // 那里面有最新一版的版本号
            // When no value is found, Latest becomes empty, which TryVersion rejects below, ending
            // in Failed.
            Latest = ReadString(li >= 0 ? json.Substring(li) : json, "version_number") ?? "";
        }

        // Both strings must parse as System.Version: "1.2.3" parses, while "1.2.3-beta" throws and
        // is caught, so the check ends as Failed.
        if (!TryVersion(Latest, out var latest) || !TryVersion(PluginInfo.PLUGIN_VERSION, out var cur))
        { Status = State.Failed; Log.Info(Cat, "看不懂雷霆商店返回的版本号: '" + Latest + "'"); yield break; }
        // Version compares component by component, so 1.10.0 is newer than 1.9.5, and an equal or
        // older remote version counts as UpToDate.
        if (latest > cur) { Status = State.Available; Log.Info(Cat, "发现新版本 " + Latest + "（当前 " + PluginInfo.PLUGIN_VERSION + "）"); }
        else { Status = State.UpToDate; Log.Info(Cat, "已是最新版本（" + PluginInfo.PLUGIN_VERSION + "）"); }
    }

    /// <summary>这次就不管了（这一局不再提示）。</summary>
    public static void Dismiss() { if (Status == State.Available) Status = State.Dismissed; }

    public static void OpenPage()
    {
        try { Application.OpenURL(PageUrl); }
        catch (Exception ex) { Log.Warn(Cat, "打不开网页: " + ex.Message); }
    }

    private static bool TryVersion(string s, out Version v)
    {
        v = null;
        if (string.IsNullOrEmpty(s)) return false;
        try { v = new Version(s.Trim()); return true; } catch { return false; }
    }

    /// <summary>
    /// Finds the quoted key, then the next colon, then returns the text between the next two double
    /// quotes, so "version_number": "1.4.0" yields 1.4.0; it returns null as soon as any search
    /// finds nothing.
    /// </summary>
    private static string ReadString(string json, string key)
    {
        int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (i < 0) return null;
        i = json.IndexOf(':', i);
        if (i < 0) return null;
        int a = json.IndexOf('"', i + 1);
        if (a < 0) return null;
        int b = json.IndexOf('"', a + 1);
        if (b <= a) return null;
        return json.Substring(a + 1, b - a - 1);
    }

    /// <summary>当前场景名里带 Title 或 Menu（标题 / 菜单场景）时返回 true。</summary>
    public static bool InMenu()
    {
        // A null scene name is treated as empty, which matches neither word and returns false.
        string s = SceneManager.GetActiveScene().name ?? "";
        return s.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
