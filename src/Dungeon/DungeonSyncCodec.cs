/*
 * Encodes synchronized dungeon state into compact integers: a hashed floor tag, a 128-bit
 * door-open mask split across two longs, and 2-bit room codes packed 32 to a long. Door openness
 * comes from the door kind, zone lock, entry hold, lever and per-bit manual overrides, and is then
 * written into the mask. Readers use the mask and room codes only when the stored tag matches;
 * otherwise they fall back to each door's initial openness and to Idle. Entry timing uses
 * millisecond timestamps, where a value of 0 or less means not started.
 */
using System;
using System.Collections.Generic;

namespace Rift.Dungeon;

internal static class DungeonSyncCodec {
    internal const int MaskBits = 128;   private const ulong FnvOffset = 14695981039346656037UL, FnvPrime = 1099511628211UL;
    internal const int MaxGateRooms = 32;

    // YAML·키 4세대 Mix(+0=0). 넷 중 하나라도 바뀌면 게이트 캐시가 비적중해 자연 재동기화.
    internal static long Mix(int seed, int floor, int doorPlanVersion) => Mix(seed, floor, doorPlanVersion, 0);

    /// <summary>
    /// Folds each input byte by byte into an FNV-style hash, then applies shift-multiply rounds to
    /// spread the bits.
    /// </summary>
    internal static long Mix(int seed, int floor, int doorPlanVersion, int trapPlanVersion) {
        ulong h = FnvOffset;
        h = Fnv(h, unchecked((uint)seed));
        h = Fnv(h, unchecked((uint)floor));
        h = Fnv(h, unchecked((uint)doorPlanVersion));
        if (trapPlanVersion != 0) h = Fnv(h, unchecked((uint)trapPlanVersion)); // 0이면 3-입력과 바이트 동일(읽힌 키 보호)
        h ^= h >> 33; h *= 0xff51afd7ed558ccdUL;
        h ^= h >> 33; h *= 0xc4ceb9fe1a85ec53UL;
        h ^= h >> 33;
        long mix = unchecked((long)h);
        // Zero is remapped to 1, so a computed tag is never 0.
        return mix == 0 ? 1 : mix;
    }

    internal static long FloorTag(DungeonLayout layout, int floor) =>
        Mix(layout.Seed, floor, layout.DoorPlanVersion, layout.TrapPlanVersion);

    private static ulong Fnv(ulong h, uint v) {
        // Bytes are taken low byte first: xor, then multiply.
        for (int i = 0; i < 4; i++) { h ^= (byte)(v >> (i * 8)); h *= FnvPrime; }
        return h;
    }

    internal static bool GetBit(long mask0, long mask1, int bit) {
        // An out-of-range bit reads as closed.
        if (bit < 0 || bit >= MaskBits) return false;
        // Bits 0-63 live in mask0 and 64-127 in mask1. For example, bit 70 reads bit 6 of mask1.
        long m = bit < 64 ? mask0 : mask1;
        return ((m >> (bit & 63)) & 1L) != 0;
    }

    internal static void SetBit(ref long mask0, ref long mask1, int bit, bool value) {
        // Unlike GetBit, writing an out-of-range bit throws.
        if (bit < 0 || bit >= MaskBits) throw new ArgumentOutOfRangeException(nameof(bit), "문 비트는 0~127");
        long m = 1L << (bit & 63);
        if (bit < 64) mask0 = value ? (mask0 | m) : (mask0 & ~m);
        else mask1 = value ? (mask1 | m) : (mask1 & ~m);
    }

    internal static void InitialMask(IList<DoorDef> doors, out long mask0, out long mask1) {
        mask0 = mask1 = 0;
        foreach (var d in doors) if (d.Bit >= 0 && d.InitialOpen) SetBit(ref mask0, ref mask1, d.Bit, true);
    }

    internal static bool IsDoorOpen(DoorDef d, bool entryOpened, ZoneRuntime zone, int manual, bool leverPulled = false) {
        // A manual value of 0 or more overrides the kind for doors that have a bit: 0 means
        // closed, anything else open.
        if (manual >= 0 && d.Bit >= 0) return manual != 0;
        switch (d.Kind) {
            case DoorKind.Open:
            case DoorKind.SwitchIn:    return true;
            case DoorKind.ZoneLock:    return !zone.Locked;
            case DoorKind.EntryHold:   return entryOpened;
            case DoorKind.LeverDoor:   return leverPulled;   // 레버 하나에 열리고, 닫히지 않는다
        }
        // Any kind not listed, such as SwitchDoor or RuneDoor, is closed unless overridden.
        return false;
    }

    internal static void ComputeMasks(IList<DoorDef> doors, Func<string, ZoneRuntime> zoneOf, bool entryOpened,
        sbyte[] manual, out long mask0, out long mask1, bool leverPulled = false) {
        mask0 = mask1 = 0;
        foreach (var d in doors) {
            if (d.Bit < 0) continue;
            // A null manual array, or a bit past its end, means no override (-1).
            int man = manual != null && d.Bit < manual.Length ? manual[d.Bit] : -1;
            if (IsDoorOpen(d, entryOpened, zoneOf(d.RoomId), man, leverPulled)) SetBit(ref mask0, ref mask1, d.Bit, true);
        }
    }

    internal static bool DoorOpenFromZdo(DoorDef d, bool tagOk, long mask0, long mask1) {
        // Doors without a bit, or read under a mismatched tag, show their initial state.
        if (d.Bit < 0 || !tagOk) return d.InitialOpen;
        return GetBit(mask0, mask1, d.Bit);
    }

    internal static bool IsLatchedKind(DoorKind k) =>
        k == DoorKind.SwitchDoor || k == DoorKind.RuneDoor || k == DoorKind.LeverDoor;

    /// <summary>
    /// Codes: 0 Idle, 1 Active unlocked, 2 Cleared, 3 Active locked. Cleared drops the lock flag.
    /// </summary>
    internal static int ZoneCode(RoomState state, bool locked) {
        switch (state) {
            case RoomState.Active:  return locked ? 3 : 1;
            case RoomState.Cleared: return 2;
            default:                return 0;
        }
    }

    internal static void DecodeZone(int code, out RoomState state, out bool locked) {
        locked = code == 3;
        switch (code) {
            case 2: state = RoomState.Cleared; break;
            case 1:
            case 3: state = RoomState.Active; break;
            default: state = RoomState.Idle; break;
        }
    }

    internal static int CodeAt(long roomState, int ordinal) {
        if (ordinal < 0 || ordinal >= MaxGateRooms) return 0;
        // Each room ordinal takes 2 bits; ordinal 5 reads bits 10-11. Ordinals outside 0-31 read
        // as 0, which is Idle.
        return (int)((roomState >> (ordinal * 2)) & 3L);
    }

    internal static long SetCode(long roomState, int ordinal, int code) {
        if (ordinal < 0 || ordinal >= MaxGateRooms) return roomState;
        int sh = ordinal * 2;
        // Clears the two bits before OR-ing in the code, so other rooms stay unchanged. An
        // out-of-range ordinal returns the value untouched.
        return (roomState & ~(3L << sh)) | ((long)(code & 3) << sh);
    }

    internal static void ZoneFromZdo(bool tagOk, long roomState, int ordinal, out RoomState state, out bool locked) {
        int code = tagOk ? CodeAt(roomState, ordinal) : 0;
        DecodeZone(code, out state, out locked);
    }

    internal static bool EntryOpened(long entryAtMs, long nowMs, double holdSeconds) {
        if (entryAtMs <= 0) return false;
        // The hold is rounded to whole milliseconds; a 20 s hold opens once 20000 ms have passed.
        return nowMs - entryAtMs >= (long)System.Math.Round(holdSeconds * 1000.0);
    }

    internal static double EntryRemaining(long entryAtMs, long nowMs, double holdSeconds) {
        if (entryAtMs <= 0) return holdSeconds;
        // Example: started at 1000, now 6000, hold 20 gives 15 seconds. The result never goes
        // below 0.
        return System.Math.Max(0, holdSeconds - (nowMs - entryAtMs) / 1000.0);
    }

    /// <summary>
    /// Folds the high 32 bits into the low 32 by XOR so the id fits an int.
    /// </summary>
    internal static int PackPlayerId(long id) => unchecked((int)(id ^ (id >> 32)));

    internal static void OutwardVector(int dir, out float dx, out float dz) {
        // Only the low two bits of dir count, in TrapDir's N, W, S, E order: 0 is +Z, 1 is -X, 2
        // is -Z, 3 is +X.
        switch (dir & 3) {
            case 0:  dx = 0f;  dz = 1f;  break;
            case 1:  dx = -1f; dz = 0f;  break;
            case 2:  dx = 0f;  dz = -1f; break;
            default: dx = 1f;  dz = 0f;  break;
        }
    }
}
