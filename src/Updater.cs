/*
 * Checks a public mod store's package API once per launch for a newer release and publishes the
 * outcome through static fields for menu code to show as a badge. Start runs the check only when
 * the config switch exists and is on; Check waits, downloads the package JSON, pulls out the
 * latest version string and compares it with the hard-coded local version. Every failure ends in
 * Failed or a log line and nothing is retried. Dismiss and OpenPage are the actions left for the
 * UI.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace SkyfallIsles
{
    /// <summary>
    /// 通过公开的 Thunderstore API 查最新版本，不连任何自建服务器。
    /// 不强制更新，只在有新版时挂一个角标——断网、关了检查、API 变了，都只是安静地不提示。
    /// </summary>
    public class Updater : MonoBehaviour
    {
        /// <summary>
        /// Idle stays when checking is switched off; Dismissed is only reachable from Available.
        /// </summary>
        public enum State { Idle, Checking, UpToDate, Available, Failed, Dismissed }

        public static Updater Instance;
        public static State Status = State.Idle;
        public static string Latest = "";

        // Team 是 thunderstore.io/c/peak/p/<这里>/<Package>/ 里的 <这里>。
        public const string Team = "valvilio";
        public const string Package = "SkyfallIsles";
        public const string QQGroup = "100000000";

        static string ApiUrl => $"https://thunderstore.io/api/experimental/package/{Team}/{Package}/";
        public static string PageUrl => $"https://thunderstore.io/c/peak/p/{Team}/{Package}/";
        const string Cat = "更新";

        void Awake() { Instance = this; }

        void Start()
        {
            if (Cfg.CheckUpdates == null || !Cfg.CheckUpdates.Value)
            {
                Log.Info(Cat, "已关闭检查更新");
                return;
            }
            StartCoroutine(Check());
        }

        System.Collections.IEnumerator Check()
        {
            Status = State.Checking;
            // 等一会儿再查，别跟开场读盘挤在一起
            yield return new WaitForSecondsRealtime(3f);
            using (UnityWebRequest req = UnityWebRequest.Get(ApiUrl))
            {
                // Timeout is in seconds.
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Status = State.Failed;
                    Log.Info(Cat, "检查更新失败（不影响游戏）: " + req.error);
                    yield break;
                }
                string json = req.downloadHandler.text;
                // Searching after the "latest" key makes ReadString pick the newest release's
                // version_number instead of an earlier match; without that key the whole text is
                // searched.
                int i = json.IndexOf("\"latest\"", StringComparison.Ordinal);
                Latest = ReadString(i >= 0 ? json.Substring(i) : json, "version_number") ?? "";
            }

            // Both strings must parse, otherwise the result counts as a failure rather than as up
            // to date.
            if (!TryVersion(Latest, out System.Version remote) || !TryVersion(Plugin.VERSION, out System.Version local))
            {
                Status = State.Failed;
                Log.Info(Cat, "看不懂雷霆商店返回的版本号: '" + Latest + "'");
                yield break;
            }
            // Components compare as numbers, so "0.1.100" is newer than "0.1.49" although it sorts
            // lower as text.
            if (remote > local) { Status = State.Available; Log.Info(Cat, "发现新版本 " + Latest + "（当前 " + Plugin.VERSION + "）"); }
            else { Status = State.UpToDate; Log.Info(Cat, "已是最新版本（" + Plugin.VERSION + "）"); }
        }

        public static void Dismiss()
        {
            // Any other state is left as it is.
            if (Status == State.Available) Status = State.Dismissed;
        }

        public static void OpenPage()
        {
            try { Application.OpenURL(PageUrl); }
            catch (Exception e) { Log.Warn(Cat, "打不开网页: " + e.Message); }
        }

        public static bool InMenu()
        {
            // Case-insensitive substring match on the active scene's name.
            string scene = SceneManager.GetActiveScene().name ?? "";
            return scene.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0 || scene.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 只认 "0.1.45" 这种纯数字的版本号
        static bool TryVersion(string s, out System.Version v)
        {
            v = null;
            if (string.IsNullOrEmpty(s)) return false;
            // The constructor needs at least major.minor, so "1" or a suffix like "-beta" throws
            // and is reported as false.
            try { v = new System.Version(s.Trim()); return true; }
            catch { return false; }
        }

        /// <summary>从 API 返回的那一小段 JSON 里抠一个字符串字段，不引 JsonUtility 类型也省一个依赖</summary>
        static string ReadString(string json, string key)
        {
            // Finds the quoted key, then the first colon after it, then returns the text between
            // the next two quotes: "version_number": "1.2.3" gives 1.2.3.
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

    }
}
