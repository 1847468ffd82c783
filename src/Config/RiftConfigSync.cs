/*
 * Keeps tracked BepInEx config entries the same on a server and its clients through two routed
 * RPCs. On the server, each setting change marks a broadcast as pending. A persistent SyncWatcher
 * object then sends the whole tracked set once changes have settled and the Configuration Manager
 * window is closed. On a client, received values are applied and remembered in _serverValues, and
 * a later local change to a tracked entry is rolled back to the remembered value; if the local
 * player is an admin, the change is first forwarded to the server. DetectServerClientMode should
 * run before these paths, since _isServer decides every branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Rift.Altar;
using Rift.Util;

namespace Rift.Config
{
    /// <summary>
    /// Config 서버 → 클라이언트 동기화.
    /// - 서버는 RPC를 등록해 두고, 변경 시 설정창이 닫힌 뒤 모든 클라이언트에 전송한다.
    /// - 클라이언트의 로컬 변경은 서버 값으로 되돌리며, 관리자의 변경은 서버로 전달한다.
    /// </summary>
    internal static class RiftConfigSync
    {
        private const string RpcName = "Rift.ConfigSync";
        private const string AdminRpcName = "Rift.ConfigAdminSet";

        /// <summary>
        /// 동기화 대상 항목들(클라이언트에서 강제 되돌림 대상).
        /// </summary>
        private static readonly List<ConfigEntryBase> _syncedEntries = new List<ConfigEntryBase>();

        /// <summary>
        /// Set while this class itself writes a server value into an entry, so the change event
        /// that write raises is not taken as a local edit and rolled back again.
        /// </summary>
        private static bool _suppress;
        private static bool _isServer;
        /// <summary>
        /// Written by OnAnySettingChanged and read by SyncWatcher.Update. Each new change resets
        /// _lastChange and restarts the 1.5 s wait: changes at 0.0 s and 1.0 s give one broadcast,
        /// no earlier than 2.5 s.
        /// </summary>
        private static bool _pending;
        private static readonly TimeSpan BroadcastDebounce = TimeSpan.FromMilliseconds(1500);
        private static DateTime _lastChange = DateTime.MinValue;
        private static SyncWatcher _watcher;

        internal static void Track(ConfigEntryBase entry)
        {
            _syncedEntries.Add(entry);
        }

        internal static void DetectServerClientMode()
        {
            // A missing ZNet instance counts as server, so without networking this class acts as
            // the authority and never rolls back local edits.
            _isServer = ZNet.instance == null || ZNet.instance.IsServer();
            Plugin.Log.LogDebug("[Rift] ConfigSync 모드 감지: " + (_isServer ? "서버" : "클라이언트"));
        }

        internal static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The catch lets RegisterRpc run more than once on the same routed RPC instance
                // without failing.
                ZRoutedRpc.instance.Register<string>(RpcName, RPC_Receive);
                ZRoutedRpc.instance.Register<string, string, string>(AdminRpcName, RPC_AdminSet);
            }
            catch (ArgumentException) { /* 이미 등록됨 */ }
        }

        internal static void OnAnySettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (!_isServer)
            {
                OnClientSettingChanged(e.ChangedSetting);
                return;
            }

            // The server path only records the time and sets the flag. The send is deferred to
            // SyncWatcher, which is created once and kept across scene loads.
            _lastChange = DateTime.UtcNow;
            _pending = true;
            if (_watcher == null)
            {
                var go = new GameObject("Rift_ConfigSyncWatcher");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _watcher = go.AddComponent<SyncWatcher>();
            }
        }

        private static void OnClientSettingChanged(ConfigEntryBase entry)
        {
            if (_suppress || entry == null) return;
            // Only tracked entries that have already received a server value are enforced. Before
            // the first sync, the client's own value stands.
            if (!_syncedEntries.Contains(entry)) return;
            string id = entry.Definition.Section + "\t" + entry.Definition.Key;
            string serverValue;
            if (!_serverValues.TryGetValue(id, out serverValue)) return;
            string current = entry.GetSerializedValue();
            if (current == serverValue) return;

            if (AdminStatus.IsLocalAdmin && ZRoutedRpc.instance != null)
            {
                // The admin's new value goes to the server, but the local entry is still reverted
                // below. It changes only when the server applies the value and broadcasts it back.
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), AdminRpcName,
                    entry.Definition.Section, entry.Definition.Key, current);
                Plugin.Log.LogInfo("[Rift] 관리자 Config 변경을 서버로 전송: " + id);
            }
            else
            {
                Plugin.Log.LogWarning("[Rift] 서버 Config는 클라이언트에서 변경할 수 없어 서버 값으로 되돌림: " + id);
            }

            // _suppress stops the write below from re-entering this method through the change
            // event.
            _suppress = true;
            try { entry.SetSerializedValue(serverValue); }
            finally { _suppress = false; }
        }

        private static void RPC_AdminSet(long sender, string section, string key, string value)
        {
            if (!_isServer) return;
            try
            {
                // A sender equal to ServerPeer.Id() is accepted as admin. Any other sender must be
                // a connected peer whose socket host name is in ZNet's admin list.
                bool isAdmin = sender == ServerPeer.Id();
                if (!isAdmin)
                {
                    ZNetPeer peer = ZNet.instance?.GetPeer(sender);
                    isAdmin = peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_socket.GetHostName());
                }
                if (!isAdmin)
                {
                    Plugin.Log.LogWarning(string.Format("[Rift] 관리자가 아닌 Config 변경 요청 거부: sender={0}, {1}/{2}", sender, section, key));
                    return;
                }
                var entry = _syncedEntries.FirstOrDefault(en =>
                    en.Definition.Section == section && en.Definition.Key == key);
                // Unknown section/key pairs are ignored, so only entries passed to Track can be
                // changed this way.
                if (entry == null) return;
                entry.SetSerializedValue(value);
                Plugin.Log.LogInfo("[Rift] 관리자 Config 변경 적용: " + section + "/" + key);
            }
            catch (Exception ex) { Plugin.Log.LogError("[Rift] 관리자 Config 변경 처리 실패: " + ex.Message); }
        }

        private static bool IsConfigWindowOpen()
        {
            try
            {
                // The plugin instance and its DisplayingWindow property are looked up once by
                // reflection and cached. If either is absent, the window counts as closed and the
                // lookup is retried on the next call; any failure, including the bool cast, also
                // reports closed.
                if (_cmDisplaying == null)
                {
                    PluginInfo info;
                    if (!Chainloader.PluginInfos.TryGetValue("com.bepis.bepinex.configurationmanager", out info)
                        || info.Instance == null)
                        return false;
                    _cmPlugin = info.Instance;
                    _cmDisplaying = _cmPlugin.GetType().GetProperty("DisplayingWindow");
                    if (_cmDisplaying == null) return false;
                }
                return (bool)_cmDisplaying.GetValue(_cmPlugin, null);
            }
            catch { return false; }
        }

        private static object _cmPlugin;
        private static System.Reflection.PropertyInfo _cmDisplaying;

        internal static void Broadcast(long targetPeerId = 0)
        {
            // Only the server sends, and nothing is sent while no entry is tracked. SyncWatcher
            // uses the default 0; the join patch passes a single peer id.
            if (!_isServer || ZRoutedRpc.instance == null) return;
            if (_syncedEntries.Count == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, RpcName, Serialize());
        }

        private static string Serialize()
        {
            // Writes one line per tracked entry, in Track order: section, a tab, key, a tab, the
            // serialized value, then a newline. Section Arena, key Slots, value 8 gives "Arena",
            // tab, "Slots", tab, "8", newline.
            var sb = new StringBuilder();
            foreach (var entry in _syncedEntries)
            {
                sb.Append(entry.Definition.Section).Append('\t')
                  .Append(entry.Definition.Key).Append('\t')
                  .Append(entry.GetSerializedValue()).Append('\n');
            }
            return sb.ToString();
        }

        private static void RPC_Receive(long sender, string payload)
        {
            if (_isServer || string.IsNullOrEmpty(payload)) return;
            // Payloads are accepted only from the server peer. Anything else, or a call made
            // before ZRoutedRpc exists, is logged and dropped.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id())
            {
                Plugin.Log.LogWarning(string.Format("[Rift] 서버가 아닌 발신자의 Config 동기화 무시: sender={0}", sender));
                return;
            }
            try
            {
                var lines = payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int applied = 0;
                foreach (var line in lines)
                {
                    var parts = line.Split(new[] { '\t' }, StringSplitOptions.None);
                    // A line that does not split into exactly three fields, or names an untracked
                    // entry, is skipped and the rest of the payload is still applied.
                    if (parts.Length != 3) continue;
                    var entry = _syncedEntries.FirstOrDefault(en =>
                        en.Definition.Section == parts[0] && en.Definition.Key == parts[1]);
                    if (entry == null) continue;
                    // The server value is stored even when it already matches, so a later local
                    // edit can still be reverted to it.
                    _serverValues[parts[0] + "\t" + parts[1]] = parts[2];
                    if (entry.GetSerializedValue() == parts[2]) continue;

                    // 콜백이 다시 서버값으로 되돌리지 않도록 서버에서 수신한 값만 잠깐 억제한다.
                    _suppress = true;
                    try { entry.SetSerializedValue(parts[2]); }
                    finally { _suppress = false; }
                    applied++;
                }
                Plugin.Log.LogInfo("[Rift] 서버 Config 동기화 수신: " + applied + "개 항목 적용");
            }
            catch (Exception ex) { Plugin.Log.LogError("[Rift] Config 동기화 수신 실패: " + ex.Message); }
        }

        /// <summary>서버 기준 구간 값들의 마지막 수신값(클라이언트 강제 되돌림에 사용).</summary>
        private static readonly Dictionary<string, string> _serverValues = new Dictionary<string, string>();

        /// <summary>Config 설정창이 열려 있는 동안과 마지막 변경 직후에는 전송을 미룬다.</summary>
        private class SyncWatcher : MonoBehaviour
        {
            private void Update()
            {
                // Runs every frame. Nothing is sent until a change is pending, the window is
                // closed and 1.5 s have passed since the last change; the flag is then cleared
                // before one full broadcast.
                if (!_pending) return;
                if (IsConfigWindowOpen()) return;
                if (DateTime.UtcNow - _lastChange < BroadcastDebounce) return;
                _pending = false;
                Broadcast();
            }
        }
    }
}
