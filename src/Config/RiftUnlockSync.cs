/*
 * Copies the server's per-tier entry rules to a client as one text payload over a routed RPC.
 * Register puts OnReceive in place once ZRoutedRpc exists; the server calls Send for a peer,
 * writing one line per tier from the "normal" difficulty's keys and consume list. The client
 * parses those lines and replaces the lists on its matching local tiers, while Hold is neither
 * sent nor changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using Rift.Util;

namespace Rift.Config
{
    // rift.json의 티어별 입장 규칙(unlock)은 각자 로컬 config파일에서 읽는다 — 서버에서만
    // 값이 바뀌면 클라와 달라진다. 접속한 클라마다 routed RPC로 서버의 규칙(키 + 소모)을
    // 내려보내 로컬을 덮어쓴다.
    internal static class RiftUnlockSync
    {
        private const string RpcName = "Rift.UnlockSync";

        // 페이로드: 티어별로 "tierId\t키1:인원;키2:인원\t소모이름:개수;…\n" 를 이어 붙인다.
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // An ArgumentException from Register is caught and ignored, so a repeated call
                // does not throw.
                ZRoutedRpc.instance.Register<string>(RpcName, OnReceive);
            }
            catch (ArgumentException) { }
        }

        internal static void Send(long peerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (Plugin.Tiers == null) return;
            var sb = new StringBuilder();
            foreach (TierConfig t in Plugin.Tiers)
            {
                // Tiers without a "normal" difficulty or without its unlock block produce no line.
                if (!t.Difficulties.TryGetValue("normal", out DifficultyConfig d) || d.Unlock == null) continue;
                sb.Append(t.TierId).Append('\t');
                // Example: keys A for 2 and B for 4 with consume C x10 on tier "t1" become
                // "t1\tA:2;B:4;\tC:10;\n"; an empty list leaves an empty field.
                foreach (UnlockKeyConfig k in d.Unlock.Keys) sb.Append(k.Prefab).Append(':').Append(k.Players).Append(';');
                sb.Append('\t');
                foreach (PrefabAmount c in d.Unlock.Consume) sb.Append(c.Prefab).Append(':').Append(c.Amount).Append(';');
                sb.Append('\n');
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, sb.ToString());
        }

        private static void OnReceive(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (string.IsNullOrEmpty(payload) || Plugin.Tiers == null) return;
            // sender가 서버peer여야 한다 — RPC는 누구나 'Rift.UnlockSync'
            // 이름으로 불러 규칙을 덮어쓸 수 있어 발신자 검증이 필요하다.
            if (sender != ServerPeer.Id())
            {
                Plugin.Log.LogWarning($"[Rift] 서버가 아닌 발신자의 unlock 규칙 무시: sender={sender}");
                return;
            }
            try
            {
                int applied = 0;
                // The trailing '\n' leaves an empty last line, which fails the three-field check
                // below and is skipped.
                foreach (string line in payload.Split('\n'))
                {
                    string[] f = line.Split('\t');
                    if (f.Length != 3) continue;
                    TierConfig tier = Plugin.Tiers.Find(t => t.TierId == f[0]);
                    if (tier == null || !tier.Difficulties.TryGetValue("normal", out DifficultyConfig d) || d.Unlock == null) continue;
                    var keys = new List<UnlockKeyConfig>();
                    foreach (string pair in f[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = pair.Split(':');
                        // A pair without exactly one ':' or with a non-integer count is dropped,
                        // yet the tier still counts as applied.
                        if (kv.Length == 2 && int.TryParse(kv[1], out int players)) keys.Add(new UnlockKeyConfig { Prefab = kv[0], Players = players });
                    }
                    var consume = new List<PrefabAmount>();
                    foreach (string pair in f[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = pair.Split(':');
                        if (kv.Length == 2 && int.TryParse(kv[1], out int amount)) consume.Add(new PrefabAmount { Prefab = kv[0], Amount = amount });
                    }
                    // The parsed lists replace the local ones wholesale; an empty field clears
                    // that list.
                    d.Unlock.Keys = keys;
                    d.Unlock.Consume = consume;
                    applied++;
                }
                Plugin.Log.LogInfo($"[Rift] 서버 unlock 규칙 수신: {applied}개 티어 적용");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Rift] unlock 규칙 수신 실패: {e.Message}");
            }
        }
    }
}
