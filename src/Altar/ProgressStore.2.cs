/*
 * Keeps a per-character record of rift tier clears. Clients report clears, grant amounts and event
 * entries over routed RPCs. The server folds these into an in-memory ledger that it reads lazily
 * from, and rewrites to, a pipe-delimited text file under the config folder. On request the server
 * merges that ledger with the separate solo/duo record lists, serializes the result as
 * ';'-separated rows plus a '#' section of vanilla boss kills, and sends it back. The client
 * parses the reply into Me, Board or Viewed and raises Changed with the scope.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Rift.Config;
using Rift.Integration;
using Rift.Main;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar
{
    // 리프트 진행도 — 서버가 캐릭터별 티어 클리어 기록을 파일에 보관하고 클라이언트에 동기화한다.
    internal static partial class ProgressStore
    {
        /// <summary>
        /// Tier key of the special row that carries a character's event entry count instead of tier
        /// results; both ParseRow and Rows recognise it.
        /// </summary>
        internal const string EventTierKey = "#event";
        private const string ReportRpc = "Rift.ProgressReport";
        private const string RequestRpc = "Rift.ProgressRequest";
        private const string SyncRpc = "Rift.ProgressSync";
        private const string EventJoinRpc = "Rift.EventJoin";
        private const string GrantedRpc = "Rift.ProgressGranted";

        /// <summary>
        /// One character's results for one tier: clear counts and best times per mode, first-clear
        /// time, accumulated rewards and recorded grant amounts.
        /// </summary>
        internal class TierRec
        {
            public int Solo, Duo, Event;
            public float SoloBest, DuoBest, EventBest;
            public long FirstClearUnix;
            public int Coins, SkillPoints;
            // 솔로/듀오에서 서버가 지급하기로 한 량. -1 = 모름.
            public int SoloGranted = -1;
            public int DuoGranted = -1;
            /// <summary>
            /// Any mode string other than "duo" or "event" reads the solo values, so an unknown
            /// mode falls back to solo.
            /// </summary>
            internal int Clears(string mode) => mode == "duo" ? Duo : mode == "event" ? Event : Solo;
            internal float Best(string mode) => mode == "duo" ? DuoBest : mode == "event" ? EventBest : SoloBest;
        }

        internal class CharData
        {
            public long Id;
            public string Name = "";
            public int Level;
            public string JobId = "";
            public int EventJoins;
            public List<string> VanillaKills = new List<string>();
            public readonly Dictionary<string, TierRec> Tiers = new Dictionary<string, TierRec>();
            /// <summary>
            /// Creates and stores an empty TierRec when the tier is missing, so even a read through
            /// this adds an entry that Rows will later serialize.
            /// </summary>
            internal TierRec Tier(string tierId)
            {
                TierRec t; if (!Tiers.TryGetValue(tierId, out t)) Tiers[tierId] = t = new TierRec(); return t;
            }
        }

        /// <summary>
        /// Me, Viewed and Board are replaced only in OnSync; Viewed becomes null when a char:
        /// lookup returns no rows.
        /// </summary>
        internal static CharData Me { get; private set; }
        internal static CharData Viewed { get; private set; }
        internal static IReadOnlyList<CharData> Board { get; private set; } = new List<CharData>();
        /// <summary>
        /// Raised after a sync whose scope ("me", "board" or "char:&lt;id&gt;") was applied.
        /// </summary>
        internal static event System.Action<string> Changed;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// The path is rebuilt on every access from the BepInEx config path.
        /// </summary>
        private static string FilePath => Path.Combine(Paths.ConfigPath, "Rift", "progress.txt");

        internal static void Register()
        {
            // When the routed RPC instance doesn't exist yet, nothing is registered and the call
            // has to be repeated later.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(ReportRpc, OnReport);
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(SyncRpc, OnSync);
            ZRoutedRpc.instance.Register<string>(EventJoinRpc, OnEventJoin);
            ZRoutedRpc.instance.Register<string>(GrantedRpc, OnGranted);
        }

        // ---------- 클라: 신고 / 요청 ----------
        internal static void ReportClear(string tierId, string mode, float seconds, int level, int coins, int skillPoints, bool inRange, int grantedPoints = -1)
        {
            // Payload fields in order are tier, mode, seconds, level, coins, skill points, client
            // range flag, job id and granted points; level, coins and skill points are clamped to
            // 0, and a granted value of -1 means unknown.
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            SkillTreeBridge.TryGetJobId(out string jobId);
            string payload = string.Join("|", new[]
            {
                tierId, mode,
                seconds.ToString(CultureInfo.InvariantCulture),
                System.Math.Max(0, level).ToString(CultureInfo.InvariantCulture),
                System.Math.Max(0, coins).ToString(CultureInfo.InvariantCulture),
                System.Math.Max(0, skillPoints).ToString(CultureInfo.InvariantCulture),
                inRange ? "1" : "0",
                SafeId(jobId),
                grantedPoints.ToString(CultureInfo.InvariantCulture)
            });
            Plugin.Log.LogInfo($"[Rift] 진행도 신고 전송: 티어={tierId} 모드={mode} 초={seconds:F1} 레벨={level} 코인={coins} 스킬포인트={skillPoints}");
            // Always addressed to the server peer, which works out the sender's character itself
            // rather than reading it from the payload.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), ReportRpc, payload);
        }

        internal static void ReportGranted(string tierId, string mode, int granted)
        {
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            // The grant is clamped to 0 and only updates a grant that an earlier clear report has
            // already recorded.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), GrantedRpc,
                string.Join("|", tierId, mode, System.Math.Max(0, granted).ToString(CultureInfo.InvariantCulture)));
        }

        internal static void ReportEventJoin(string tierId)
        {
            if (ZRoutedRpc.instance == null) return;
            // A null tier is sent as an empty string; the server handler ignores the payload and
            // only counts the join.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), EventJoinRpc, tierId ?? "");
        }

        internal static void Request(string scope)
        {
            if (ZRoutedRpc.instance == null) return;
            // Scope is "me", "board" or "char:<id>"; the server answers this client through
            // SyncRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc, scope);
        }

        // 서버: 발신자 캐릭터를 장부에 올리고, 새 캐릭터이거나 이름이 바뀌었을 때만 저장한다.
        internal static void ServerRegisterSender(long sender)
        {
            // Calls on a non-server machine, and senders without an in-game character, are
            // ignored.
            if (!IsServer || !TryResolveSender(sender, out long charId, out string name)) return;
            LoadServer();
            // Checking before GetOrAdd tells a new entry from an existing one, so an unchanged
            // name causes no file write.
            bool added = !Server.TryGetValue(charId, out var c);
            if (added) c = GetOrAdd(charId);
            if (!added && c.Name == name) return;
            c.Name = name;
            SaveServer();
        }

        /// <summary>
        /// Replaces the row and section separators ('|', ';', '#') and newlines, so a player name
        /// can't break the file or sync format.
        /// </summary>
        private static string Clean(string text) => (text ?? "")
            .Replace('|', ' ').Replace(';', ' ').Replace('#', ' ').Replace('\n', ' ').Trim();

        // 보낸 사람의 캐릭터 ID와 이름 — 서버 자신이면 로컬 플레이어, 아니면 peer의 캐릭터 ZDO에서 읽는다.
        private static bool TryResolveSender(long sender, out long playerId, out string name)
        {
            playerId = 0L; name = "";
            // The host's own RPCs carry the server peer id, so its identity comes from the local
            // player instead of a peer entry.
            if (sender == ServerPeer.Id())
            {
                var lp = Player.m_localPlayer; if (lp == null) return false;
                playerId = lp.GetPlayerID(); name = lp.GetPlayerName();
            }
            else
            {
                var peer = ZNet.instance.GetPeer(sender); if (peer == null) return false;
                var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID); if (zdo == null) return false; // 게임 내 캐릭터만
                playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
                name = peer.m_playerName;
            }
            name = Clean(name);
            // Fails when the ZDO has no player ID or the name is empty after cleaning.
            return playerId != 0L && name.Length > 0;
        }

        // ---------- 서버: 장부 ----------
        private static readonly Dictionary<long, CharData> Server = new Dictionary<long, CharData>();
        /// <summary>
        /// Set only after a successful read, so a failed read is retried on the next call.
        /// </summary>
        private static bool _serverLoaded;

        private static CharData GetOrAdd(long playerId)
        {
            // Ledger entries are keyed by player ID, not by name.
            if (!Server.TryGetValue(playerId, out var c)) Server[playerId] = c = new CharData { Id = playerId };
            return c;
        }

        private static void LoadServer()
        {
            // The file is read once per process; later calls reuse the in-memory ledger.
            if (_serverLoaded) return;
            try
            {
                // Each line is merged into the shared ledger; ParseRow skips lines it can't use.
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, new UTF8Encoding(false)))
                        ParseRow(line, Server);
                _serverLoaded = true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[Rift] 진행도 파일 읽기 실패: {e.Message}"); }
        }

        private static void SaveServer()
        {
            // Refuses to write until the ledger has been loaded, so a failed read never replaces
            // the file with only what was added in memory since.
            if (!_serverLoaded) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole ledger is rewritten each time, rewards included, as one row per tier
                // plus an event row where needed.
                File.WriteAllLines(FilePath,
                    Server.Values.SelectMany(c => Rows(c, true)), new UTF8Encoding(false));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[Rift] 진행도 파일 저장 실패: {e.Message}"); }
        }

        // ---------- RPC: 신고 / 요청 / 응답 ----------
        private static void OnReport(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                var p = payload.Split('|');
                // Fewer than 7 fields is rejected; the job id and granted fields are optional.
                if (p.Length < 7 || !TryResolveSender(sender, out long charId, out string name))
                {
                    Plugin.Log.LogWarning($"[Rift] 진행도 신고 무시: 필드 {p.Length}개 또는 발신자({sender}) 캐릭터를 못 찾음");
                    return;
                }

                string tierId = p[0];
                string modeStr = p[1];
                Plugin.Log.LogInfo($"[Rift] 진행도 신고 수신: 캐릭터={name}({charId}) 티어={tierId} 모드={modeStr}");

                var tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
                // Unknown tier IDs and modes other than solo, duo and event are dropped before the
                // ledger is touched.
                if (tier == null || (modeStr != "solo" && modeStr != "duo" && modeStr != "event")) return;

                // Unparseable numbers become 0; a time of 0 then fails the seconds check below,
                // and a level of 0 falls back to the client's flag.
                float seconds; float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                int level; int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
                int coins; int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins);
                int skillPoints; int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out skillPoints);
                level = Mathf.Max(0, level);
                // With a known level the server decides the range itself, and a bound of 0 or less
                // is open. Example: MinPlayerLevel 10, MaxPlayerLevel 20 and level 25 give false,
                // so the clear is counted but no best time is set.
                bool inRange = level > 0
                    ? (tier.MinPlayerLevel <= 0 || level >= tier.MinPlayerLevel)
                      && (tier.MaxPlayerLevel <= 0 || level <= tier.MaxPlayerLevel)
                    : p[6] == "1"; // 구버전 호환: 레벨 0이면 클라이언트 판정 신뢰(기존 동작).

                LoadServer();
                var c = GetOrAdd(charId);
                c.Name = name;
                // A report with level 0 keeps the last known level.
                if (level > 0) c.Level = level;
                string reportedJobId = p.Length > 7 ? SafeId(p[7]) : "";
                if (reportedJobId.Length > 0) c.JobId = reportedJobId;

                var rec = c.Tier(tierId);
                // The clear is counted whether or not the run was in range.
                if (modeStr == "duo") rec.Duo++; else if (modeStr == "event") rec.Event++; else rec.Solo++;
                if (inRange && seconds > 0f)
                {
                    if (modeStr == "duo") rec.DuoBest = Faster(rec.DuoBest, seconds);
                    else if (modeStr == "event") rec.EventBest = Faster(rec.EventBest, seconds);
                    else rec.SoloBest = Faster(rec.SoloBest, seconds);
                }
                // Set only on this character's first clear of the tier, in Unix seconds.
                if (rec.FirstClearUnix == 0) rec.FirstClearUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Rewards accumulate across every report for the tier.
                rec.Coins += Mathf.Max(0, coins);
                rec.SkillPoints += Mathf.Max(0, skillPoints);
                int granted = -1;
                if (p.Length > 8 && int.TryParse(p[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)) granted = g;
                // Only the first positive grant is stored here; later reports don't overwrite it,
                // and only OnGranted replaces it.
                if (granted > 0)
                {
                    if (modeStr == "solo") { if (rec.SoloGranted < 0) rec.SoloGranted = granted; }
                    else { if (rec.DuoGranted < 0) rec.DuoGranted = granted; }
                }
                SaveServer();
                // Sends the updated "me" view back to the reporter.
                SendScope(sender, "me", charId);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 진행도 신고 처리 실패(무시): {ex.Message}"); }
        }

        /// <summary>
        /// A stored best of 0 or less means no time yet, so the new time wins. Example: best 0 and
        /// seconds 95.2 give 95.2; best 90 and seconds 95.2 keep 90.
        /// </summary>
        private static float Faster(float best, float seconds) => best <= 0f || seconds < best ? seconds : best;

        // 서버가 실제 지급한 량을 이미 기록된 티어에 갱신한다.
        private static void OnGranted(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                var p = payload.Split('|');
                if (p.Length < 3 || !TryResolveSender(sender, out long charId, out string _)) return;
                // A grant of 0 is accepted here, unlike OnReport, which keeps only positive
                // values.
                if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int granted) || granted < 0) return;
                LoadServer();
                // Unknown characters or tiers are not created, so a grant needs an earlier clear
                // report.
                if (!Server.TryGetValue(charId, out var c) || !c.Tiers.TryGetValue(p[0], out var rec)) return;
                // Only a grant that is already known (0 or more) is replaced; a field still at -1
                // stays unknown, and any other mode returns without saving.
                if (p[1] == "solo" && rec.SoloGranted >= 0) rec.SoloGranted = granted;
                else if (p[1] == "duo" && rec.DuoGranted >= 0) rec.DuoGranted = granted;
                else return;
                SaveServer();
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 지급량 기록 처리 실패(무시): {ex.Message}"); }
        }

        // 이벤트 입장 신고는 캐릭터의 EventJoins 카운터만 늘린다.
        private static void OnEventJoin(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                if (!TryResolveSender(sender, out long charId, out string name)) return;
                LoadServer();
                var c = GetOrAdd(charId);
                c.Name = name;
                // Each call adds one, with no check for repeats, and rewrites the file.
                c.EventJoins++;
                SaveServer();
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 이벤트 입장 신고 처리 실패(무시): {ex.Message}"); }
        }

        private static void OnRequest(long sender, string scope)  // "me" | "board" | "char:<id>"
        {
            if (!IsServer) return;
            try
            {
                // Loaded before any scope is handled, so the first request after startup sees the
                // stored data.
                LoadServer();
                if (scope == "me")
                {
                    // When the sender can't be resolved, the reply is an empty "me" body, which
                    // the client turns into a blank CharData.
                    if (TryResolveSender(sender, out long meId, out string meName)) SendScope(sender, "me", meId, meName);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, "me|");
                }
                else if (scope == "board")
                {
                    // The board omits coins, skill points and grants for every character but still
                    // appends the vanilla kill section.
                    var view = ServerView();
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc,
                        "board|" + string.Join(";", view.SelectMany(c => Rows(c, false))) + VanillaSection(view));
                }
                else if (scope.StartsWith("char:", System.StringComparison.Ordinal) && long.TryParse(scope.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                    SendScope(sender, scope, id);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 진행도 조회 처리 실패(무시): {ex.Message}"); }
        }

        private static void SendScope(long target, string scope, long playerId, string nameHint = null)
        {
            // Built from a fresh merged view on every call.
            var view = ServerView();
            // The name fallback finds a character that exists only in the record lists, under a
            // synthetic negative ID.
            var c = view.Find(x => x.Id == playerId) ?? (nameHint != null ? view.Find(x => string.Equals(x.Name, nameHint, System.StringComparison.OrdinalIgnoreCase)) : null);
            // Rewards are included only for the "me" scope; a character that isn't found yields an
            // empty body.
            string body = c != null ? string.Join(";", Rows(c, scope == "me")) + VanillaSection(new[] { c }) : "";
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpc, scope + "|" + body);
        }

        // 각 캐릭터의 바닐라 보스 격파 티어를 '#' 뒤 보조섹션으로 붙인다 (id:티어,티어;...).
        private static string VanillaSection(IEnumerable<CharData> chars) =>
            "#" + string.Join(";", chars.Select(c =>
                c.Id.ToString(CultureInfo.InvariantCulture) + ":" +
                string.Join(",", VanillaKillsOf(c.Id))));

        // ---------- 클라: 수신 ----------
        private static void OnSync(long sender, string payload)
        {
            try
            {
                // The payload has the shape "scope|rows#vanilla"; a message without '|' is
                // ignored.
                int bar = payload.IndexOf('|');
                if (bar < 0) return;
                string scope = payload.Substring(0, bar);
                string body = payload.Substring(bar + 1);
                string extensions = null;
                // LastIndexOf is needed because event rows contain "#event" earlier in the body,
                // while the vanilla section is always appended last.
                int hash = body.LastIndexOf('#');
                if (hash >= 0) { extensions = body.Substring(hash + 1); body = body.Substring(0, hash); }
                // Rows that share an ID are merged into one CharData.
                var chars = ParseChars(body);
                if (extensions != null) ApplyVanillaKills(chars, extensions);
                if (scope == "me")
                {
                    // An empty reply leaves Me as a blank CharData rather than null.
                    Me = chars.FirstOrDefault() ?? new CharData();
                    RewardSettlement.Settle(Me);
                }
                else if (scope == "board") Board = chars;
                else if (scope.StartsWith("char:", System.StringComparison.Ordinal)) Viewed = chars.FirstOrDefault();
                else return;
                // Unknown scopes return above, so listeners only hear about updates that were
                // applied.
                Changed?.Invoke(scope);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 진행도 동기화 처리 실패(무시): {ex.Message}"); }
        }

        // 보조섹션의 "id:티어,티어" 줄을 갈라 해당 캐릭터의 VanillaKills에 채운다. 앞 칸이 숫자가 아니면 건너뛴다.
        private static void ApplyVanillaKills(List<CharData> chars, string section)
        {
            foreach (string line in section.Split(';'))
            {
                int sep = line.IndexOf(':');
                // Entries without ':' or with a non-numeric ID are skipped.
                if (sep < 0 || !long.TryParse(line.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                    continue;
                var ch = chars.Find(x => x.Id == pid);
                // Replaces the list rather than appending to it, and drops empty tier IDs, so
                // "123:" gives an empty list.
                if (ch != null) ch.VanillaKills = new List<string>(
                    line.Substring(sep + 1).Split(',').Where(t => t.Length > 0));
            }
        }

        // 이 캐릭터가 격파한 바닐라 보스에 해당하는 티어 ID 목록(보스 프리팹이 지정된 티어만).
        private static System.Collections.Generic.List<string> VanillaKillsOf(long playerId)
        {
            // Kill keys from BossKillStore are matched against tier IDs.
            var keys = BossKillStore.ServerGetKills(playerId);
            // Only tiers with an altar and a usable boss prefab count; with no tiers configured
            // the list is empty.
            return (Plugin.Tiers ?? new System.Collections.Generic.List<Rift.Config.TierConfig>())
                .Where(t => t.Altar != null && !string.IsNullOrEmpty(t.Altar.BossPrefab)
                            && !t.Altar.BossPrefab.StartsWith("TODO", System.StringComparison.OrdinalIgnoreCase)
                            && keys.Contains(t.TierId))
                .Select(t => t.TierId).ToList();
        }

        // ---------- 서버: 뷰 합치기 (보관 + 솔로/듀오 기록) ----------
        private static List<CharData> ServerView()
        {
            var res = new List<CharData>();
            // Works on copies, so merged record entries never reach the stored ledger or the file.
            foreach (var c in Server.Values) res.Add(CopyOf(c));
            var map = new Dictionary<string, CharData>(System.StringComparer.OrdinalIgnoreCase);
            // Names are matched case-insensitively; if two ledger characters share a name, the
            // later one wins the lookup.
            foreach (var c in res) map[c.Name] = c;

            foreach (var tier in Plugin.Tiers ?? new List<TierConfig>())
            {
                // 솔로 기록
                foreach (var e in RecordStore.ServerGet(tier.TierId))
                {
                    var name = Clean(e.Name);
                    if (name.Length == 0 || e.Seconds <= 0f) continue;
                    // A record name with no ledger character gets a new entry under a synthetic
                    // ID.
                    if (!map.TryGetValue(name, out var c)) { map[name] = c = new CharData { Id = SyntheticId(name), Name = name }; res.Add(c); }
                    var rec = c.Tier(tier.TierId);
                    // A record only fills a tier that has neither a solo count nor a best time, so
                    // ledger data is never overwritten.
                    if (rec.Solo == 0 && rec.SoloBest <= 0f) { rec.Solo = 1; rec.SoloBest = e.Seconds; } // 카운트 없는 기록은 1회로 본다
                    if (c.Level <= 0 && e.Level > 0) c.Level = e.Level;
                    // The job is taken from the record only when the ledger has none.
                    if (c.JobId.Length == 0) c.JobId = SafeId(RiftBoardTexts.JobIdFromName(e.Job));
                }
                // 듀오 기록: 판마다 「A + B」 한 행
                foreach (var e in RecordStore.ServerGet(RecordStore.DuoKey(tier.TierId)))
                {
                    // A duo record's name holds both players joined by " + "; a name that doesn't
                    // split into exactly two parts is skipped.
                    var parts = e.Name.Split(new[] { " + " }, System.StringSplitOptions.None);
                    if (parts.Length != 2 || e.Seconds <= 0f) continue;
                    foreach (var part in parts)
                    {
                        var name = Clean(part);
                        if (name.Length == 0) continue;
                        if (!map.TryGetValue(name, out var c)) { map[name] = c = new CharData { Id = SyntheticId(name), Name = name }; res.Add(c); }
                        var rec = c.Tier(tier.TierId);
                        // Each partner is credited on the duo fields the same way a solo record
                        // is.
                        if (rec.Duo == 0 && rec.DuoBest <= 0f) { rec.Duo = 1; rec.DuoBest = e.Seconds; }
                    }
                }
            }
            return res;
        }

        private static CharData CopyOf(CharData c)
        {
            // Copies every field, including each TierRec, so the view can be changed freely.
            var d = new CharData { Id = c.Id, Name = c.Name, Level = c.Level, EventJoins = c.EventJoins, JobId = c.JobId };
            foreach (var kv in c.Tiers)
            {
                var r = kv.Value;
                d.Tiers[kv.Key] = new TierRec { Solo = r.Solo, Duo = r.Duo, Event = r.Event, SoloBest = r.SoloBest, DuoBest = r.DuoBest, EventBest = r.EventBest, FirstClearUnix = r.FirstClearUnix, Coins = r.Coins, SkillPoints = r.SkillPoints, SoloGranted = r.SoloGranted, DuoGranted = r.DuoGranted };
            }
            return d;
        }

        private static long SyntheticId(string name)
        {
            unchecked
            {
                // FNV-1a over the lowercased name, so names that differ only in case get the same
                // ID.
                uint h = 2166136261;
                foreach (char ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
                // Masking to 31 bits, negating and subtracting 1 gives a range of -1 to
                // -2147483648, so the result is always negative; a masked hash of 0 gives -1.
                return -((long)(h & 0x7FFFFFFF)) - 1; // 음수 = 서버 장부에 없는 보드 줄
            }
        }

        // ---------- 파일 행 형식: id|이름|티어|솔로|듀오|이벤트|솔로최고|듀오최고|이벤트최고|첫클리어|레벨|코인|포인트|직업(|솔로지급|듀오지급) ----------
        // 이벤트 행: id|이름|#event|입장횟수(나머지 0/빈칸)
        private static string Num(float v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// withRewards is true for the file and for "me" replies; otherwise coins and skill points
        /// are written as 0 and grants as -1.
        /// </summary>
        private static IEnumerable<string> Rows(CharData c, bool withRewards)
        {
            string id = c.Id.ToString(CultureInfo.InvariantCulture);
            foreach (var kv in c.Tiers)
            {
                var r = kv.Value;
                // Names are cleaned again on output, so separators can't split a row.
                yield return string.Join("|", id, Clean(c.Name), kv.Key, r.Solo, r.Duo, r.Event,
                    Num(r.SoloBest), Num(r.DuoBest), Num(r.EventBest), r.FirstClearUnix,
                    c.Level, withRewards ? r.Coins : 0, withRewards ? r.SkillPoints : 0, SafeId(c.JobId),
                    withRewards ? r.SoloGranted : -1, withRewards ? r.DuoGranted : -1);
            }
            // The event row is also written for a character without tiers, so its name, level and
            // job survive a save and reload.
            if (c.EventJoins > 0 || c.Tiers.Count == 0)
                yield return string.Join("|", id, Clean(c.Name), EventTierKey, c.EventJoins, 0, 0, 0, 0, 0, 0, c.Level, 0, 0, SafeId(c.JobId));
        }

        private static List<CharData> ParseChars(string payload)
        {
            var map = new Dictionary<long, CharData>();
            // Empty segments, such as those from an empty body, are skipped.
            foreach (var line in payload.Split(';')) if (line.Length > 0) ParseRow(line, map);
            return map.Values.ToList();
        }

        private static void ParseRow(string line, Dictionary<long, CharData> into)
        {
            var f = line.Split('|');
            // Rows with fewer than 4 fields or a non-numeric ID are ignored.
            long id; if (f.Length < 4 || !long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return;
            if (!into.TryGetValue(id, out var c)) into[id] = c = new CharData { Id = id };
            // The name comes from the last row read for this ID.
            c.Name = f[1];
            // The level keeps the highest value seen across the character's rows.
            c.Level = System.Math.Max(c.Level, I(f, 10));
            // The job is set only when the row has a non-empty job field.
            if (f.Length > 13 && f[13].Length > 0) c.JobId = SafeId(f[13]);
            // The event row sets only the join count and adds no tier.
            if (f[2] == EventTierKey) { c.EventJoins = I(f, 3); return; }
            var r = c.Tier(f[2]);
            r.Solo = I(f, 3); r.Duo = I(f, 4); r.Event = I(f, 5);
            r.SoloBest = F(f, 6); r.DuoBest = F(f, 7); r.EventBest = F(f, 8);
            r.FirstClearUnix = L(f, 9); r.Coins = I(f, 11); r.SkillPoints = I(f, 12);
            // Shorter rows lack the grant fields, which then read as -1.
            r.SoloGranted = G(f, 14); r.DuoGranted = G(f, 15);
        }

        /// <summary>
        /// Missing or unparseable fields read as 0.
        /// </summary>
        private static int I(string[] f, int i) => i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        /// <summary>
        /// Missing, unparseable or negative values read as -1, the unknown marker.
        /// </summary>
        private static int G(string[] f, int i) => i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : -1;
        private static long L(string[] f, int i) => i < f.Length && long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        private static float F(string[] f, int i) => i < f.Length && float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
    }

    // 로컬 플레이어가 스폰되면(최초 스폰·재접속 직후) 서버에 자기 진행도를 요청한다.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_ProgressPatch
    {
        /// <summary>
        /// Runs after the game's own spawn handling has finished.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return; // 본인만(남의 스폰은 받아도 쓰지 않음)
            // The reply replaces Me and raises Changed with "me".
            ProgressStore.Request("me");
        }
    }
}
