/*
 * Parses one slot-table JSON and any number of room-template JSON texts into a single
 * DungeonGenData, then checks them against each other before handing the object out. TryLoad
 * hashes the normalized input bytes, reads every template file into the shared Templates
 * dictionary, then reads the slot table: tuning, shuffle list, slots sorted by order, and gap
 * pools. Every reader appends messages to one error list instead of stopping at the first problem.
 * CrossCheck runs only when reading produced no errors, because it builds Beats and relies on
 * complete slots and templates. ValidTrapOrders caches its permutations in _validOrders, so later
 * calls return whatever the first call computed.
 */
using System.Collections.Generic;
using Rift.Config;

namespace Rift.Dungeon.Gen
{
    /// <summary>슬롯 표(slots.json)와 템플릿 세트 로드·검증.</summary>
    internal sealed class DungeonGenData
    {
        /// <summary>
        /// Holds both main-path and branch slots; a slot is on the main path when BranchOf is
        /// empty. After ReadSlots the list is sorted by Order, then by ordinal Id, and every lookup
        /// here relies on that order.
        /// </summary>
        internal readonly List<SlotDef> Slots = new List<SlotDef>();
        /// <summary>
        /// Keyed by template id and merged across all template files; when an id repeats, the first
        /// template is kept and the repeat is reported.
        /// </summary>
        internal readonly Dictionary<string, RoomTemplate> Templates = new Dictionary<string, RoomTemplate>();
        /// <summary>
        /// Filled only inside CrossCheck, grouped by each template's non-empty BeatKind, with each
        /// list sorted by ordinal Id so its order does not depend on dictionary enumeration.
        /// </summary>
        internal readonly Dictionary<string, List<RoomTemplate>> Beats = new Dictionary<string, List<RoomTemplate>>();
        /// <summary>
        /// Maps a gap value to the beat kinds allowed for it. Every gap listed in one pool shares
        /// that pool's single list instance, and a later pool naming the same gap replaces the
        /// earlier mapping.
        /// </summary>
        internal readonly Dictionary<int, List<string>> GapPools = new Dictionary<int, List<string>>();
        /// <summary>
        /// Defaults 0..99 until ReadSlots replaces both bounds from segmentDifficulty.
        /// </summary>
        internal int SegDifficultyMin;
        internal int SegDifficultyMax = 99;
        /// <summary>
        /// Keeps the JSON order of shuffle ids; the permutation search treats these positions as
        /// indices.
        /// </summary>
        internal readonly List<string> ShuffleSlots = new List<string>();
        /// <summary>
        /// Starts from TrapTuning's defaults; ReadTuning overwrites only the keys present in
        /// slots.json.
        /// </summary>
        internal TrapTuning TrapTuning = new TrapTuning();
        private List<string[]> _validOrders;   // 첫 등장 규칙을 지키는 함정 슬롯 순서들(최초 1회 계산)
        internal uint TplHash;                 // slots.json + 템플릿 JSON 텍스트의 FNV-1a 32 (레이아웃 해시의 구조 입력)

        /// <summary>
        /// Both main sockets of a trap room must be exactly this wide in CheckSockets.
        /// </summary>
        internal const int SocketWidth = 10;
        /// <summary>
        /// An east exit must sit at offset D - 6; for a room with D = 32 that is offset 26.
        /// </summary>
        internal const int TurnExitInset = 6;
        /// <summary>
        /// Together with BigRoomInOffset, lets a room at least 40 wide with an east exit place its
        /// south entrance at offset 10 instead of the centre.
        /// </summary>
        private const int BigRoomW = 40;
        private const int BigRoomInOffset = 10;

        /// <summary>
        /// Formats the hash as eight lowercase hex digits with leading zeros, so 0x1A2B becomes
        /// "00001a2b".
        /// </summary>
        internal string TplHashText { get { return TplHash.ToString("x8"); } }

        // ---- 편의 조회 ---------------------------------------------------------

        /// <summary>주 경로 슬롯(order 오름차순).</summary>
        internal List<SlotDef> MainSlots()
        {
            // Keeps the order of Slots, so the result is ascending by order only once ReadSlots
            // has sorted the list.
            List<SlotDef> r = new List<SlotDef>();
            foreach (SlotDef s in Slots)
                if (s.BranchOf.Length == 0) r.Add(s);
            return r;
        }

        /// <summary>샛길이 달린 첫 슬롯. 없으면 null.</summary>
        internal SlotDef BranchSlot()
        {
            // Returns the lowest-ordered slot that has a leverBranch, because Slots is sorted.
            foreach (SlotDef s in Slots)
                if (s.Branch != null) return s;
            return null;
        }

        internal SlotDef FindSlot(string id)
        {
            foreach (SlotDef s in Slots)
                if (s.Id == id) return s;
            return null;
        }

        /// <summary>템플릿의 주 경로 출구 개구부 — "out"(일반 3x3 등), 없으면 "exitB"(E5 양갈래의 주 경로) 순.
        /// 둘 다 없으면 null(샛길 방 등 막다른 템플릿).</summary>
        internal static TplOpening MainOutOf(RoomTemplate t)
        {
            // The ?? operator gives "out" priority; "exitB" is consulted only when the template
            // has no "out" opening.
            return t.Find("out") ?? t.Find("exitB");
        }

        // ---- JSON 로드 ---------------------------------------------------------

        private static bool Int(object v, out int result)
        {
            // Accepts only a double that is a whole number with magnitude at most 100000, so 3.0
            // gives 3 while 3.5, a string "3" or 200000 fail. The bound also keeps the cast inside
            // int range.
            result = 0;
            if (!(v is double d) || d != System.Math.Floor(d) || System.Math.Abs(d) > 100000d) return false;
            result = (int)d;
            return true;
        }

        private static bool Pos(object v, out int x, out int z)
        {
            x = z = 0;
            // Succeeds only for a list of exactly two integers, so [12, 8] gives x = 12 and z = 8;
            // callers ignore x and z when it returns false.
            var l = v as List<object>;
            return l != null && l.Count == 2 && Int(l[0], out x) && Int(l[1], out z);
        }

        private static bool RoomTypeOf(string s, out RoomType t)
        {
            // An unknown kind string yields false with Safe as a placeholder, and each caller
            // turns that false into an error message.
            switch (s)
            {
                case "safe": t = RoomType.Safe; return true;
                case "combat": t = RoomType.Combat; return true;
                case "trap": t = RoomType.Trap; return true;
                case "puzzle": t = RoomType.Puzzle; return true;
                case "hub": t = RoomType.Hub; return true;
                case "boss_wait": t = RoomType.BossWait; return true;
                default: t = RoomType.Safe; return false;
            }
        }

        /// <summary>슬롯 표 1개와 템플릿 세트 N개(여러 파일 병합)를 읽고 교차 검증.
        /// 레이아웃 해시는 모든 입력 JSON의 정규화 바이트를 이어 붙인 FNV-1a 32다
        /// (슬롯/템플릿 중 하나만 바꿔도 해시가 바뀜).</summary>
        internal static bool TryLoad(string slotsJson, IList<string> templateJsons, out DungeonGenData data, out string error)
        {
            // data stays null on every failure path; it is assigned only after all checks pass.
            data = null;
            var errors = new List<string>();
            var d = new DungeonGenData();
            try
            {
                // The hash is taken from the raw inputs before any parsing: slot table first, then
                // template files in list order. Reordering the template files therefore changes
                // the hash even when their contents are the same.
                var bytes = new List<byte>(DungeonRng.NormalizedBytes(slotsJson));
                foreach (string tj in templateJsons) bytes.AddRange(DungeonRng.NormalizedBytes(tj));
                d.TplHash = DungeonRng.Fnv1a32(bytes.ToArray());
                // Templates are read before slots, and every file merges into the same Templates
                // dictionary.
                foreach (string tj in templateJsons) d.ReadTemplates(tj, errors);
                d.ReadSlots(slotsJson, errors);
            }
            catch (System.Exception e) when (e is System.FormatException || e is System.IndexOutOfRangeException || e is System.ArgumentOutOfRangeException || e is System.OverflowException)
            {
                error = "JSON 파싱 실패: " + e.Message;
                return false;
            }
            // Cross-checking is skipped when reading already failed, since it indexes templates by
            // candidate id and builds Beats from possibly incomplete objects.
            if (errors.Count == 0) d.CrossCheck(errors);
            if (errors.Count > 0)
            {
                error = string.Join("\n", errors);
                return false;
            }
            data = d;
            error = null;
            return true;
        }

        private void ReadSlots(string json, List<string> errors)
        {
            Dictionary<string, object> root = RiftJson.Parse(json) as Dictionary<string, object>;
            if (root == null) { errors.Add("슬롯 표: 최상위가 JSON 객체가 아님"); return; }
            // A missing formatVersion reads as -1 and is reported, but reading continues so that
            // later problems are collected in the same pass.
            if (RiftJson.GetInt(root, "formatVersion", -1) != 1) errors.Add("슬롯 표: 지원하지 않는 formatVersion");
            Dictionary<string, object> sd = RiftJson.GetObj(root, "segmentDifficulty");
            SegDifficultyMin = RiftJson.GetInt(sd, "min", 0);
            SegDifficultyMax = RiftJson.GetInt(sd, "max", 99);
            // Tuning and the shuffle list are read before the slots; the shuffle ids are checked
            // against the slots only later, in CheckShuffle.
            ReadTuning(root, errors);
            ReadShuffle(root, errors);
            int n = 0;
            foreach (object o in RiftJson.GetArr(root, "slots"))
            {
                // The label uses the index before the increment, so the first entry is reported as
                // slots[0].
                string where = string.Format("slots[{0}]", n++);
                if (!(o is Dictionary<string, object> s)) { errors.Add(where + " 항목이 객체가 아님"); continue; }
                var spec = new SlotDef
                {
                    Id = RiftJson.GetStr(s, "id", ""),
                    Gate = RiftJson.GetBool(s, "gate", false),
                    BranchOf = RiftJson.GetStr(s, "branchOf", ""),
                };
                // A missing or non-integer order is reported, and Order is left at 0.
                if (!s.ContainsKey("order") || !Int(s["order"], out spec.Order))
                    errors.Add(where + " order는 정수여야 함");
                if (!RoomTypeOf(RiftJson.GetStr(s, "kind", ""), out spec.Type))
                    errors.Add(where + "(" + spec.Id + ") 알 수 없는 kind");
                // Non-string candidate entries are dropped without an error.
                foreach (object c in RiftJson.GetArr(s, "candidates"))
                    if (c is string cs) spec.Candidates.Add(cs);
                // ReadBranch receives the spec with BranchOf already set, because it checks that
                // field.
                if (s.ContainsKey("leverBranch"))
                    spec.Branch = ReadBranch(RiftJson.GetObj(s, "leverBranch"), spec, errors, where);
                // A slot with an empty id is still added; the load fails anyway because an error
                // was recorded.
                if (spec.Id.Length == 0) errors.Add(where + " id가 비어 있음");
                Slots.Add(spec);
            }
            // Ties on Order are broken by ordinal id, so the slot sequence is deterministic for
            // equal orders.
            Slots.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Id, b.Id));
            foreach (object o in RiftJson.GetArr(root, "gapPools"))
            {
                // Non-object gap-pool entries are skipped without an error.
                if (!(o is Dictionary<string, object> p)) continue;
                List<string> kinds = new List<string>();
                foreach (object k in RiftJson.GetArr(p, "kinds"))
                    if (k is string ks) kinds.Add(ks);
                foreach (object g in RiftJson.GetArr(p, "gaps"))
                {
                    if (!Int(g, out int gap)) { errors.Add("gapPools.gaps는 정수여야 함"); continue; }
                    // Every gap in this pool maps to the same kinds list, and a later pool listing
                    // the same gap overwrites it.
                    GapPools[gap] = kinds;
                }
            }
        }

        private static bool Range(Dictionary<string, object> o, string key, string at, List<string> errors,
                                  out int a, out int b)
        {
            a = b = 0;
            // Accepts a [min, max] pair with min <= max, so [3, 5] gives a = 3 and b = 5, while
            // [5, 3] or a missing key is reported.
            if (o.ContainsKey(key) && Pos(o[key], out a, out b) && a <= b) return true;
            errors.Add(at + ": leverBranch." + key + "는 [최소,최대] 정수여야 함");
            return false;
        }

        /// <summary>슬롯 표의 leverBranch: 가지(샛길) 비트 + 레버 방 + 포탈 조건.</summary>
        private static BranchSpec ReadBranch(Dictionary<string, object> o, SlotDef slot, List<string> errors, string at)
        {
            // Extends the location label with the slot id, for example "slots[4](s5)", so every
            // branch message names both position and id.
            at = at + "(" + slot.Id + ")";
            // When the keys are absent, opening defaults to "side", width to 10, separation to 4
            // and leverPortalMin to 0.
            BranchSpec b = new BranchSpec
            {
                Opening = RiftJson.GetStr(o, "opening", "side"),
                Width = RiftJson.GetInt(o, "width", 10),
                Separation = RiftJson.GetInt(o, "separation", 4),
                LeverPortalMin = RiftJson.GetInt(o, "leverPortalMin", 0),
            };
            // Only a slot that itself names a branchOf parent may carry leverBranch.
            if (slot.BranchOf.Length == 0) errors.Add(at + ": leverBranch는 branchOf 슬롯에만 둘 수 있음");
            Range(o, "length", at, errors, out b.LenMin, out b.LenMax);
            Range(o, "target", at, errors, out b.TargetMin, out b.TargetMax);
            Range(o, "rooms", at, errors, out b.RoomsMin, out b.RoomsMax);
            Range(o, "rest", at, errors, out b.RestMin, out b.RestMax);
            Range(o, "monster", at, errors, out b.MonsterMin, out b.MonsterMax);
            Range(o, "turn", at, errors, out b.TurnMin, out b.TurnMax);
            Range(o, "trapAnchors", at, errors, out b.AnchorsMin, out b.AnchorsMax);
            b.TrapMin = RiftJson.GetInt(o, "trapMin", 0);
            Dictionary<string, object> ki = RiftJson.GetObj(o, "kinds");
            b.KindTrap = RiftJson.GetStr(ki, "trap", "");
            b.KindTurn = RiftJson.GetStr(ki, "turn", "");
            b.KindRest = RiftJson.GetStr(ki, "rest", "");
            b.KindMonster = RiftJson.GetStr(ki, "monster", "");
            if (b.KindTrap.Length == 0 || b.KindTurn.Length == 0 || b.KindRest.Length == 0 || b.KindMonster.Length == 0)
                errors.Add(at + ": leverBranch.kinds에 trap/turn/rest/monster가 모두 필요");
            Dictionary<string, object> al = RiftJson.GetObj(o, "afterLever");
            b.AfterRoomsMin = RiftJson.GetInt(al, "roomsMin", 1);
            b.PctMin = RiftJson.GetInt(al, "pctMin", 0);
            b.PctMax = RiftJson.GetInt(al, "pctMax", 100);
            b.ForceLever = RiftJson.GetBool(al, "forceLever", false);
            // length must start above zero, and target must fit inside it. With length [4, 8], a
            // target of [5, 7] passes, but [3, 7] fails because 3 < 4.
            if (b.LenMin <= 0 || b.TargetMin < b.LenMin || b.TargetMax > b.LenMax)
                errors.Add(at + ": leverBranch.target은 length 안이어야 함");
            // The minimum room count must hold the minimum rest rooms plus trapMin. With rest min
            // 1 and trapMin 2, rooms min must be at least 3.
            if (b.RoomsMin < 1 || b.RestMin < 0 || b.TrapMin < 0 || b.RoomsMin < b.RestMin + b.TrapMin)
                errors.Add(at + ": leverBranch.rooms가 rest/trapMin을 담지 못함");
            if (b.PctMin < 0 || b.PctMax > 100 || b.PctMin > b.PctMax) errors.Add(at + ": leverBranch.afterLever pct는 0..100, min <= max");
            // Width must be even and at least 8, so 10 passes and 9 fails; separation only has to
            // be non-negative.
            if (b.Width < 8 || (b.Width & 1) != 0 || b.Separation < 0) errors.Add(at + ": leverBranch.width는 8 이상 짝수, separation은 0 이상");
            return b;
        }

        private void ReadTemplates(string json, List<string> errors)
        {
            Dictionary<string, object> root = RiftJson.Parse(json) as Dictionary<string, object>;
            if (root == null) { errors.Add("템플릿 파일: 최상위가 JSON 객체가 아님"); return; }
            if (RiftJson.GetInt(root, "formatVersion", -1) != 1) errors.Add("템플릿 파일: 지원하지 않는 formatVersion");
            foreach (object o in RiftJson.GetArr(root, "templates"))
            {
                // Non-object entries are reported and skipped, and the remaining templates are
                // still read.
                if (!(o is Dictionary<string, object> t)) { errors.Add("templates 항목이 객체가 아님"); continue; }
                RoomTemplate tpl = ReadTemplate(t, errors);
                if (tpl == null) continue;
                // On a duplicate id the first template stays in the dictionary and the repeat is
                // only reported.
                if (Templates.ContainsKey(tpl.Id)) errors.Add("템플릿 id 중복: " + tpl.Id);
                else Templates[tpl.Id] = tpl;
            }
        }

        private static RoomTemplate ReadTemplate(Dictionary<string, object> t, List<string> errors)
        {
            var tpl = new RoomTemplate { Id = RiftJson.GetStr(t, "id", ""), BeatKind = RiftJson.GetStr(t, "beatKind", "") };
            string at = "템플릿 " + tpl.Id;
            // A template without an id is not stored at all; the caller skips a null result.
            if (tpl.Id.Length == 0) { errors.Add("id가 비어 있는 템플릿이 있음"); return null; }
            foreach (object k in RiftJson.GetArr(t, "slotKinds"))
                if (k is string ks) tpl.SlotKinds.Add(ks);
            if (!RoomTypeOf(RiftJson.GetStr(t, "type", ""), out tpl.Type)) errors.Add(at + ": 알 수 없는 type");
            // Both size dimensions must be integers of at least 4, given as [w, d].
            if (!t.ContainsKey("size") || !Pos(t["size"], out tpl.W, out tpl.D) || tpl.W < 4 || tpl.D < 4) errors.Add(at + ": size는 [w,d] 정수 4 이상");
            if (!t.ContainsKey("height") || !Int(t["height"], out tpl.Height) || tpl.Height < 3) errors.Add(at + ": height는 3 이상 정수");
            tpl.AllowMirror = RiftJson.GetBool(t, "allowMirror", false);
            // allowRotate is a four-bit mask; a missing or non-integer value falls back to 15,
            // which allows every rotation.
            tpl.AllowRotate = t.ContainsKey("allowRotate") && Int(t["allowRotate"], out int ar) ? ar : 15;
            if (tpl.AllowRotate < 1 || tpl.AllowRotate > 15) errors.Add(at + ": allowRotate는 1..15 비트마스크");
            tpl.Difficulty = RiftJson.GetInt(t, "difficulty", 0);
            if (t.ContainsKey("introZone"))
            {
                var iz = t["introZone"] as List<object>;
                // Needs four integers [x0, z0, x1, z1] with x1 > x0 and z1 > z0, such as [3, 0,
                // 13, 6]; the room-bounds test comes later, once the size is known.
                if (iz != null && iz.Count == 4 && Int(iz[0], out int ax) && Int(iz[1], out int az) &&
                    Int(iz[2], out int bx) && Int(iz[3], out int bz) && bx > ax && bz > az)
                {
                    tpl.HasIntro = true;
                    tpl.Intro = new IRect(ax, az, bx, bz);
                }
                else errors.Add(at + ": introZone은 [x0,z0,x1,z1] 정수");
            }
            if (errors.Count > 0) return tpl;   // 이후 검사는 기본 필드가 맞아야 의미가 있다
            // 개구부
            int oi = 0;
            foreach (object o in RiftJson.GetArr(t, "openings"))
            {
                Dictionary<string, object> op = o as Dictionary<string, object>;
                var opn = new TplOpening
                {
                    Id = RiftJson.GetStr(op, "id", ""), Role = RiftJson.GetStr(op, "role", ""),
                };
                // A non-object entry or a side that GDir.TryParse rejects is reported and skipped.
                // oi advances for every entry, so messages name the entry's real array index.
                if (op == null || !GDir.TryParse(RiftJson.GetStr(op, "side", ""), out opn.Side))
                { errors.Add(string.Format("{0}: openings[{1}] side가 N/E/S/W가 아님", at, oi)); oi++; continue; }
                if (!op.ContainsKey("offset") || !Int(op["offset"], out opn.Offset) || !op.ContainsKey("width") || !Int(op["width"], out opn.Width))
                { errors.Add(string.Format("{0}: openings[{1}] offset/width는 정수", at, oi)); oi++; continue; }
                oi++;
                // Openings on N or S run along the width W, and openings on E or W run along the
                // depth D.
                int sideLen = (opn.Side == GDir.N || opn.Side == GDir.S) ? tpl.W : tpl.D;
                // Width must be even and at least 4, and the span offset ± width/2 must stay
                // within [1, sideLen - 1]. With W = 20 and width 10, offset 10 gives 5..15 and
                // passes; offset 5 gives 0..10 and fails.
                if (opn.Width < 4 || (opn.Width & 1) != 0) errors.Add(at + ": 개구부 " + opn.Id + " width는 4 이상 짝수");
                else if (opn.Offset - opn.Width / 2 < 1 || opn.Offset + opn.Width / 2 > sideLen - 1)
                    errors.Add(at + ": 개구부 " + opn.Id + "가 변 안쪽 1m 여유를 벗어남");
                if (opn.Role != "in" && opn.Role != "out" && opn.Role != "side" && opn.Role != "exitA" && opn.Role != "exitB")
                    errors.Add(at + ": 개구부 " + opn.Id + " 알 수 없는 role '" + opn.Role + "'");
                // On the same side, two centres must be at least half the summed widths plus 2
                // apart. Widths 4 and 6 need a distance of 7, so centres 6 apart are reported.
                foreach (TplOpening prev in tpl.Openings)
                    if (prev.Side == opn.Side && System.Math.Abs(prev.Offset - opn.Offset) < (prev.Width + opn.Width) / 2 + 2)
                        errors.Add(at + ": 개구부 " + opn.Id + "와 " + prev.Id + "가 겹침/너무 가까움");
                tpl.Openings.Add(opn);
            }
            // 앵커
            ReadAnchors(RiftJson.GetObj(t, "anchors"), tpl, errors, at);
            // 함정 지형·구조
            ReadTraps(t, tpl, errors, at);
            // The intro zone must lie within [0, W] × [0, D] of the room.
            if (tpl.HasIntro && (tpl.Intro.X0 < 0 || tpl.Intro.Z0 < 0 || tpl.Intro.X1 > tpl.W || tpl.Intro.Z1 > tpl.D))
                errors.Add(at + ": introZone이 방 밖");
            return tpl;
        }

        private static void ReadAnchors(Dictionary<string, object> a, RoomTemplate tpl, List<string> errors, string at)
        {
            // Each list gets a fixed Kind string that later code uses to tell anchor groups apart.
            ReadAnchorList(a, "traps", "trap", tpl, errors, at);
            ReadAnchorList(a, "monsters", "monster", tpl, errors, at);
            ReadAnchorList(a, "switches", "switch", tpl, errors, at);
            ReadAnchorList(a, "runestones", "runestone", tpl, errors, at);
            ReadAnchorList(a, "healZones", "heal", tpl, errors, at);
            ReadAnchorList(a, "markers", "marker", tpl, errors, at);
            Dictionary<string, object> lev = RiftJson.GetObj(a, "lever");
            // An empty lever object means the template has no lever; a lever present without a
            // valid pos is reported.
            if (lev.Count > 0)
            {
                if (lev.ContainsKey("pos") && Pos(lev["pos"], out int x, out int z))
                    AddAnchor(tpl, new TplAnchor { Kind = "lever", Id = "lever", Type = "lever", X = x, Z = z }, errors, at);
                else errors.Add(at + ": lever.pos는 [x,z] 정수");
            }
        }

        private static void ReadAnchorList(Dictionary<string, object> a, string key, string kind,
                                           RoomTemplate tpl, List<string> errors, string at)
        {
            foreach (object o in RiftJson.GetArr(a, key))
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                var an = new TplAnchor
                {
                    Kind = kind, Id = RiftJson.GetStr(d, "id", ""),
                    Type = kind == "monster" ? RiftJson.GetStr(d, "role", "melee") : RiftJson.GetStr(d, "type", kind),
                };
                if (d == null || !d.ContainsKey("pos") || !Pos(d["pos"], out an.X, out an.Z))
                { errors.Add(at + ": " + key + " 항목의 pos는 [x,z] 정수"); continue; }
                // dir is optional, but when present it must parse as N/E/S/W, or the anchor is
                // dropped.
                if (d.ContainsKey("dir") && !GDir.TryParse(RiftJson.GetStr(d, "dir", ""), out an.Dir))
                { errors.Add(at + ": " + key + " 항목의 dir가 N/E/S/W가 아님"); continue; }
                an.Phase = RiftJson.GetStr(d, "phase", "both");
                if (!TplAnchor.IsPhase(an.Phase))
                { errors.Add(at + ": " + key + " 항목의 phase가 both/before/after가 아님: " + an.Phase); continue; }
                an.Ambush = RiftJson.GetBool(d, "ambush", false);
                AddAnchor(tpl, an, errors, at);
            }
        }

        private static void AddAnchor(RoomTemplate tpl, TplAnchor an, List<string> errors, string at)
        {
            // Bounds are inclusive, so an anchor exactly on the wall line x = W or z = D is still
            // accepted.
            if (an.X < 0 || an.Z < 0 || an.X > tpl.W || an.Z > tpl.D)
                errors.Add(at + ": 앵커 " + an.Id + "가 방 밖");
            else tpl.Anchors.Add(an);
        }

        // ---- 교차 검증 ---------------------------------------------------------

        private void CrossCheck(List<string> errors)
        {
            var ids = new HashSet<string>();
            // Because Slots is sorted, this ends at the order of the last main slot, which is
            // treated as the boss slot.
            int lastMainOrder = -1;
            foreach (SlotDef s in Slots)
                if (s.BranchOf.Length == 0) lastMainOrder = s.Order;
            foreach (SlotDef s in Slots)
            {
                // HashSet.Add returns false on a repeat, so each extra copy of an id is reported
                // once.
                if (!ids.Add(s.Id)) errors.Add("슬롯 id 중복: " + s.Id);
                if (s.BranchOf.Length > 0 && FindSlot(s.BranchOf) == null) errors.Add("슬롯 " + s.Id + ": branchOf '" + s.BranchOf + "'가 없음");
                if (s.Candidates.Count == 0) errors.Add("슬롯 " + s.Id + ": 후보 템플릿이 없음");
                foreach (string cid in s.Candidates)
                {
                    if (!Templates.TryGetValue(cid, out RoomTemplate tpl)) { errors.Add("슬롯 " + s.Id + ": 후보 템플릿 '" + cid + "'가 없음"); continue; }
                    if (!tpl.SlotKinds.Contains(s.Id)) errors.Add("슬롯 " + s.Id + ": 템플릿 " + cid + "의 slotKinds에 이 슬롯이 없음");
                    if (tpl.Type != s.Type) errors.Add("슬롯 " + s.Id + ": 템플릿 " + cid + "의 type이 슬롯 kind와 다름");
                    // Any slot sharing the smallest order counts as first and is exempt from
                    // needing an "in" opening.
                    bool isFirst = s.Order == Slots[0].Order;
                    bool isBoss = s.Order == lastMainOrder;
                    bool isSidepath = s.BranchOf.Length > 0;
                    if (!isFirst && tpl.Find("in") == null) errors.Add("슬롯 " + s.Id + ": 템플릿 " + cid + "에 in 개구부가 없음");
                    // 보스(주 경로 마지막) 슬롯은 출구가 없어도 된다.
                    if (!isBoss && !isSidepath && MainOutOf(tpl) == null) errors.Add("슬롯 " + s.Id + ": 템플릿 " + cid + "에 out/exitB 개구부가 없음");
                    // A branch-room template must be a dead end: neither "out" nor "exitB" is
                    // allowed.
                    if (isSidepath && MainOutOf(tpl) != null) errors.Add("슬롯 " + s.Id + ": 샛길 방 템플릿 " + cid + "에 out이 있음");
                }
            }
            foreach (RoomTemplate tpl in Templates.Values)
            {
                if (tpl.BeatKind.Length == 0) continue;
                if (tpl.Find("in") == null) errors.Add("비트 템플릿 " + tpl.Id + ": in 개구부가 없음");
                // Reward beats are exempt from needing "out", while every beat template needs
                // "in".
                if (tpl.BeatKind != "reward" && tpl.Find("out") == null) errors.Add("비트 템플릿 " + tpl.Id + ": out 개구부가 없음");
                List<RoomTemplate> list;
                if (!Beats.TryGetValue(tpl.BeatKind, out list))
                    Beats[tpl.BeatKind] = list = new List<RoomTemplate>();
                list.Add(tpl);
            }
            foreach (List<RoomTemplate> l in Beats.Values) l.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            if (!Beats.ContainsKey("rest")) errors.Add("rest 비트 템플릿이 하나도 없음");
            if (!Beats.ContainsKey("reward")) errors.Add("reward 비트 템플릿이 하나도 없음");
            // "reward" is exempt here because its presence in Beats was already required just
            // above.
            foreach (KeyValuePair<int, List<string>> g in GapPools)
                foreach (string k in g.Value)
                    if (k != "reward" && !Beats.ContainsKey(k)) errors.Add("gapPools: 비트 종류 '" + k + "'의 템플릿이 없음");
            // These checks run after Beats is filled, because they look up beat kinds in it.
            CrossCheckBranch(errors);
            CheckTraps(errors);    // 함정 재료 검사
            CheckSockets(errors);
            CheckShuffle(errors);  // 셔플 슬롯 표 + 유효 순열 존재 검사
        }

        /// <summary>샛길+레버 슬롯의 JSON-템플릿 교차 검사.</summary>
        private void CrossCheckBranch(List<string> errors)
        {
            var referenced = new HashSet<string>();   // phase-aware 앵커가 허용되는 템플릿(가지 비트 + 레버 템플릿) id
            foreach (SlotDef s in Slots)
            {
                BranchSpec b = s.Branch;
                if (b == null) continue;
                foreach (string cid in s.Candidates) referenced.Add(cid);   // 레버 슬롯 후보도 phase-aware 앵커 허용 집합에 든다
                // All four kind strings are non-empty at this point: ReadBranch reports empty
                // ones, and any read error keeps CrossCheck from running.
                foreach (string kind in new[] { b.KindTrap, b.KindTurn, b.KindRest, b.KindMonster })
                {
                    if (!Beats.TryGetValue(kind, out List<RoomTemplate> list))
                    { errors.Add("슬롯 " + s.Id + ": leverBranch 비트 종류 '" + kind + "'의 템플릿이 없음"); continue; }
                    foreach (RoomTemplate tpl in list)
                    {
                        referenced.Add(tpl.Id);
                        TplOpening tin = tpl.Find("in"), tout = tpl.Find("out");
                        // Missing in/out openings are not reported here; only present ones
                        // narrower than the branch width are.
                        if ((tin != null && tin.Width < b.Width) || (tout != null && tout.Width < b.Width))
                            errors.Add(string.Format("슬롯 {0}: 가지 비트 템플릿 {1}의 in/out 폭이 {2}보다 좁음", s.Id, tpl.Id, b.Width));
                    }
                }
                foreach (string cid in s.Candidates)
                {
                    if (Templates.TryGetValue(cid, out RoomTemplate te) && te.Find("in") != null && te.Find("in").Width < b.Width)
                        errors.Add(string.Format("슬롯 {0}: 레버 템플릿 {1}의 in 폭이 {2}보다 좁음", s.Id, cid, b.Width));
                }
                SlotDef prev = FindSlot(s.BranchOf);     // branchOf 슬롯 없음은 CrossCheck에서 이미 보고함
                if (prev == null) continue;
                // The parent slot's candidate templates must each have exactly one opening whose
                // role equals the branch opening role, "side" by default. w holds the width of the
                // last match and is compared only when there is exactly one match.
                foreach (string cid in prev.Candidates)
                {
                    if (!Templates.TryGetValue(cid, out RoomTemplate tpl)) continue;  // 후보 템플릿 없음은 위에서 이미 보고함
                    int cnt = 0, w = 0;
                    foreach (TplOpening o in tpl.Openings) if (o.Role == b.Opening) { cnt++; w = o.Width; }
                    if (cnt != 1) errors.Add(string.Format("슬롯 {0}: 템플릿 {1}에 가지 개구부({2})가 {3}개(정확히 1개여야 함)", prev.Id, cid, b.Opening, cnt));
                    else if (w < b.Width) errors.Add(string.Format("슬롯 {0}: 템플릿 {1}의 가지 개구부 폭 {2} < {3}", prev.Id, cid, w, b.Width));
                }
            }
            foreach (RoomTemplate tpl in Templates.Values)   // phase-aware 앵커는 가지 비트·레버 템플릿 전용
                foreach (TplAnchor an in tpl.Anchors)
                    if (an.Phase != "both" && !referenced.Contains(tpl.Id)) errors.Add("템플릿 " + tpl.Id + ": 앵커 " + an.Id + "의 phase " + an.Phase + "는 가지 비트·레버 템플릿에만 허용");
        }

        // ---- 셔플(슬롯 표의 shuffle 객체) --------------------------------------

        /// <summary>슬롯 표 최상위의 shuffle.slots — 순서를 섞을 주 경로 함정 슬롯 id들.</summary>
        private void ReadShuffle(Dictionary<string, object> root, List<string> errors)
        {
            // The shuffle object is optional; once it is present, its slots array must be a
            // non-empty array of strings.
            if (!root.ContainsKey("shuffle")) return;
            foreach (object o in RiftJson.GetArr(RiftJson.GetObj(root, "shuffle"), "slots"))
            {
                if (o is string s) ShuffleSlots.Add(s);
                else errors.Add("슬롯 표: shuffle.slots는 문자열 배열이어야 함");
            }
            if (ShuffleSlots.Count == 0) errors.Add("슬롯 표: shuffle.slots가 비어 있음");
        }

        /// <summary>셔플 슬롯 집합 검사(중복·존재·gate 아닌 주 경로 trap) + 유효 순서가 하나라도 있는지 검사.</summary>
        private void CheckShuffle(List<string> errors)
        {
            if (ShuffleSlots.Count == 0) return;   // ReadShuffle 오류는 이미 보고됨
            var seen = new HashSet<string>();
            // Snapshotting the count lets the permutation search run only when the shuffle set
            // itself produced no new errors, since OrderOk resolves every id with FindSlot.
            int before = errors.Count;
            foreach (string id in ShuffleSlots)
            {
                if (!seen.Add(id)) { errors.Add("shuffle: 슬롯 중복 " + id); continue; }
                SlotDef s = FindSlot(id);
                if (s == null) errors.Add("shuffle: 슬롯 없음 " + id);
                else if (s.Type != RoomType.Trap || s.Gate || s.BranchOf.Length > 0) errors.Add("shuffle: 슬롯 " + id + "는 gate 아닌 주 경로 trap이어야 함");
            }
            // This call also fills the _validOrders cache that later callers receive.
            if (errors.Count == before && ValidTrapOrders().Count == 0) errors.Add("shuffle: 첫 등장 규칙을 지키는 유효 순열이 없음");
        }

        /// <summary>셔플 슬롯들의 모든 순열 중 첫 등장 규칙을 지키는 순서들(처음 한 번만 계산해 둔다).</summary>
        internal List<string[]> ValidTrapOrders()
        {
            // After the first call, the same list instance is returned without recomputing,
            // whatever has changed since.
            if (_validOrders != null) return _validOrders;
            var res = new List<string[]>();
            int n = ShuffleSlots.Count;
            List<SlotDef> main = MainSlots();                                // order 오름차순
            // pos lists the main-path indices of the shuffle slots in ascending order. With main
            // ids [a, t1, b, t2, t3] and shuffle [t1, t2, t3], pos is [1, 3, 4].
            var pos = new List<int>();                                       // 주 경로 셔플 칸의 main 인덱스
            foreach (SlotDef s in main) if (ShuffleSlots.Contains(s.Id)) pos.Add(main.IndexOf(s));
            var perm = new int[n];
            var used = new bool[n];
            // pos.Count equals n only when every shuffle id is a main slot; otherwise no
            // permutation is tried and the result stays empty.
            if (n > 0 && pos.Count == n) Permute(0);
            _validOrders = res;
            return res;

            // 모든 순열을 만들어 규칙을 지키는 것만 받는다.
            void Permute(int k)
            {
                // All n! orders are generated, for example 6 orders for 3 shuffle slots, so the
                // cost grows factorially with the shuffle list.
                if (k == n)
                {
                    var order = new string[n];
                    // perm holds indices into ShuffleSlots, and order[i] is the slot id placed at
                    // main index pos[i].
                    for (int i = 0; i < n; i++) order[i] = ShuffleSlots[perm[i]];
                    if (OrderOk(main, pos, order)) res.Add(order);
                    return;
                }
                // Trying values in ascending index order makes res follow lexicographic index
                // order, so the list is deterministic.
                for (int v = 0; v < n; v++)
                {
                    if (used[v]) continue;
                    used[v] = true; perm[k] = v;
                    Permute(k + 1);
                    used[v] = false;
                }
            }
        }

        /// <summary>한 후보 순서에 첫 등장 규칙을 적용한다. introZone이 없는 방의 함정 종류는 모두 앞에서 배운 것이어야 하고,
        /// 슬롯의 후보 템플릿들이 공통으로 가진 종류만 그 슬롯을 지나며 배운 것으로 친다.</summary>
        private bool OrderOk(List<SlotDef> main, List<int> pos, string[] order)
        {
            var learned = new List<string>();                        // 지금까지 배운 함정 종류
            for (int i = 0; i < main.Count; i++)
            {
                // A main index that is a shuffle cell takes the slot this order assigns to it.
                // With pos [1, 3, 4] and order [t3, t1, t2], index 1 holds t3; other indices keep
                // their fixed slot.
                int s = pos.IndexOf(i);
                SlotDef sl = s >= 0 ? FindSlot(order[s]) : main[i];
                List<string> proxy = null;
                foreach (string cid in sl.Candidates)
                {
                    if (!Templates.TryGetValue(cid, out RoomTemplate tpl)) continue;
                    List<string> types = tpl.TrapTypes();
                    // A single candidate without an intro zone that shows any unlearned trap type
                    // rejects the whole order, because that candidate might be the one picked.
                    if (!tpl.HasIntro)                               // introZone 없는 방에는 새 함정 종류가 나오면 안 된다
                        foreach (string t in types) if (!learned.Contains(t)) return false;
                    // Only types common to every candidate count as learned. If candidate A has
                    // [spike, pit] and candidate B has [pit], only pit is learned.
                    proxy = proxy == null ? types : proxy.FindAll(x => types.Contains(x));   // 후보들의 공통 종류
                }
                // Learning happens after the slot has been checked, so a room with an intro zone
                // may introduce types that were not learned before it.
                if (proxy != null) foreach (string t in proxy) if (!learned.Contains(t)) learned.Add(t);
            }
            return true;
        }

        /// <summary>함정 방 템플릿의 개구부 소켓 규칙 검사: 남쪽 중앙 입구 1개, 북쪽 중앙 또는 동쪽(D-6) 출구 1개, 폭 10,
        /// 회전·반전 허용, 높이 16/20. 주 경로의 마지막이 아닌 함정 방은 introZone이 입구 소켓을 덮어야 한다.</summary>
        private void CheckSockets(List<string> errors)
        {
            // lastTrap is the highest order among main-path trap slots, or -1 when there is none.
            int lastTrap = -1;                                       // 마지막 주 경로 함정 슬롯 order
            foreach (SlotDef s in Slots)
                if (s.BranchOf.Length == 0 && s.Type == RoomType.Trap) lastTrap = System.Math.Max(lastTrap, s.Order);
            // The ordinal SortedDictionary fixes the report order by template id. A template used
            // by several slots keeps the flag set by the last slot that names it.
            var flag = new SortedDictionary<string, bool>(System.StringComparer.Ordinal);
            foreach (SlotDef s in Slots)
            {
                // Branch trap-beat templates go through the socket checks but are never required
                // to cover the entrance with an intro zone.
                if (s.Branch != null && Beats.TryGetValue(s.Branch.KindTrap, out List<RoomTemplate> bt))
                    foreach (RoomTemplate tpl in bt) flag[tpl.Id] = false;
                if (s.Type != RoomType.Trap) continue;
                bool first = s.BranchOf.Length == 0 && s.Order != lastTrap;   // 마지막이 아닌 주 경로 함정 방만 introZone 검사
                foreach (string cid in s.Candidates) flag[cid] = first;
            }
            foreach (KeyValuePair<string, bool> e in flag)
            {
                if (!Templates.TryGetValue(e.Key, out RoomTemplate tpl)) continue;   // 후보 템플릿 없음은 위에서 이미 보고함
                string at = "V36: 템플릿 " + tpl.Id + ": ";
                TplOpening mainIn = null, mainOut = null;
                int nIn = 0, nOut = 0;
                foreach (TplOpening o in tpl.Openings)
                {
                    // A trap room may have only "in" and "out" openings; any other role is
                    // reported.
                    if (o.Role == "in") { nIn++; mainIn = o; }
                    else if (o.Role == "out") { nOut++; mainOut = o; }
                    else errors.Add(at + "함정 방에 " + o.Role + " 개구부 금지(" + o.Id + ")");
                }
                // An odd width has no integer centre, so the south entrance at W/2 could not be
                // centred.
                if ((tpl.W & 1) != 0) errors.Add(at + "폭 W " + tpl.W + "가 홀수(입구 중앙 불가)");
                // 동쪽 출구가 있는 큰 방(W >= 40)은 입구를 오프셋 10에 둘 수 있다.
                bool eExit = mainOut != null && mainOut.Side == GDir.E;
                if (nIn != 1) errors.Add(at + "in 개구부가 " + nIn + "개(정확히 1개여야 함)");
                else
                {
                    // The entrance must be on S, 10 wide, at offset W/2. A room at least 40 wide
                    // with an east exit may use offset 10 instead: W = 30 allows only 15, while W
                    // = 40 with an E exit allows 20 or 10.
                    bool ok = mainIn.Side == GDir.S && mainIn.Width == SocketWidth
                        && (mainIn.Offset == tpl.W / 2 || (eExit && tpl.W >= BigRoomW && mainIn.Offset == BigRoomInOffset));
                    if (!ok) errors.Add(string.Format("{0}in은 S@{1} w{2}여야 함(회전형 큰 방은 S@{3}도 허용, 현재 {4}@{5} w{6})",
                        at, tpl.W / 2, SocketWidth, BigRoomInOffset, GDirName(mainIn.Side), mainIn.Offset, mainIn.Width));
                }
                if (nOut != 1) errors.Add(at + "out 개구부가 " + nOut + "개(정확히 1개여야 함)");
                else if (mainOut.Side == GDir.W) errors.Add(at + "W 출구는 템플릿 전체를 반전해 E로 저장");
                else if (mainOut.Width != SocketWidth || (mainOut.Side != GDir.N || mainOut.Offset != tpl.W / 2)
                    && (mainOut.Side != GDir.E || mainOut.Offset != tpl.D - TurnExitInset))
                    errors.Add(string.Format("{0}out은 N@{1} 또는 E@{2} w{3}여야 함(현재 {4}@{5} w{6})",
                        at, tpl.W / 2, tpl.D - TurnExitInset, SocketWidth, GDirName(mainOut.Side), mainOut.Offset, mainOut.Width));
                // Trap rooms must allow all four rotations (mask 15) and mirroring.
                if (tpl.AllowRotate != 15 || !tpl.AllowMirror) errors.Add(at + "함정 방은 allowRotate 15·allowMirror true");
                // Only heights 16 and 20 are accepted for trap rooms.
                if (tpl.Height != 16 && tpl.Height != 20) errors.Add(at + "함정 방 높이는 16 또는 20(현재 " + tpl.Height + ")");
                // For flagged rooms, the intro zone must start at z0 = 0 and span x from offset -
                // 5 to offset + 5, the full 10-wide socket. For an entrance at offset 15, that
                // means x0 <= 10 and x1 >= 20.
                if (e.Value && mainIn != null && (!tpl.HasIntro || tpl.Intro.Z0 != 0 || tpl.Intro.X0 > mainIn.Offset - 5 || tpl.Intro.X1 < mainIn.Offset + 5))
                    errors.Add(at + "introZone이 입구 소켓 x" + (mainIn.Offset - 5) + "~" + (mainIn.Offset + 5) + "을 덮지 않음(z0 = 0 필수)");
            }
        }

        private static string GDirName(int side)
        {
            // Any value other than N, E or S prints as "W".
            switch (side)
            {
                case GDir.N: return "N";
                case GDir.E: return "E";
                case GDir.S: return "S";
                default: return "W";
            }
        }

        // ---- 함정 데이터 ---------------------------------------------------------

        /// <summary>slots.json 최상위의 "trapTuning" 오버라이드. 없으면 기본값을 쓴다.</summary>
        private void ReadTuning(Dictionary<string, object> root, List<string> errors)
        {
            // Only keys present under trapTuning are overridden. The range checks below run on the
            // merged values, after every key has been read.
            if (!root.ContainsKey("trapTuning")) return;
            var o = RiftJson.GetObj(root, "trapTuning");
            TrapTuning t = TrapTuning;
            t.PitDamagePct = Tune(o, "pitDamagePct", t.PitDamagePct, errors);
            t.PitRehitMs = Tune(o, "pitRehitMs", t.PitRehitMs, errors);
            t.SpikeRiseMs = Tune(o, "spikeRiseMs", t.SpikeRiseMs, errors);
            t.SpikeHoldMs = Tune(o, "spikeHoldMs", t.SpikeHoldMs, errors);
            t.RampMaxSlopeDeg = Tune(o, "rampMaxSlopeDeg", t.RampMaxSlopeDeg, errors);
            t.SinkDelayMs = Tune(o, "sinkDelayMs", t.SinkDelayMs, errors);
            t.SinkMs = Tune(o, "sinkMs", t.SinkMs, errors);
            t.SinkDownMs = Tune(o, "sinkDownMs", t.SinkDownMs, errors);
            t.SinkRiseMs = Tune(o, "sinkRiseMs", t.SinkRiseMs, errors);
            t.JumpGapMaxM = Tune(o, "jumpGapMaxM", t.JumpGapMaxM, errors);
            t.JumpGapMinM = Tune(o, "jumpGapMinM", t.JumpGapMinM, errors);
            t.PlatformMinM = Tune(o, "platformMinM", t.PlatformMinM, errors);
            t.ColliderPadCm = Tune(o, "colliderPadCm", t.ColliderPadCm, errors);
            t.MovingWallClearM = Tune(o, "movingWallClearM", t.MovingWallClearM, errors);
            t.PendDamagePct = Tune(o, "pendDamagePct", t.PendDamagePct, errors);
            t.PendRehitMs = Tune(o, "pendRehitMs", t.PendRehitMs, errors);
            t.PendPushForce = Tune(o, "pendPushForce", t.PendPushForce, errors);
            t.PendPivotM = Tune(o, "pendPivotM", t.PendPivotM, errors);
            t.PendArmM = Tune(o, "pendArmM", t.PendArmM, errors);
            t.PendAmpDeg = Tune(o, "pendAmpDeg", t.PendAmpDeg, errors);
            t.PendPeriodMs = Tune(o, "pendPeriodMs", t.PendPeriodMs, errors);
            t.PendGateM = Tune(o, "pendGateM", t.PendGateM, errors);
            t.PendBaffleH = Tune(o, "pendBaffleH", t.PendBaffleH, errors);
            t.PendRunCmps = Tune(o, "pendRunCmps", t.PendRunCmps, errors);
            t.PendWindowMinMs = Tune(o, "pendWindowMinMs", t.PendWindowMinMs, errors);
            t.PendPitClearM = Tune(o, "pendPitClearM", t.PendPitClearM, errors);
            t.ArrowCueMs = Tune(o, "arrowCueMs", t.ArrowCueMs, errors);
            t.ArrowSpeedCmps = Tune(o, "arrowSpeedCmps", t.ArrowSpeedCmps, errors);
            t.ArrowHeightCm = Tune(o, "arrowHeightCm", t.ArrowHeightCm, errors);
            t.ArrowDamagePct = Tune(o, "arrowDamagePct", t.ArrowDamagePct, errors);
            t.ArrowRehitMs = Tune(o, "arrowRehitMs", t.ArrowRehitMs, errors);
            t.ArrowReloadMs = Tune(o, "arrowReloadMs", t.ArrowReloadMs, errors);
            t.ArrowRandomMain = Tune(o, "arrowRandomMain", t.ArrowRandomMain, errors);
            t.ArrowRandomBranch = Tune(o, "arrowRandomBranch", t.ArrowRandomBranch, errors);
            t.ArrowNearMinM = Tune(o, "arrowNearMinM", t.ArrowNearMinM, errors);
            t.ArrowNearMaxM = Tune(o, "arrowNearMaxM", t.ArrowNearMaxM, errors);
            t.ArrowPickGapM = Tune(o, "arrowPickGapM", t.ArrowPickGapM, errors);
            // The arrow settings are checked as a group by the validator, on the merged tuning
            // values.
            foreach (GenViolation v in DungeonGenValidator.CheckArrowTuning(t))
                errors.Add(v.Code + ": trapTuning: " + v.Message);
            // 확정된 매개변수의 범위 검사
            if (t.PitDamagePct < 20 || t.PitDamagePct > 25) errors.Add("trapTuning.pitDamagePct는 20~25여야 함(확정 범위)");
            if (t.PitRehitMs < 1000) errors.Add("trapTuning.pitRehitMs는 1000 이상이어야 함(확정 하한)");
            if (t.RampMaxSlopeDeg < 1 || t.RampMaxSlopeDeg > 60) errors.Add("trapTuning.rampMaxSlopeDeg는 1~60이어야 함");
            // The minimum jump gap must be at least 1 and no larger than the maximum gap.
            if (t.JumpGapMinM < 1 || t.JumpGapMinM > t.JumpGapMaxM)
                errors.Add("trapTuning.jumpGapMinM은 1 이상, jumpGapMaxM 이하여야 함");
            if (t.PlatformMinM < 1) errors.Add("trapTuning.platformMinM은 1 이상이어야 함");
            if (t.PendDamagePct < 20 || t.PendDamagePct > 25) errors.Add("trapTuning.pendDamagePct는 20~25여야 함(확정 범위)");
            if (t.PendRehitMs < 1000) errors.Add("trapTuning.pendRehitMs는 1000 이상이어야 함(확정 하한)");
            // The pendulum swing must be 10–60 degrees and its period 2000–6000 ms.
            if (t.PendAmpDeg < 10 || t.PendAmpDeg > 60) errors.Add("trapTuning.pendAmpDeg는 10~60이어야 함");
            if (t.PendPeriodMs < 2000 || t.PendPeriodMs > 6000) errors.Add("trapTuning.pendPeriodMs는 2000~6000이어야 함");
            // The pendulum gate must be even and at least 4, and the arm must be shorter than the
            // pivot value.
            if (t.PendGateM < 4 || (t.PendGateM & 1) != 0) errors.Add("trapTuning.pendGateM은 4 이상 짝수여야 함");
            if (t.PendArmM >= t.PendPivotM) errors.Add("trapTuning.pendArmM은 pendPivotM보다 작아야 함");
        }

        /// <summary>trapTuning의 0 이상 정수 값. 키가 없거나 잘못되면 기존 값을 유지한다.</summary>
        private static int Tune(Dictionary<string, object> o, string key, int fallback, List<string> errors)
        {
            // "pitRehitMs": 1500 returns 1500, while -1 or 12.5 is reported and the earlier value
            // is kept.
            if (!o.ContainsKey(key)) return fallback;
            if (Int(o[key], out int r) && r >= 0) return r;
            errors.Add("trapTuning." + key + "는 0 이상 정수여야 함");
            return fallback;
        }

        /// <summary>템플릿의 함정 구조(바닥 절단·발판·추)를 읽는다 — ReadTemplate에서 개구부·앵커 뒤에 호출.</summary>
        private static void ReadTraps(Dictionary<string, object> t, RoomTemplate tpl, List<string> errors, string at)
        {
            // Parsing of each structure is done by TrapJson. Entries it returns as null are
            // dropped, and each entry is labelled with its array index for messages.
            tpl.AllowBypass = RiftJson.GetBool(t, "allowBypass", false);
            int i = 0;
            foreach (object o in RiftJson.GetArr(t, "floorCuts"))
            {
                FloorCutDef c = TrapJson.ReadCut(o as Dictionary<string, object>,
                                                 string.Format("{0}: floorCuts[{1}]", at, i++), errors);
                if (c != null) tpl.Cuts.Add(c);
            }
            i = 0;
            foreach (object o in RiftJson.GetArr(t, "platforms"))
            {
                PlatformDef p = TrapJson.ReadPlatform(o as Dictionary<string, object>,
                                                      string.Format("{0}: platforms[{1}]", at, i++), errors);
                if (p != null) tpl.Platforms.Add(p);
            }
            i = 0;
            foreach (object o in RiftJson.GetArr(t, "pendulums"))
            {
                PendulumDef p = TrapJson.ReadPendulum(o as Dictionary<string, object>,
                                                      string.Format("{0}: pendulums[{1}]", at, i++), errors);
                if (p != null) tpl.Pendulums.Add(p);
            }
        }

        /// <summary>모든 템플릿의 추 주기(개별 설정이 없으면 기본 주기).</summary>
        private List<int> PendulumPeriods()
        {
            // Returns one period per pendulum across all templates, resolved through PeriodOr
            // against the current tuning.
            var r = new List<int>();
            foreach (RoomTemplate tpl in Templates.Values)
                foreach (PendulumDef pen in tpl.Pendulums) r.Add(pen.PeriodOr(TrapTuning));
            return r;
        }

        /// <summary>함정 재료 검사: 추 주기 설정과, 함정 구조가 있는 템플릿마다 순수 함수 검사.</summary>
        private void CheckTraps(List<string> errors)
        {
            var ids = new List<string>(Templates.Keys);
            ids.Sort(System.StringComparer.Ordinal);   // 보고 순서 결정론(Keys 열거 순서 의존 제거)
            // With at least one pendulum present, the global period is added to the list so the
            // validator sees it too; with no pendulums, the period check is skipped.
            List<int> pOv = PendulumPeriods();
            if (pOv.Count > 0)
            {
                pOv.Add(TrapTuning.PendPeriodMs);
                foreach (GenViolation v in DungeonGenValidator.CheckPendulumTuning(TrapTuning, pOv))
                    errors.Add(v.Code + ": trapTuning: " + v.Message);
            }
            foreach (string id in ids)
            {
                RoomTemplate tpl = Templates[id];
                // Templates with no floor cuts, platforms or pendulums get no trap-structure
                // check.
                if (tpl.Cuts.Count == 0 && tpl.Platforms.Count == 0 && tpl.Pendulums.Count == 0)
                    continue;   // 일반 비트 방
                foreach (GenViolation v in DungeonGenValidator.CheckTemplateTraps(tpl, TrapTuning))
                    errors.Add(v.Code + ": 템플릿 " + id + ": " + v.Message);
            }
        }
    }
}
