/*
 * Loads the generator data from resources embedded in this assembly and serves per-floor
 * generation results. The Generator property reads one slot table and every template resource,
 * validates them with DungeonGenData.TryLoad, and keeps either the built DungeonGenerator or null
 * for the rest of the process. Generate checks a short list of recent results keyed by seed, floor
 * and generator version. On a miss it runs the generator and, for non-fallback results, door and
 * trap planning, then stores the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Rift.Dungeon.Gen;

namespace Rift.Dungeon
{
    /// <summary>
    /// 생성기 데이터(슬롯 표 + 특별 방 템플릿)의 로더/캐시. 데이터는 DLL에 내장된 리소스에서 읽는다.
    /// 최근 생성 결과 몇 건을 (시드, 층) 키로 캐시한다.
    /// </summary>
    internal static class DungeonGenResource
    {
        private const string SlotsName = "Rift.config.dungeon.deepnorth_slots_f1.json";
        private const string TemplatePrefix = "Rift.config.dungeon.templates.";
        /// <summary>
        /// When the cache is full the oldest entry (index 0) is dropped, so a fifth distinct
        /// request evicts the first one stored.
        /// </summary>
        private const int CacheSize = 4;

        private static DungeonGenerator _generator;
        /// <summary>
        /// Set before any loading work, so a failed or throwing load is never retried and later
        /// reads return the null _generator.
        /// </summary>
        private static bool _loadTried;

        /// <summary>로드된 생성기, 또는 null(로드 실패). 로드는 딱 한 번(실패도 캐시).</summary>
        internal static DungeonGenerator Generator
        {
            get
            {
                if (_loadTried) return _generator;
                _loadTried = true;
                Assembly asm = Assembly.GetExecutingAssembly();
                string slots = ReadEmbedded(asm, SlotsName);
                var names = new List<string>();
                foreach (string t in asm.GetManifestResourceNames())
                    if (t.StartsWith(TemplatePrefix, StringComparison.Ordinal) &&
                        t.EndsWith(".json", StringComparison.Ordinal))
                        names.Add(t);
                names.Sort(StringComparer.Ordinal);   // 결정론 — 리소스 나열 순서에 휘둘리지 않는다
                var templates = new List<string>(names.Count);
                foreach (string t in names) templates.Add(ReadEmbedded(asm, t));
                // A missing slot table, zero templates or any unreadable template aborts the load
                // with null.
                if (slots == null || templates.Count == 0 || templates.Contains(null))
                {
                    Plugin.Log.LogError("[Rift][Dungeon] 생성기 내장 리소스(슬롯 표/템플릿)를 읽지 못함");
                    return null;
                }
                if (!DungeonGenData.TryLoad(slots, templates, out DungeonGenData data, out string why))
                {
                    Plugin.Log.LogError("[Rift][Dungeon] 생성기 데이터 검증 실패:\n" + why);
                    return null;
                }
                _generator = new DungeonGenerator(data);
                return _generator;
            }
        }

        /// <summary>적재된 템플릿 묶음의 지문. 생성기가 없으면 빈 문자열.</summary>
        internal static string TplHashText => Generator != null ? Generator.Data.TplHashText : "";

        /// <summary>(시드, 층)의 생성 결과 GenResult를 돌려준다(같은 조합이면 캐시). 생성기가 없으면 null.</summary>
        internal static GenResult Generate(int seed, int floorIndex)
        {
            // A hit returns the stored object itself, so callers asking for the same seed and
            // floor share one GenResult instance.
            foreach (CacheEntry e in Cache)
                if (e.Seed == seed && e.Floor == floorIndex && e.GenVer == DungeonGenerator.GenVersion) return e.Result;
            DungeonGenerator g = Generator;
            if (g == null) return null;
            GenResult r = g.Generate(seed, new GenParams { FloorIndex = floorIndex });
            // Fallback results skip door and trap planning but are cached like any other result.
            if (!r.Fallback) DungeonDoorPlan.Build(r);
            if (!r.Fallback) DungeonTrapPlan.Build(r, g.Data.TrapTuning);
            if (Cache.Count >= CacheSize) Cache.RemoveAt(0);
            Cache.Add(new CacheEntry { Seed = seed, Floor = floorIndex, GenVer = DungeonGenerator.GenVersion, Result = r });
            return r;
        }

        /// <summary>캐시를 거치지 않고 생성하며 경과 밀리초를 덧붙인다. 생성기가 없으면 ms=0, null.</summary>
        internal static GenResult GenerateMeasured(int seed, int floorIndex, out double ms)
        {
            // Bypasses the cache and the door and trap planning, so the time covers the generator
            // call alone and nothing is stored.
            ms = 0.0;
            DungeonGenerator g = Generator;
            if (g == null) return null;
            Stopwatch sw = Stopwatch.StartNew();
            GenResult r = g.Generate(seed, new GenParams { FloorIndex = floorIndex });
            sw.Stop();
            ms = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        private static string ReadEmbedded(Assembly asm, string logicalName)
        {
            using (Stream s = asm.GetManifestResourceStream(logicalName))
            {
                // An unknown resource name gives a null stream; that null reaches the Generator
                // property, which reports it.
                if (s == null) return null;
                using (StreamReader reader = new StreamReader(s))
                    return reader.ReadToEnd();
            }
        }

        private sealed class CacheEntry
        {
            internal int Seed;
            internal int GenVer;   // 생성 모델 버전
            internal int Floor;    // 층 인덱스
            internal GenResult Result;
        }
        private static readonly List<CacheEntry> Cache = new List<CacheEntry>();
    }
}
