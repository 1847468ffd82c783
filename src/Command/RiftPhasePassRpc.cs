using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Rift.Boss;
using Rift.Util;
using UnityEngine;

namespace Rift.Command
{
    /// <summary>
    /// rift pass — 소환된 Rift 보스의 HP 단계 하나를 즉시 소모한다(테스트용).
    /// 클라는 의도만 서버로 보내고, 서버가 관리자 여부를 검증한 뒤 모든 peer에 실행을 알린다 —
    /// 보스를 가진 peer가 단계를 넘기고 요청자에게 답한다.
    /// rift pass — consume one HP phase of the summoned Rift boss instantly (test).
    /// The client sends the request; the server checks admin status and fans out the
    /// execution; the peer holding the boss advances the phase and answers the requester.
    /// </summary>
    internal static class RiftPhasePassRpc
    {
        private const string PassRpc = "Rift.PhasePass";       // 클라 → 서버: 요청 / client → server request
        private const string ExecRpc = "Rift.PhasePassExec";   // 서버 fan-out: 전체 peer가 실행(보스가 어느 peer에든
                                                               // 있을 수 있다)
                                                               // server fan-out executed everywhere (the boss can live on any peer)
        private const string ReplyRpc = "Rift.PhasePassReply"; // 보스를 실행한 peer → 요청자 / executed peer → requester

        /// <summary>답장이 없을 때 보스 없음 안내를 띄우기까지의 대기 시간.</summary>
        private const float ReplyTimeout = 3f;

        /// <summary>
        /// Every request, reply and timeout increments this. A waiting timeout speaks only if the
        /// token is still the one its request set.
        /// </summary>
        private static int _token;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(PassRpc,
                (sender, arg) => OnRequest(sender, arg));
            ZRoutedRpc.instance.Register<string>(ExecRpc,
                (sender, arg) => OnExec(sender, arg));
            ZRoutedRpc.instance.Register<string>(ReplyRpc,
                (sender, arg) => OnReply(sender, arg));
        }

        internal static void SendRequest()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // For example, the request sets the token to 5. Any reply raises it to 6, so the
            // coroutine finds a mismatch after 3 s and stays silent.
            var myToken = ++_token;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), PassRpc, "");
            // 답장이 오지 않으면 보스가 없다고 알린다.
            ZNet.instance.StartCoroutine(NoReplyNotice(myToken));
        }

        private static IEnumerator NoReplyNotice(int token)
        {
            // A realtime wait is not stretched by pausing or changing the time scale.
            yield return new WaitForSecondsRealtime(ReplyTimeout);
            if (_token != token) yield break;
            _token++;
            RiftEventRpc.Show(RiftEventTexts.Get("rift_pass_noboss"));
        }

        private static void OnRequest(long sender, string payload)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!RiftEventRpc.IsAdminSender(sender))
            {
                Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 rift pass 요청 거부: sender={sender}");
                // A denial goes straight back to the sender, with no fan-out.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, "denied");
                return;
            }
            // 검증된 발신자 id만 싣는다 — 클라 입력을 그대로 재전송하지 않는다.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ExecRpc,
                sender.ToString(CultureInfo.InvariantCulture));
        }

        private static void OnExec(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return; // 서버 fan-out만 수용
            // 보스가 등록된 peer만 응답한다.
            // Only the peer holding the boss answers.
            if (!long.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out long requester)) return;
            // Every passable boss on this peer is advanced, and each sends its own reply. With two
            // bosses, the requester gets two notices.
            foreach (var controller in new List<BossPhaseController>(BossPhaseController.Active))
            {
                if (controller == null || !controller.CanPass) continue;
                // 단계 전이가 진행 중이면 busy로 답한다.
                if (controller.PassBusy)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(requester, ReplyRpc, "busy");
                    // A busy boss answers "busy" and the loop moves on to the next boss.
                    continue;
                }
                bool advanced;
                string keyword;
                int phase;
                // A controller that throws sends no reply. If no peer replies at all, the timeout
                // shows the no-boss notice.
                try { advanced = controller.TryAdvancePhase(out keyword, out phase); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Rift] rift pass 처리 실패({controller.name}): {e}");
                    continue;
                }
                // 넘길 단계가 없으면 last로 답한다.
                ZRoutedRpc.instance.InvokeRoutedRPC(requester, ReplyRpc,
                    advanced
                        ? "ok|" + keyword + "|" + phase.ToString(CultureInfo.InvariantCulture)
                        : "last|" + keyword);
            }
        }

        private static void OnReply(long sender, string payload)
        {
            // Split always returns at least one element, so parts[0] exists even for an empty
            // payload.
            var parts = payload.Split('|');
            // Any reply, including an unrecognised one, cancels the pending no-boss notice.
            _token++;
            if (parts[0] == "denied") RiftEventRpc.Show(RiftEventTexts.Get("rift_event_denied"));
            else if (parts[0] == "busy") RiftEventRpc.Show(RiftEventTexts.Get("rift_pass_busy"));
            else if (parts[0] == "ok" && parts.Length == 3)
                RiftEventRpc.Show(RiftEventTexts.Get("rift_pass_done",
                    RiftEventTexts.TierName(parts[1]), parts[2]));
            else if (parts[0] == "last" && parts.Length == 2)
                RiftEventRpc.Show(RiftEventTexts.Get("rift_pass_last", RiftEventTexts.TierName(parts[1])));
        }
    }
}
