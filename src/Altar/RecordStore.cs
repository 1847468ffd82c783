/*
 * Keeps the best clear times per board key, where a key is a tier id with optional "_over" and
 * "_duo" suffixes. Clients send a submission or a request to the server over routed RPCs. The
 * server validates each submission, keeps one fastest row per name, trims the list to the board
 * size, writes it to a text file and broadcasts the whole list. Every client replaces its cached
 * copy on sync and raises Changed. Rows use '|' between fields, ';' between rows and '#' after the
 * key, so names are cleaned of those characters before sending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Rift.Config;

namespace Rift.Altar
{
    /// <summary>
    /// 티어별 최단 클리어 기록. 서버가 보관해 파일에 저장하고 클라이언트에 동기화한다.
    /// </summary>
    internal static class RecordStore
    {
        private const string SubmitRpc = "Rift.RecordSubmit";
        private const string RequestRpc = "Rift.RecordRequest";
        private const string SyncRpc = "Rift.RecordSync";

        /// <summary>
        /// One board row: name, job, time in seconds and the player level, which is 0 when unknown.
        /// </summary>
        internal struct Entry
        {
            public string Name;
            public string Job;
            public float Seconds;
            public int Level;       // 도전자 레벨
        }

        /// <summary>
        /// Raised on each sync with the board key whose list was just replaced.
        /// </summary>
        internal static event Action<string> Changed;

        /// <summary>
        /// Board key to list; on the server it holds lists read from files, and on clients the last
        /// synced list.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> Cache = new Dictionary<string, List<Entry>>();

        /// <summary>
        /// Reads the cache only and never asks the server; an uncached key gives a new empty list.
        /// </summary>
        internal static IReadOnlyList<Entry> Get(string tierId)
        {
            return Cache.TryGetValue(tierId, out List<Entry> list) ? list : new List<Entry>();
        }

        /// <summary>
        /// On the server this loads or returns the cached board; elsewhere it is always empty.
        /// </summary>
        internal static IReadOnlyList<Entry> ServerGet(string key)
        {
            return IsServer ? LoadServer(key) : new List<Entry>();
        }

        /// <summary>
        /// Must run once the routed RPC instance exists; before that it returns and nothing is
        /// registered.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.Register<string>(SubmitRpc, OnSubmit);
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(SyncRpc, OnSync);
        }

        // tierId는 "_duo" 접미사가 붙어도 된다 — 접미사로 솔로/듀오 표를 구분한다.
        internal static void Submit(string tierId, string name, string job, float seconds, int level = 0)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // The payload is "tier|name|job|seconds|level", e.g. "t1_duo|Hero|warrior|83.5|12"; a
            // negative level is sent as 0.
            var body = string.Join("|", tierId, Clean(name), Clean(job), seconds.ToString(CultureInfo.InvariantCulture), Math.Max(0, level).ToString(CultureInfo.InvariantCulture));
            ZRoutedRpc.instance.InvokeRoutedRPC(Util.ServerPeer.Id(), SubmitRpc, body);
        }

        internal static void Request(string tierId)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(Util.ServerPeer.Id(), RequestRpc, tierId);
        }

        private static string Clean(string text)
        {
            // A null name becomes empty, and the separator characters and newlines become spaces,
            // so a name cannot split a row, a list or the key.
            return (text ?? "").Replace('|', ' ').Replace(';', ' ').Replace('#', ' ').Replace('\n', ' ').Trim();
        }

        internal static string DuoKey(string tierId)
        {
            return tierId + "_duo";
        }

        // 레벨 상한을 넘긴 도전자의 기록은 별도 판("_over")에 쌓는다 — 듀오는 "_over_duo".
        internal static string OverKey(string tierId, bool duo)
        {
            // For base "t1" this gives "t1_over" solo and "t1_over_duo" duo.
            return duo ? DuoKey(tierId + "_over") : tierId + "_over";
        }

        // ---------- 서버 ----------

        private static string FilePath(string key)
        {
            // Files live in a "Rift" folder under the config path: "t1_duo" gives
            // records_t1_duo.txt and "t1_over" gives records_t1_over_solo.txt.
            return Path.Combine(Paths.ConfigPath, "Rift", key.EndsWith("_duo") ? "records_" + key + ".txt" : "records_" + key + "_solo.txt");
        }

        // 원격에서 받은 키가 기록 폴더 밖의 경로를 가리키지 못하게 한다
        private static bool IsSafeKey(string key)
        {
            // Rejects null and any key with a character invalid in file names, which includes '/'.
            return key != null && key.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static string Row(Entry e)
        {
            // Fields are written in the order TryParse reads them back.
            return e.Name + "|" + e.Job + "|" + e.Seconds.ToString(CultureInfo.InvariantCulture) + "|" + e.Level.ToString(CultureInfo.InvariantCulture);
        }

        private static List<Entry> LoadServer(string tierId)
        {
            // A cached list is returned as the same instance, which OnSubmit then changes in
            // place.
            if (Cache.TryGetValue(tierId, out List<Entry> cached))
            {
                return cached;
            }
            var list = new List<Entry>();
            try
            {
                string path = FilePath(tierId);
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, new UTF8Encoding(false)))
                    {
                        if (TryParse(line, out Entry e))
                        {
                            list.Add(e);
                        }
                    }
                }
                // Sorting by time before grouping keeps each name's fastest row, e.g. "Hero" at 90
                // and "hero" at 80 leave one row at 80, and the groups keep the sorted order.
                list = list.OrderBy(e => e.Seconds)
                    .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)   // 캐릭터당 가장 빠른 기록 하나만 남김
                    .Select(g => g.First())
                    .ToList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 기록 파일 읽기 실패(" + tierId + "): " + e.Message);
                // On a read failure nothing is cached, so the next call reads the file again.
                return list;
            }
            Cache[tierId] = list;
            return list;
        }

        private static bool TryParse(string line, out Entry e)
        {
            e = default;
            string[] f = line.Split('|');
            // At least name, job and a parsable time are needed; a missing or bad level reads as
            // 0.
            if (f.Length < 3 || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
            {
                return false;
            }
            int level = f.Length > 3 && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lv) ? lv : 0;
            e = new Entry { Name = f[0], Job = f[1], Seconds = seconds, Level = level };
            return true;
        }

        private static void OnSubmit(long sender, string payload)
        {
            if (!IsServer)
            {
                return;
            }
            try
            {
                // Fields are tier, name, job, seconds and level; fewer than four fields throws at
                // f[3] and lands in the catch below.
                string[] f = payload.Split('|');
                string tierId = f[0];
                if (!IsSafeKey(tierId))
                {
                    return;
                }
                // Times that do not parse or are zero or negative are ignored.
                if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f)
                {
                    return;
                }
                int level = f.Length > 4 && int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lv) ? Math.Max(0, lv) : 0;
                bool duo = tierId.EndsWith("_duo");
                // Removes the four-character "_duo" so the tier's settings can be found by its
                // base id.
                string baseTier = duo ? tierId.Substring(0, tierId.Length - 4) : tierId;

                TierConfig tierDef = Plugin.Tiers?.Find(t => t.TierId == baseTier);
                // The level limits apply only when the tier is known and both the level and the
                // limit are above 0.
                if (tierDef != null && level > 0
                    && tierDef.MinPlayerLevel > 0 && level < tierDef.MinPlayerLevel)
                {
                    return;                                      // 클라이언트가 우회하지 못하도록 서버에서도 제한
                }
                // E.g. with a maximum of 20, a level-25 duo clear of "t1" is stored under
                // "t1_over_duo".
                if (tierDef != null && level > 0 && tierDef.MaxPlayerLevel > 0 && level > tierDef.MaxPlayerLevel)
                {
                    tierId = OverKey(baseTier, duo);             // 상한 초과 기록은 초과 판으로
                }

                List<Entry> list = LoadServer(tierId);
                if (!Cache.ContainsKey(tierId)) return;              // 읽지 못한 파일을 덮어쓰지 않는다
                // One row per name, compared ignoring case.
                int idx = list.FindIndex(e => string.Equals(e.Name, f[1], StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    if (list[idx].Seconds <= seconds)
                    {
                        return;                                  // 기존 기록이 더 빠르다
                    }
                    list.RemoveAt(idx);
                }
                list.Add(new Entry { Name = f[1], Job = f[2], Seconds = seconds, Level = level });
                // The list is ordered fastest first before trimming.
                list.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
                // The board keeps at least one row; e.g. 10 rows with an 11th entry drops the
                // slowest.
                int rows = Math.Max(1, Plugin.Global.General.RecordBoardRows);
                if (list.Count > rows)
                {
                    list.RemoveRange(rows, list.Count - rows);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath(tierId)));
                File.WriteAllLines(FilePath(tierId), list.Select(Row), new UTF8Encoding(false));
                // Every peer gets the whole trimmed list as "key#row;row", not just the new row.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SyncRpc, tierId + "#" + string.Join(";", list.Select(Row)));
                Plugin.Log.LogInfo($"[Rift] 도전자 기록 등록: {tierId} {f[1]} {seconds:F1}s");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 기록 등록 처리 실패(무시): " + e.Message);
            }
        }

        private static void OnRequest(long sender, string tierId)
        {
            if (!IsServer || !IsSafeKey(tierId))
            {
                return;
            }
            // Only the asking peer gets the reply, in the same format as the broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, tierId + "#" + string.Join(";", LoadServer(tierId).Select(Row)));
        }

        // ---------- 클라이언트 ----------

        private static void OnSync(long sender, string payload)
        {
            try
            {
                // The key is everything before the first '#'.
                int sep = payload.IndexOf('#');
                if (sep < 0)
                {
                    return;
                }
                string tierId = payload.Substring(0, sep);
                var list = new List<Entry>();
                // Empty and unparsable rows are skipped, so "key#" yields an empty board.
                foreach (string row in payload.Substring(sep + 1).Split(';'))
                {
                    if (row.Length > 0 && TryParse(row, out Entry e))
                    {
                        list.Add(e);
                    }
                }
                // The synced list replaces the cached one for that key before listeners run.
                Cache[tierId] = list;
                Changed?.Invoke(tierId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 기록 동기화 처리 실패(무시): " + e.Message);
            }
        }
    }
}
