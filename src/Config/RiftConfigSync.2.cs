using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Rift.Altar;
using Rift.Util;
using UnityEngine;

namespace Rift.Config
{
    /// <summary>
    /// 서버의 설정을 클라이언트에 동기화하는 자체 방안.
    /// </summary>
    internal static class RiftConfigSync
    {
        // 동기화 대상 Config 엔트리 모음.
        private static readonly Dictionary<string, string> _serverValues = new Dictionary<string, string>();
        private static readonly List<ConfigEntryBase> _syncedEntries = new List<ConfigEntryBase>();

        private const string RpcName = "Rift.ConfigSync";
        private const string AdminRpcName = "Rift.ConfigAdminSet";

        // 위 RPC로 받은 값을 로컬에 적용할 때 OnSettingChanged 역참조를 방지하기 위한 안전장치.
        private static bool _suppress;
        // 이번 프로세스의 서버/클라 여부. ZNet.Awake 시점에 감지됨.
        private static bool _isServer;

        internal static void Track(ConfigEntryBase entry) => _syncedEntries.Add(entry);

        // ------------------------- 서버/클라 감지 -------------------------

        internal static void DetectServerClientMode()
        {
            // With no ZNet instance the process is treated as the server, so values set before
            // networking starts are kept locally and never reverted.
            _isServer = ZNet.instance == null || ZNet.instance.IsServer();
            Plugin.Log.LogDebug($"[Rift] ConfigSync 모드 감지: {(_isServer ? "서버" : "클라이언트")}");
        }

        // ------------------------- RPC 통신 -------------------------

        internal static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcName, RPC_Receive);
                ZRoutedRpc.instance.Register<string, string, string>(AdminRpcName, RPC_AdminSet);
            }
            catch (ArgumentException) { /* 이미 등록됨 */ }
        }

        // ------------------------- 변경 감시 -------------------------
        // 서버 : 설정 변경 시점 -> 디바운스 -> Broadcast.
        // 클라이언트 : 값 변경 감지 -> 관리자면 서버로 RPC 전송 -> 서버 값으로 되돌림.
        // 관리자 : 서버에서는 Peer가 관리자인지 확인 후 설정 엔트리에 적용.

        internal static void OnAnySettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (!_isServer)
            {
                OnClientSettingChanged(e.ChangedSetting);
                return;
            }

            // Each change resets the debounce timer, so a burst of edits produces a single
            // broadcast once it settles.
            _lastChange = DateTime.UtcNow;
            _pending = true;
            // The watcher object is made once on the first server change and survives scene loads
            // so its Update keeps running.
            if (_watcher == null)
            {
                GameObject go = new GameObject("Rift_ConfigSyncWatcher");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _watcher = go.AddComponent<SyncWatcher>();
            }
        }

        // 클라이언트 변경: 관리자면 서버로 송신 요청, 이후 서버 값으로 되돌림.
        private static void OnClientSettingChanged(ConfigEntryBase entry)
        {
            // 로컬에서 서버 값의 강제 적용인지, 동기화 대상 엔트리가 아닌 것인지 확인.
            if (_suppress || entry == null || !_syncedEntries.Contains(entry)) return;

            // The tab-joined section and key must match the form RPC_Receive uses when it fills
            // _serverValues, or the lookup never hits.
            string key = entry.Definition.Section + "\t" + entry.Definition.Key;
            string serverValue;
            // Until the first sync arrives there is no server value to compare with, so local
            // edits stand as they are.
            if (!_serverValues.TryGetValue(key, out serverValue)) return; // 서버 값 미수신
            // 서버 값과 동일하면 아무 동작도 하지 않음.
            // 관리자 : 서버로 송신, 비관리자 : 경고 출력. 두 경우 모두 서버 값으로 되돌림.
            if (entry.GetSerializedValue() == serverValue) return;

            // Both branches end by restoring the server value; an admin's change only takes effect
            // once the server applies it and broadcasts it back.
            if (AdminStatus.IsLocalAdmin && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    ServerPeer.Id(), AdminRpcName,
                    entry.Definition.Section, entry.Definition.Key, entry.GetSerializedValue());
                Plugin.Log.LogInfo($"[Rift] 관리자 Config 변경을 서버로 전송: {key}");
            }
            else
            {
                Plugin.Log.LogWarning($"[Rift] 서버 Config는 클라이언트에서 변경할 수 없어 서버 값으로 되돌림: {key}");
            }

            // 서버 값으로 되돌림
            _suppress = true;
            // _suppress keeps this restore from re-entering OnClientSettingChanged through the
            // setting-changed event.
            try { entry.SetSerializedValue(serverValue); }
            finally { _suppress = false; }
        }

        // 서버: 관리자의 Config 변경 요청 처리.
        private static void RPC_AdminSet(long sender, string section, string key, string value)
        {
            if (!_isServer) return;
            try
            {
                // 호스트 자신의 요청이거나, 관리자 목록에 있는 피어의 요청만 허용.
                bool isSenderAdmin = sender == ServerPeer.Id();
                if (!isSenderAdmin)
                {
                    ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                    // Admin status is checked against the server's own admin list using the peer's
                    // host name, not any flag the client sends.
                    isSenderAdmin = peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_socket.GetHostName());
                }
                if (!isSenderAdmin)
                {
                    Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 Config 변경 요청 거부: sender={sender}, {section}/{key}");
                    return;
                }

                ConfigEntryBase entry = _syncedEntries.FirstOrDefault(en => en.Definition.Section == section && en.Definition.Key == key);
                if (entry == null) return;
                // No broadcast is sent here; the change event this raises marks a pending
                // broadcast through the debounce path.
                entry.SetSerializedValue(value); // 변경은 OnAnySettingChanged가 감지해 동기화
                Plugin.Log.LogInfo($"[Rift] 관리자 Config 변경 적용: {section}/{key}");
            }
            catch (Exception ex) { Plugin.Log.LogError($"[Rift] 관리자 Config 변경 처리 실패: {ex.Message}"); }
        }

        // 구성 매니저 창이 열려 있는지 리플렉션으로 확인.
        private static bool IsConfigWindowOpen()
        {
            try
            {
                // The reflected property is looked up once and cached; if the configuration
                // manager is absent the lookup repeats each call and returns false.
                if (_cmDisplaying == null)
                {
                    PluginInfo cm;
                    if (!Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out cm) || cm.Instance == null)
                        return false;
                    _cmPlugin = cm.Instance;
                    _cmDisplaying = _cmPlugin.GetType().GetProperty("DisplayingWindow");
                    if (_cmDisplaying == null) return false;
                }
                return (bool)_cmDisplaying.GetValue(_cmPlugin, null);
            }
            catch { return false; }
        }

        // ------------------------- Debounce -------------------------
        // 구성 매니저 창이 열려 있는 동안과 마지막 변경 후 일정 시간 동안 Broadcast를 미룸.

        private static readonly TimeSpan BroadcastDebounce = TimeSpan.FromMilliseconds(1500);
        private static DateTime _lastChange = DateTime.MinValue; // 서버 메인 스레드에서만 접근
        private static bool _pending;        // 서버 메인 스레드에서만 접근. (변경 감지-> 동기화)
        private static SyncWatcher _watcher; // dummy MonoBehaviour

        private class SyncWatcher : MonoBehaviour
        {
            private void Update()
            {
                if (!_pending) return;
                // config 창이 열려 있는 동안은 대기.
                if (IsConfigWindowOpen()) return;
                // Example: a change at t=0 with the window closed is broadcast on the first frame
                // after t=1.5 s.
                if (DateTime.UtcNow - _lastChange < BroadcastDebounce) return;
                // The flag is cleared before sending, so a change made during the broadcast
                // schedules another one.
                _pending = false;
                Broadcast(0);
            }
        }

        // 서버: 동기화 대상 값을 전체(0) 또는 특정 피어에 전송.
        internal static void Broadcast(long targetPeerId = 0)
        {
            // Target 0 sends to every peer; any other id sends only to that peer.
            if (!_isServer || ZRoutedRpc.instance == null || _syncedEntries.Count == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, RpcName, Serialize());
        }

        private static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ConfigEntryBase entry in _syncedEntries)
                sb.Append(entry.Definition.Section).Append('\t')
                  .Append(entry.Definition.Key).Append('\t')
                  .Append(entry.GetSerializedValue()).Append('\n');
            return sb.ToString();
        }

        private static void RPC_Receive(long sender, string payload)
        {
            if (_isServer || string.IsNullOrEmpty(payload)) return;
            // Only payloads from the server peer are applied, so another client cannot push
            // values.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id())
            {
                Plugin.Log.LogWarning($"[Rift] 서버가 아닌 발신자의 Config 동기화 무시: sender={sender}");
                return;
            }
            try
            {
                int applied = 0;
                string[] lines = payload.Split('\n');
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    string[] parts = line.Split('\t');
                    // Lines that do not split into exactly three fields are skipped rather than
                    // failing the whole payload.
                    if (parts.Length != 3) continue;

                    ConfigEntryBase entry = _syncedEntries.FirstOrDefault(en =>
                        en.Definition.Section == parts[0] && en.Definition.Key == parts[1]);
                    if (entry == null) continue; // 이 키를 가진 플러그인이 클라에 없음

                    // The server value is recorded even when it already matches, so later local
                    // edits are compared against it.
                    _serverValues[parts[0] + "\t" + parts[1]] = parts[2]; // 비교 기준 저장
                    if (entry.GetSerializedValue() == parts[2]) continue;

                    _suppress = true;
                    try { entry.SetSerializedValue(parts[2]); applied++; }
                    finally { _suppress = false; }
                }
                Plugin.Log.LogInfo($"[Rift] 서버 Config 동기화 수신: {applied}개 항목 적용");
            }
            catch (Exception ex) { Plugin.Log.LogError($"[Rift] Config 동기화 수신 실패: {ex.Message}"); }
        }

        private static object _cmPlugin;
        private static PropertyInfo _cmDisplaying;
    }

    // ------------------------- ZNet.Awake 패치 ---------------------------
    // 서버/클라 판단은 ZNet.Awake 후 IsServer로 판단.

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_RiftConfigSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RiftConfigSync.DetectServerClientMode();
            RiftConfigSync.RegisterRpc();
        }
    }

    // 신규 접속자에게 현재 설정 값을 전송(대상 지정 Broadcast)하는 역할.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPCPeerInfo_RiftConfigSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // Only the server sends the current values to a joining peer.
            if (!__instance.IsServer()) return;
            ZNetPeer peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            if (peer == null) return;
            __instance.StartCoroutine(DelayedSync(peer.m_uid));
        }

        private static IEnumerator DelayedSync(long peerId)
        {
            // The two-second delay gives the new peer time to register its RPC handlers; the peer
            // is checked again afterwards in case it left.
            yield return new WaitForSeconds(2f);

            if (ZNet.instance == null || ZNet.instance.GetPeer(peerId) == null) yield break;
            RiftConfigSync.Broadcast(peerId);
            Plugin.Log.LogInfo($"[Rift] 신규 접속자 Config 동기화: peerId={peerId}");
        }
    }
}
