using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// While a maze stands, a local player who respawns into the maze walls is moved to the nearest
    /// active entrance (AshFanMazeMesh.CheckNow). One watcher per ascent driver, gone with it.
    /// </summary>
    internal sealed class AshMazeRespawn : MonoBehaviour
    {
        private const float PollSeconds = 0.5f;
        // The respawn teleport settles before the check.
        private const float SettleSeconds = 1f;

        private AscentDriver _driver;
        private Player _seen;
        private bool _wasDead;
        private float _checkAt = -1f;
        private float _nextPoll;

        internal static void Begin(AscentDriver d)
        {
            if (d == null) return;
            var w = d.GetComponent<AshMazeRespawn>();
            if (w == null) w = d.gameObject.AddComponent<AshMazeRespawn>();
            w._driver = d;
            w._seen = Player.m_localPlayer;
            w._wasDead = w._seen != null && w._seen.IsDead();
        }

        private void Update()
        {
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + PollSeconds;
            if (_driver == null || _driver.Fan == null) { Destroy(this); return; }
            Player p = Player.m_localPlayer;
            bool dead = p == null || p.IsDead();
            // A new player object, or the same one alive again, is a respawn.
            if (p != null && !dead && (p != _seen || _wasDead)) _checkAt = Time.time + SettleSeconds;
            _seen = p;
            _wasDead = dead;
            if (_checkAt < 0f || Time.time < _checkAt) return;
            _checkAt = -1f;
            if (p != null && !dead && MistVFX.LocalInArena(_driver.Center)) AshFanMazeMesh.CheckNow(_driver, p);
        }
    }
}
