/*
 * Keeps per-character altar-tier clear progress on the server and mirrors it to clients over
 * routed RPCs. Clients send clear reports, granted amounts, event joins and job ids to the server
 * peer. Each server handler resolves the sender to a player id and name, loads the progress file
 * into the shared Server dictionary on first use, updates a CharData/TierRec, and rewrites the
 * whole file. Requests are answered with a sync payload shaped "scope|rows#vanilla section", built
 * by Rows and VanillaSection over ServerView, which merges server records with characters filled
 * from RecordStore entries. On the client, OnSync parses that payload into Me, Board or Viewed and
 * raises Changed with the scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar
{
    internal static partial class ProgressStore
    {
        /// <summary>
        /// Placeholder tier key for rows that carry only a character's event joins, level and job;
        /// ParseRow reads only column 3 of such a row, as EventJoins.
        /// </summary>
        internal const string EventTierKey = "#event";

        /// <summary>
        /// Each name is registered in Register with a string payload; sender and receiver must use
        /// the same string.
        /// </summary>
        private const string ReportRpc = "Rift.ProgressReport";
        private const string RequestRpc = "Rift.ProgressRequest";
        private const string SyncRpc = "Rift.ProgressSync";
        private const string EventJoinRpc = "Rift.EventJoin";
        private const string GrantedRpc = "Rift.ProgressGranted";
        private const string JobRpc = "Rift.ProgressJob";
        /// <summary>
        /// Server-side records keyed by resolved player id. LoadServer fills it once from the file,
        /// and SaveServer rewrites the file from its full contents.
        /// </summary>
        private static readonly Dictionary<long, CharData> Server = new Dictionary<long, CharData>();
        /// <summary>
        /// Set only after a read succeeds or no file exists. While it is false, SaveServer does not
        /// write, so a failed read never replaces the file with a partial dictionary.
        /// </summary>
        private static bool _serverLoaded;

        /// <summary>
        /// Client result of the last "me" sync. After the first such sync it is never null, because
        /// an empty reply yields a fresh CharData.
        /// </summary>
        internal static CharData Me { get; private set; }
        /// <summary>
        /// Character from the last "char:&lt;id&gt;" sync; null when the server found no match.
        /// </summary>
        internal static CharData Viewed { get; private set; }

        // 보드용 사본 = 진행도 + 기록에서 메운 캐릭터들. 보드 열 때마다 새로 만든다.
        internal static IReadOnlyList<CharData> Board { get; private set; } = new List<CharData>();

        /// <summary>
        /// Raised on the client after OnSync stores a result, with the scope that was received;
        /// unknown scopes return before this and raise nothing.
        /// </summary>
        internal static event Action<string> Changed;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Under the BepInEx config folder. The file holds one pipe-separated row per character
        /// tier plus optional #event rows, written as UTF-8 without BOM.
        /// </summary>
        private static string FilePath => Path.Combine(Paths.ConfigPath, "Rift", "progress.txt");

        // ː[ 서버 ]ː ----------------------------------------------------

        internal static void Register()
        {
            // When the routed RPC instance is missing, nothing is registered, and the handlers
            // exist only after a later call succeeds.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(ReportRpc, OnReport);
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(SyncRpc, OnSync);
            ZRoutedRpc.instance.Register<string>(EventJoinRpc, OnEventJoin);
            ZRoutedRpc.instance.Register<string>(GrantedRpc, OnGranted);
            ZRoutedRpc.instance.Register<string>(JobRpc, OnJob);
        }

        // 내 진행도를 요청하기 직전에 클라이언트가 자기 직업을 신고한다.
        // 서버는 발신자 캐릭터의 직업과 이름을 갱신한다.
        private static void OnJob(long sender, string jobId)
        {
            // Only the server keeps progress, so this RPC does nothing if it reaches a client.
            if (!IsServer) return;
            try
            {
                string safeJobId = SafeId(jobId);
                // An id that sanitizes to empty is dropped, so a stored job is never cleared by
                // this message.
                if (safeJobId.Length == 0) return;
                if (!TryResolveSender(sender, out long playerId, out string name)) return;
                LoadServer();
                bool created = !Server.TryGetValue(playerId, out CharData c);
                if (created) c = GetOrAdd(playerId);
                // Skips the file write when an existing record already has this job and name; a
                // newly created record is always saved.
                if (!created && c.JobId == safeJobId && c.Name == name) return;
                c.Name = name;
                c.JobId = safeJobId;
                SaveServer();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 직업 신고 처리 실패(무시): " + e.Message);
            }
        }

        /// <summary>
        /// Client side. Packs a clear into 13 pipe fields, in the order OnReport reads them.
        /// Numbers use the invariant culture so a locale with comma decimals cannot break parsing.
        /// Counts are clamped to 0 or above, except grantedPoints, where -1 means unknown.
        /// </summary>
        internal static void ReportClear(string tierId, string mode, float seconds, int level,
            int coins, int skillPoints, bool inRange, int grantedPoints = -1,
            int cards = 0, float cardHp = 0f, float cardStamina = 0f, float cardEitr = 0f)
        {
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            // The return value is ignored; SafeId turns a null or unusable id into an empty field.
            Rift.Integration.SkillTreeBridge.TryGetJobId(out string jobId);
            string payload = string.Join("|", new[] { tierId, mode,
                seconds.ToString(CultureInfo.InvariantCulture),
                Math.Max(0, level).ToString(CultureInfo.InvariantCulture),
                Math.Max(0, coins).ToString(CultureInfo.InvariantCulture),
                Math.Max(0, skillPoints).ToString(CultureInfo.InvariantCulture),
                inRange ? "1" : "0", SafeId(jobId),
                grantedPoints.ToString(CultureInfo.InvariantCulture),
                Math.Max(0, cards).ToString(CultureInfo.InvariantCulture),
                Num(cardHp), Num(cardStamina), Num(cardEitr) });
            Plugin.Log.LogInfo($"[Rift] 진행도 신고 전송: 티어={tierId} 모드={mode} 초={seconds:F1} 레벨={level} 코인={coins} 스킬포인트={skillPoints}");
            // Sent to the server peer without any player id; the server derives the character from
            // the sender.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), ReportRpc, payload);
        }

        // granted = 실제 지급량.
        internal static void ReportGranted(string tierId, string mode, int granted)
        {
            // Payload is tier|mode|granted. OnGranted only overwrites an amount that a report
            // already stored, so this message has no effect before the matching report arrives.
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            string payload = string.Join("|", new[] { tierId, mode,
                Math.Max(0, granted).ToString(CultureInfo.InvariantCulture) });
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), GrantedRpc, payload);
        }

        /// <summary>
        /// The server only increments EventJoins for the sender; it does not read the tier id.
        /// </summary>
        internal static void ReportEventJoin(string tierId)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), EventJoinRpc, tierId ?? "");
        }

        // scope: "me" | "board" | "char:<playerId>"
        internal static void Request(string scope)
        {
            // Scopes are passed through as text; the server answers "char:" only when the rest
            // parses as a long.
            if (ZRoutedRpc.instance == null) return;
            // 내 진행도를 요청할 때는 직업을 먼저 신고한다.
            if (scope == "me" && Rift.Integration.SkillTreeBridge.TryGetJobId(out string jobId) &&
                !string.IsNullOrEmpty(jobId))
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), JobRpc, SafeId(jobId));
            // The job message is sent first, so that a reply handled after it in send order
            // already carries the new job.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc, scope);
        }

        private static void OnSync(long sender, string payload)
        {
            try
            {
                // Splits at the first pipe only; the body keeps its own pipes. A payload with no
                // pipe at all is dropped.
                int sep = payload.IndexOf('|');
                if (sep < 0) return;
                string scope = payload.Substring(0, sep);
                string body = payload.Substring(sep + 1);
                // 캐릭터 행과 바닐라 마일스톤(#<id>:<킬목록>;...)은 마지막 # 앞뒤로 갈린다(#event 행은 그 앞). 예전 발신자는 섹션이 없다.
                int hash = body.LastIndexOf('#');
                // For an empty body, such as "me|" from an unresolved sender, ParseChars returns
                // an empty list. Me then becomes a fresh empty record and Viewed becomes null.
                List<CharData> parsed = ParseChars(hash < 0 ? body : body.Substring(0, hash));
                if (hash >= 0) ApplyVanillaKills(parsed, body.Substring(hash + 1));
                if (scope == "me")
                {
                    // Only the first parsed character is used, because the server sends one
                    // character for this scope.
                    Me = parsed.FirstOrDefault() ?? new CharData();
                    RewardSettlement.Settle(Me);
                }
                else if (scope == "board")
                {
                    // Board holds every parsed character, including those with negative synthetic
                    // ids that exist only in records.
                    Board = parsed;
                }
                else if (scope.StartsWith("char:", StringComparison.Ordinal))
                {
                    Viewed = parsed.FirstOrDefault();
                }
                else return;
                Changed?.Invoke(scope);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 진행도 동기화 처리 실패(무시): " + e.Message);
            }
        }

        // ː[ 바닐라 보스 ]ː ---------------------------------------------
        // 포맷: "<playerId>:<킬목록>;...;k<playerId>:<총계>".
        private static void ApplyVanillaKills(List<CharData> chars, string section)
        {
            // Each segment is matched by id against the parsed characters; ids not in the list are
            // skipped. Example: "42:t1,t2;k42:7" gives character 42 the kills [t1, t2] and
            // TotalKills 7.
            foreach (string seg in section.Split(';'))
            {
                int colon = seg.IndexOf(':');
                if (colon < 0) continue;
                // Id rows start with a digit or minus sign, so a leading 'k' marks a total row.
                // Indexing is safe here because a segment with a colon is not empty.
                if (seg[0] == 'k')
                {
                    if (long.TryParse(seg.Substring(1, colon - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long kid)
                        && int.TryParse(seg.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int total))
                    {
                        CharData c = chars.Find(x => x.Id == kid);
                        // A negative total from the payload is stored as 0.
                        if (c != null) c.TotalKills = Math.Max(0, total);
                    }
                    continue;
                }
                if (!long.TryParse(seg.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) continue;
                CharData ch = chars.Find(x => x.Id == id);
                // Empty entries are removed, so "42:" leaves an empty kill list instead of one
                // blank entry.
                if (ch != null) ch.VanillaKills = seg.Substring(colon + 1).Split(',').Where(t => t.Length > 0).ToList();
            }
        }

        private static List<string> VanillaKillsOf(long playerId)
        {
            IReadOnlyCollection<string> kills = BossKillStore.ServerGetKills(playerId);
            return (Plugin.Tiers ?? new List<TierConfig>())
                .Where(t => t.Altar != null && !string.IsNullOrEmpty(t.Altar.BossPrefab)
                            && !t.Altar.BossPrefab.StartsWith("TODO", StringComparison.OrdinalIgnoreCase) && kills.Contains(t.TierId))
                .Select(t => t.TierId).ToList();
        }

        // 캐릭터별 킬목록 행 뒤에 총 처치 수 행(k 접두)을 붙인다.
        private static string VanillaSection(IEnumerable<CharData> chars)
        {
            // Materialized because it is enumerated twice, once for the kill rows and once for the
            // total rows.
            List<CharData> list = chars.ToList();
            IEnumerable<string> rows = list.Select(c => c.Id.ToString(CultureInfo.InvariantCulture) + ":" +
                    string.Join(",", VanillaKillsOf(c.Id)))
                .Concat(list.Select(c => "k" + c.Id.ToString(CultureInfo.InvariantCulture) + ":" +
                    BossKillStore.ServerGetTotalKills(c.Id).ToString(CultureInfo.InvariantCulture)));
            // The leading '#' is what OnSync splits on with LastIndexOf. All kill rows come first,
            // then all k rows; for ids 1 and 2 the result looks like "#1:a;2:;k1:3;k2:0".
            return "#" + string.Join(";", rows);
        }

        /// <summary>
        /// Creates the sender's record or renames it, and writes the file only when the record was
        /// new or the name changed.
        /// </summary>
        internal static void ServerRegisterSender(long sender)
        {
            if (!IsServer || !TryResolveSender(sender, out long playerId, out string name)) return;
            LoadServer();
            bool created = !Server.TryGetValue(playerId, out CharData c);
            if (created) c = GetOrAdd(playerId);
            if (!created && c.Name == name) return;
            c.Name = name;
            SaveServer();
        }

        /// <summary>
        /// Replaces the row, list and section separators and newlines with spaces so a name cannot
        /// split a row; for example "A|B#" becomes "A B".
        /// </summary>
        private static string Clean(string text) =>
            (text ?? "").Replace('|', ' ').Replace(';', ' ').Replace('#', ' ').Replace('\n', ' ').Trim();

        // 직업 id는 행 구분자와 섞이지 않도록 영숫자·밑줄만 남긴다(없으면 "").
        private static string SafeId(string id) =>
            new string((id ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '_').Take(32).ToArray());

        /// <summary>
        /// Fails when the player, peer or ZDO is missing, when the id is 0, or when the cleaned
        /// name is empty. Callers therefore never create a record with id 0 or a blank name.
        /// </summary>
        private static bool TryResolveSender(long sender, out long playerId, out string name)
        {
            playerId = 0L;
            name = "";
            // A sender equal to the server peer id is the host's own local player, so the host's
            // id and name come from Player.m_localPlayer.
            if (sender == ServerPeer.Id())
            {
                Player me = Player.m_localPlayer;
                if (me == null) return false;
                playerId = me.GetPlayerID();
                name = me.GetPlayerName();
            }
            else
            {
                // For a remote peer, the id comes from the character ZDO and the name from the
                // peer entry.
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return false;
                ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (zdo == null) return false;
                playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
                name = peer.m_playerName;
            }
            name = Clean(name);
            return playerId != 0L && name.Length > 0;
        }

        /// <summary>
        /// Prefers the level stored as an int on the sender's character ZDO. It falls back to the
        /// reported level (at least 0) when the ZDO is missing, holds 0, or the lookup throws.
        /// </summary>
        private static int ServerLevelOf(long sender, int reportedLevel)
        {
            try
            {
                ZDO zdo = null;
                if (sender == ServerPeer.Id())
                {
                    ZNetView v = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
                    zdo = (v != null && v.IsValid()) ? v.GetZDO() : null;
                }
                else
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(sender);
                    if (peer != null) zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                }
                int live = zdo != null ? zdo.GetInt("EpicMMOSystem_level", 0) : 0;
                if (live > 0) return live;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 서버 레벨 조회 실패(신고 레벨 사용): " + e.Message); }
            return Math.Max(0, reportedLevel);
        }

        /// <summary>
        /// Lists tier ids that count as broken, either from a stored BreakUnix or by re-checking
        /// the stored level against the tier caps. Returns an empty list off the server or for a
        /// sender that cannot be resolved.
        /// </summary>
        internal static List<string> ServerBrokenOf(long sender)
        {
            List<string> result = new List<string>();
            if (!IsServer || !TryResolveSender(sender, out long playerId, out string _)) return result;
            LoadServer();
            if (Server.TryGetValue(playerId, out CharData c))
                foreach (KeyValuePair<string, TierRec> kv in c.Tiers)
                    if (kv.Value.BreakUnix > 0L || IsBrokenByRecord(kv.Key, kv.Value, c.Level)) result.Add(kv.Key);
            return result;
        }

        /// <summary>
        /// Unknown tiers and a stored level of 0 never count as broken.
        /// </summary>
        private static bool IsBrokenByRecord(string tierId, TierRec rec, int level)
        {
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            if (tier == null || level <= 0) return false;
            // 레벨 이력이 없던 예전 클리어도 출발 캡 초과 여부로 복구한다.
            return (rec.Solo > 0 && LevelCapRules.IsBreakthrough(false, tier.MinPlayerLevel, tier.MaxPlayerLevel, level))
                || (rec.Duo > 0 && LevelCapRules.IsBreakthrough(true, tier.MinPlayerLevel, tier.MaxPlayerLevel, level));
        }

        /// <summary>
        /// Lets callers test, before acting, that a sender maps to a character with a nonzero id
        /// and a name.
        /// </summary>
        internal static bool ServerCanResolve(long sender)
        {
            return IsServer && TryResolveSender(sender, out _, out _);
        }

        /// <summary>
        /// Adds a record with only its id set, leaving the name and job empty until the caller
        /// fills them.
        /// </summary>
        private static CharData GetOrAdd(long playerId)
        {
            if (!Server.TryGetValue(playerId, out CharData c))
                Server[playerId] = c = new CharData { Id = playerId };
            return c;
        }

        /// <summary>
        /// Rows are merged through ParseRow, so the several rows of one character (one per tier)
        /// combine into one record. A missing file counts as loaded and empty; a read error leaves
        /// the flag false, so the next call retries.
        /// </summary>
        private static void LoadServer()
        {
            if (_serverLoaded) return;
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath, new UTF8Encoding(false)))
                        ParseRow(line, Server);
                _serverLoaded = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 진행도 파일 읽기 실패: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file with reward columns and creates the folder if needed. On an
        /// error, only a warning is logged and the in-memory data stays as it is.
        /// </summary>
        private static void SaveServer()
        {
            if (!_serverLoaded) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, Server.Values.SelectMany(c => Rows(c, withRewards: true)), new UTF8Encoding(false));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 진행도 파일 저장 실패: " + e.Message); }
        }

        /// <summary>
        /// Applies one clear: bumps the mode's clear count, keeps the fastest in-range time, and
        /// adds rewards to both the combined and per-mode totals. It also stamps first-clear and
        /// breakthrough times, saves, and replies with the sender's own progress and cap syncs.
        /// </summary>
        private static void OnReport(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                string[] f = payload.Split('|');
                // 앞 7칸은 필수, 그 뒤 칸은 없을 수 있다.
                if (f.Length < 7 || !TryResolveSender(sender, out long playerId, out string name))
                {
                    Plugin.Log.LogWarning($"[Rift] 진행도 신고 무시: 필드 {f.Length}개 또는 발신자({sender}) 캐릭터를 못 찾음");
                    return;
                }
                string tierId = f[0], mode = f[1];
                Plugin.Log.LogInfo($"[Rift] 진행도 신고 수신: 캐릭터={name}({playerId}) 티어={tierId} 모드={mode}");
                TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
                // Unknown tiers and any mode other than solo, duo or event are dropped before the
                // file is loaded or changed.
                if (tier == null || (mode != "solo" && mode != "duo" && mode != "event")) return;
                // A field that fails to parse stays 0, and a time of 0 never becomes a best time.
                float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds);
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level);
                int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int coins);
                int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int skillPts);
                level = Math.Max(0, level);
                // With a known level, the range check is done here against the tier caps, where 0
                // means no cap; the client's flag in f[6] is used only when the level is 0.
                // Example: min 10, max 20 and level 25 give false, so the clear is counted but its
                // time is not kept as a best.
                bool inRange = level > 0
                    ? (tier.MinPlayerLevel <= 0 || level >= tier.MinPlayerLevel) &&
                      (tier.MaxPlayerLevel <= 0 || level <= tier.MaxPlayerLevel)
                    : f[6] == "1";
                LoadServer();
                CharData c = GetOrAdd(playerId);
                c.Name = name;
                // A report with level 0 keeps the stored level.
                if (level > 0) c.Level = level;
                string safeJob = f.Length > 7 ? SafeId(f[7]) : "";
                if (safeJob.Length > 0) c.JobId = safeJob;
                TierRec rec = c.Tier(tierId);
                // Only solo, duo and event get past the earlier check, so the final branch here is
                // solo.
                if (mode == "duo") rec.Duo++; else if (mode == "event") rec.Event++; else rec.Solo++;
                if (inRange && seconds > 0f)
                {
                    if (mode == "duo") rec.DuoBest = Faster(rec.DuoBest, seconds);
                    else if (mode == "event") rec.EventBest = Faster(rec.EventBest, seconds);
                    else rec.SoloBest = Faster(rec.SoloBest, seconds);
                }
                if (rec.FirstClearUnix == 0L) rec.FirstClearUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int grantCoins = Math.Max(0, coins), grantSkill = Math.Max(0, skillPts);
                rec.Coins += grantCoins;
                rec.SkillPoints += grantSkill;
                // Cards are reduced to 0 or 1 per report; a report of 3 cards adds 1. The card
                // stat fields 10 to 12 are added only when that value is 1.
                int hasCards = f.Length > 9 ? Math.Min(1, Math.Max(0, I(f, 9))) : 0;
                // Solo has no card columns, so card data in a solo report is not stored.
                if (mode == "solo") { rec.SoloCoins += grantCoins; rec.SoloSkillPoints += grantSkill; }
                else if (mode == "duo")
                {
                    rec.DuoCoins += grantCoins; rec.DuoSkillPoints += grantSkill; rec.DuoCards += hasCards;
                    if (hasCards > 0) { rec.DuoCardHp += Clamp(F(f, 10)); rec.DuoCardStamina += Clamp(F(f, 11)); rec.DuoCardEitr += Clamp(F(f, 12)); }
                }
                else
                {
                    rec.EventCoins += grantCoins; rec.EventSkillPoints += grantSkill; rec.EventCards += hasCards;
                    if (hasCards > 0) { rec.EventCardHp += Clamp(F(f, 10)); rec.EventCardStamina += Clamp(F(f, 11)); rec.EventCardEitr += Clamp(F(f, 12)); }
                }
                int serverLevel = ServerLevelOf(sender, level);
                bool previousBroken = rec.BreakUnix > 0L;
                // The breakthrough time is set once and never cleared here, and only for solo or
                // duo. It uses the level from the character ZDO whenever that level is above 0.
                if (rec.BreakUnix == 0L && (mode == "solo" || mode == "duo") &&
                    LevelCapRules.IsBreakthrough(mode == "duo", tier.MinPlayerLevel, tier.MaxPlayerLevel,
                        ServerLevelOf(sender, level)))
                    rec.BreakUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Plugin.Log.LogInfo($"[Rift][돌파판정] 캐릭터={name}({playerId}) 티어={tierId} 모드={mode} 신고레벨={level} 서버레벨={serverLevel} min={tier.MinPlayerLevel} max={tier.MaxPlayerLevel} 이전돌파={previousBroken} 현재돌파={rec.BreakUnix > 0L}");
                // 신고에 지급량이 있으면 아직 기록이 없을 때만 남긴다(-1 = 미확인).
                if (f.Length > 8 && int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int granted) && granted > 0)
                {
                    if (mode == "solo") { if (rec.SoloGranted < 0) rec.SoloGranted = granted; }
                    else if (rec.DuoGranted < 0) rec.DuoGranted = granted;
                }
                // The reply is built from the just-updated Server after saving, followed by the
                // item and level cap syncs for the same sender.
                SaveServer();
                SendScope(sender, "me", playerId);
                ItemCapSync.ServerSend(sender);
                LevelCapSync.ServerSend(sender);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 진행도 신고 처리 실패(무시): " + e.Message);
            }
        }

        /// <summary>
        /// NaN and infinities become 0, and other values are held to 0..100000; for example -5
        /// becomes 0 and 250000 becomes 100000.
        /// </summary>
        private static float Clamp(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Math.Min(100000f, Math.Max(0f, v));

        /// <summary>
        /// A best of 0 or less means no time yet. Best 0 with 42.5 gives 42.5; best 40 with 42.5
        /// keeps 40.
        /// </summary>
        private static float Faster(float best, float seconds) => best <= 0f || seconds < best ? seconds : best;

        private static void OnGranted(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                string[] f = payload.Split('|');
                // Needs tier|mode|granted. Negative or unparsable amounts, unknown characters and
                // tiers without a record are ignored.
                if (f.Length < 3 || !TryResolveSender(sender, out long playerId, out string _)) return;
                if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int granted) || granted < 0) return;
                LoadServer();
                if (!Server.TryGetValue(playerId, out CharData c) || !c.Tiers.TryGetValue(f[0], out TierRec rec)) return;
                // 이미 기록된 지급량만 실제 지급값으로 갱신한다.
                if (f[1] == "solo" && rec.SoloGranted >= 0) rec.SoloGranted = granted;
                else if (f[1] == "duo" && rec.DuoGranted >= 0) rec.DuoGranted = granted; else return;
                // Reached only when a stored solo or duo amount was overwritten; every other case
                // returns without saving.
                SaveServer();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 지급량 기록 처리 실패(무시): " + e.Message); }
        }

        /// <summary>
        /// Counts one event entry per message without reading the payload, so every repeated
        /// message increments the count again.
        /// </summary>
        private static void OnEventJoin(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                if (!TryResolveSender(sender, out long playerId, out string name)) return;
                LoadServer();
                CharData c = GetOrAdd(playerId);
                c.Name = name;
                c.EventJoins++;
                SaveServer();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 이벤트 입장 신고 처리 실패(무시): " + e.Message); }
        }

        /// <summary>
        /// Replies only to the sender. "me" also pushes the cap syncs, "board" returns every
        /// character in ServerView without reward columns, and a "char:" id that does not parse
        /// gets no reply.
        /// </summary>
        private static void OnRequest(long sender, string scope)
        {
            if (!IsServer) return;
            try
            {
                LoadServer();
                if (scope == "me")
                {
                    // 요청자 = sender. 발신자를 못 찾으면 빈 본문으로 응답한다.
                    if (TryResolveSender(sender, out long selfId, out string selfName)) SendScope(sender, "me", selfId, selfName);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, "me|");
                    // Cap syncs are sent even when the sender could not be resolved.
                    ItemCapSync.ServerSend(sender);
                    LevelCapSync.ServerSend(sender);
                }
                else if (scope == "board")
                {
                    List<CharData> view = ServerView();
                    // Rows are joined by ';' and the vanilla section is appended directly; its
                    // leading '#' marks the split point for OnSync.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc,
                        "board|" + string.Join(";", view.SelectMany(c => Rows(c, withRewards: false))) + VanillaSection(view));
                }
                else if (scope.StartsWith("char:", StringComparison.Ordinal) &&
                         long.TryParse(scope.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                {
                    SendScope(sender, scope, id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 진행도 조회 처리 실패(무시): " + e.Message);
            }
        }

        /// <summary>
        /// Reward columns are included only for the "me" scope, so "char:" views show zeros and
        /// granted -1. When nobody matches, the body is empty.
        /// </summary>
        private static void SendScope(long target, string scope, long playerId, string nameHint = null)
        {
            List<CharData> view = ServerView();
            // 플레이어 ID로 못 찾으면 이름으로 찾는다(기록에서 메운 캐릭터).
            CharData c = view.Find(x => x.Id == playerId) ??
                (nameHint == null ? null : view.Find(x => string.Equals(x.Name, nameHint, StringComparison.OrdinalIgnoreCase)));
            string body = c != null ? string.Join(";", Rows(c, withRewards: scope == "me")) + VanillaSection(new[] { c }) : "";
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpc, scope + "|" + body);
        }

        // 서버에 아직 없는 캐릭 = 뜯어둔 기록에서 메운다(이름 키). 같은 클라라도 서버 행이 우선.
        private static List<CharData> ServerView()
        {
            // Server records are copied first, so filling from RecordStore never changes stored
            // data or the saved file.
            List<CharData> result = new List<CharData>();
            foreach (CharData c in Server.Values) result.Add(CopyOf(c));
            Dictionary<string, CharData> byName = new Dictionary<string, CharData>(StringComparer.OrdinalIgnoreCase);
            // Lookups ignore case. If two records share a name, the one added later is the one
            // found.
            foreach (CharData c in result) byName[c.Name] = c;
            foreach (TierConfig t in Plugin.Tiers ?? new List<TierConfig>())
            {
                foreach (RecordStore.Entry e in RecordStore.ServerGet(t.TierId))
                {
                    string name = Clean(e.Name);
                    // Entries with a blank name or a time of 0 or less are skipped.
                    if (name.Length == 0 || e.Seconds <= 0f) continue;
                    if (!byName.TryGetValue(name, out CharData c)) { c = new CharData { Id = SyntheticId(name), Name = name }; byName[name] = c; result.Add(c); }
                    TierRec rec = c.Tier(t.TierId);
                    // A record entry fills only an empty solo slot, as one clear with the record
                    // time, so real server counts always take precedence.
                    if (rec.Solo == 0 && rec.SoloBest <= 0f) { rec.Solo = 1; rec.SoloBest = e.Seconds; }
                    if (c.Level <= 0 && e.Level > 0) c.Level = e.Level;
                    // Fills the job only when none is known, by mapping the entry's job name to an
                    // id and sanitizing it.
                    if (c.JobId.Length == 0) c.JobId = SafeId(Rift.Util.RiftBoardTexts.JobIdFromName(e.Job));
                }
                foreach (RecordStore.Entry e in RecordStore.ServerGet(RecordStore.DuoKey(t.TierId)))
                {
                    // Duo entries are expected as "A + B"; any other member count is skipped, and
                    // each member gets the pair's time.
                    string[] members = e.Name.Split(new[] { " + " }, StringSplitOptions.None);
                    if (members.Length != 2 || e.Seconds <= 0f) continue;
                    foreach (string member in members)
                    {
                        string name = Clean(member);
                        if (name.Length == 0) continue;
                        if (!byName.TryGetValue(name, out CharData c)) { c = new CharData { Id = SyntheticId(name), Name = name }; byName[name] = c; result.Add(c); }
                        TierRec rec = c.Tier(t.TierId);
                        if (rec.Duo == 0 && rec.DuoBest <= 0f) { rec.Duo = 1; rec.DuoBest = e.Seconds; }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the character fields and every TierRec field; VanillaKills and TotalKills stay at
        /// their defaults. A field added to TierRec must also be added here, or it will be missing
        /// from synced views.
        /// </summary>
        private static CharData CopyOf(CharData c)
        {
            CharData copy = new CharData { Id = c.Id, Name = c.Name, Level = c.Level, EventJoins = c.EventJoins, JobId = c.JobId };
            foreach (KeyValuePair<string, TierRec> kv in c.Tiers)
            {
                TierRec s = kv.Value;
                copy.Tiers[kv.Key] = new TierRec
                {
                    Solo = s.Solo, Duo = s.Duo, Event = s.Event,
                    SoloBest = s.SoloBest, DuoBest = s.DuoBest, EventBest = s.EventBest,
                    FirstClearUnix = s.FirstClearUnix, Coins = s.Coins, SkillPoints = s.SkillPoints, SoloGranted = s.SoloGranted, DuoGranted = s.DuoGranted, BreakUnix = s.BreakUnix,
                    SoloCoins = s.SoloCoins, SoloSkillPoints = s.SoloSkillPoints,
                    DuoCoins = s.DuoCoins, DuoSkillPoints = s.DuoSkillPoints, DuoCards = s.DuoCards,
                    EventCoins = s.EventCoins, EventSkillPoints = s.EventSkillPoints, EventCards = s.EventCards,
                    EventCardHp = s.EventCardHp, EventCardStamina = s.EventCardStamina, EventCardEitr = s.EventCardEitr,
                    DuoCardHp = s.DuoCardHp, DuoCardStamina = s.DuoCardStamina, DuoCardEitr = s.DuoCardEitr
                };
            }
            return copy;
        }

        // 기록만 남은 캐릭터의 고정 키 = 이름 FNV-1a(음수 영역, 서버 ID와 충돌 없음).
        private static long SyntheticId(string name)
        {
            const uint offset = 2166136261u, prime = 16777619u;
            uint hash = offset;
            foreach (char ch in name.ToLowerInvariant()) { unchecked { hash ^= ch; hash *= prime; } }
            // The 32-bit FNV-1a hash of the lower-cased name is masked to 31 bits and mapped into
            // -1..-2147483648; a masked value of 0 gives -1, and 5 gives -6. Names differing only
            // in case get the same id.
            return -(long)(hash & 0x7FFFFFFF) - 1L;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator for the matching float.TryParse in
        /// F.
        /// </summary>
        private static string Num(float v) => v.ToString(CultureInfo.InvariantCulture);

        // 티어마다 한 행. 보상 수치는 withRewards일 때만 싣는다.
        // 이벤트 입장 수가 있거나 티어 기록이 없는 캐릭터는 #event 행을 따로 싣는다.
        private static IEnumerable<string> Rows(CharData c, bool withRewards)
        {
            string id = c.Id.ToString(CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, TierRec> kv in c.Tiers)
            {
                TierRec r = kv.Value;
                // Columns (0-based) as ParseRow reads them: 0 id, 1 name, 2 tier, 3-5 clears, 6-8
                // best times, 9 first clear, 10 level, 11-12 reward totals, 13 job, 14-15 granted,
                // 16 break time, 17-30 per-mode rewards and card stats. Without rewards, those
                // columns are sent as 0, and granted as -1.
                yield return string.Join("|", id, Clean(c.Name), kv.Key,
                    r.Solo, r.Duo, r.Event,
                    Num(r.SoloBest), Num(r.DuoBest), Num(r.EventBest),
                    r.FirstClearUnix, c.Level,
                    withRewards ? r.Coins : 0, withRewards ? r.SkillPoints : 0, SafeId(c.JobId),
                    withRewards ? r.SoloGranted : -1, withRewards ? r.DuoGranted : -1, r.BreakUnix,
                    withRewards ? r.SoloCoins : 0, withRewards ? r.SoloSkillPoints : 0,
                    withRewards ? r.DuoCoins : 0, withRewards ? r.DuoSkillPoints : 0, withRewards ? r.DuoCards : 0,
                    withRewards ? r.EventCoins : 0, withRewards ? r.EventSkillPoints : 0, withRewards ? r.EventCards : 0,
                    withRewards ? Num(r.EventCardHp) : "0", withRewards ? Num(r.EventCardStamina) : "0", withRewards ? Num(r.EventCardEitr) : "0",
                    withRewards ? Num(r.DuoCardHp) : "0", withRewards ? Num(r.DuoCardStamina) : "0", withRewards ? Num(r.DuoCardEitr) : "0");
            }

            // A character with no tiers still gets this row, so it survives a save and reload,
            // with its level in column 10 and job in column 13.
            if (c.EventJoins > 0 || c.Tiers.Count == 0)
                yield return string.Join("|", id, Clean(c.Name), EventTierKey, c.EventJoins, 0, 0, 0, 0, 0, 0,
                    c.Level, 0, 0, SafeId(c.JobId));
        }

        private static List<CharData> ParseChars(string payload)
        {
            Dictionary<long, CharData> byId = new Dictionary<long, CharData>();
            // Rows are separated by ';' and merged by id, so several tier rows for one character
            // form one record; the list order follows the dictionary.
            foreach (string row in payload.Split(';')) if (row.Length > 0) ParseRow(row, byId);
            return byId.Values.ToList();
        }

        private static void ParseRow(string line, Dictionary<long, CharData> into)
        {
            string[] f = line.Split('|');
            // Rows with fewer than 4 columns or a non-numeric id are ignored.
            if (f.Length < 4 || !long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) return;
            if (!into.TryGetValue(id, out CharData c)) into[id] = c = new CharData { Id = id };
            // Name and job are overwritten by each row for the same id, while level keeps the
            // larger value.
            c.Name = f[1];
            // 레벨은 더 큰 값을 채택한다(행 순서 무관).
            c.Level = Math.Max(c.Level, I(f, 10));
            if (f.Length > 13 && f[13].Length > 0) c.JobId = SafeId(f[13]);
            if (f[2] == EventTierKey)
            { // #event 행은 입장 수만 싣는다
                c.EventJoins = I(f, 3);
                return;
            }
            // Missing trailing columns read as 0, or -1 for granted, through the helpers below, so
            // shorter rows from older writers still load.
            TierRec rec = c.Tier(f[2]);
            rec.Solo = I(f, 3); rec.Duo = I(f, 4); rec.Event = I(f, 5);
            rec.SoloBest = F(f, 6); rec.DuoBest = F(f, 7); rec.EventBest = F(f, 8);
            rec.FirstClearUnix = L(f, 9);
            rec.Coins = I(f, 11); rec.SkillPoints = I(f, 12);
            rec.SoloGranted = G(f, 14); rec.DuoGranted = G(f, 15);
            rec.BreakUnix = L(f, 16);
            rec.SoloCoins = I(f, 17); rec.SoloSkillPoints = I(f, 18);
            rec.DuoCoins = I(f, 19); rec.DuoSkillPoints = I(f, 20); rec.DuoCards = I(f, 21);
            rec.EventCoins = I(f, 22); rec.EventSkillPoints = I(f, 23); rec.EventCards = I(f, 24);
            rec.EventCardHp = F(f, 25); rec.EventCardStamina = F(f, 26); rec.EventCardEitr = F(f, 27);
            rec.DuoCardHp = F(f, 28); rec.DuoCardStamina = F(f, 29); rec.DuoCardEitr = F(f, 30);
            // BreakUnix 칸이 없던 예전 행은 클리어가 있으면 첫 클리어 시각으로 채운다.
            if (f.Length <= 16 && rec.BreakUnix == 0L && (rec.Solo > 0 || rec.Duo > 0))
                rec.BreakUnix = rec.FirstClearUnix > 0L ? rec.FirstClearUnix : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Reads column i as an int; a missing or unparsable column gives 0.
        /// </summary>
        private static int I(string[] f, int i) =>
            i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        /// <summary>
        /// Like I, but a missing, unparsable or negative value gives -1, the "unknown" marker for
        /// granted amounts.
        /// </summary>
        private static int G(string[] f, int i) =>
            i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 0 ? v : -1;

        /// <summary>
        /// Reads column i as a long Unix time; a missing or unparsable column gives 0.
        /// </summary>
        private static long L(string[] f, int i) =>
            i < f.Length && long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L;

        /// <summary>
        /// Parses with the invariant culture to match Num; a missing or unparsable column gives 0.
        /// </summary>
        private static float F(string[] f, int i) =>
            i < f.Length && float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

        /// <summary>
        /// Counters for one character in one tier. Coins and SkillPoints sum all modes, and the
        /// Solo/Duo/Event fields split the same amounts by mode. A best time of 0 means none yet,
        /// and BreakUnix 0 means not broken.
        /// </summary>
        internal class TierRec
        {
            public int Solo, Duo, Event;
            public float SoloBest, DuoBest, EventBest;
            public long FirstClearUnix;
            public int Coins, SkillPoints;
            public int SoloCoins, SoloSkillPoints, DuoCoins, DuoSkillPoints, DuoCards, EventCoins, EventSkillPoints, EventCards;
            public float EventCardHp, EventCardStamina, EventCardEitr, DuoCardHp, DuoCardStamina, DuoCardEitr;
            // 지급량 기록(-1 = 미확인).
            public int SoloGranted = -1;
            public int DuoGranted = -1;
            public long BreakUnix;
            /// <summary>
            /// Any mode other than duo or event reads the solo values.
            /// </summary>
            internal int Clears(string mode) => mode == "duo" ? Duo : mode == "event" ? Event : Solo;
            internal float Best(string mode) => mode == "duo" ? DuoBest : mode == "event" ? EventBest : SoloBest;
        }

        /// <summary>
        /// Id is the resolved player id for server records, or a negative synthetic id for
        /// characters filled only from records.
        /// </summary>
        internal class CharData
        {
            public long Id;
            public int Level;
            public int EventJoins;
            public int TotalKills;
            public string Name = "";
            public string JobId = "";
            public List<string> VanillaKills = new List<string>();
            /// <summary>
            /// Keyed by tier id; Tier creates an empty entry on first access, so merely reading
            /// through Tier adds a row to later output.
            /// </summary>
            public readonly Dictionary<string, TierRec> Tiers = new Dictionary<string, TierRec>();
            internal TierRec Tier(string tierId)
            {
                if (!Tiers.TryGetValue(tierId, out TierRec r)) Tiers[tierId] = r = new TierRec();
                return r;
            }
        }
    }
}
