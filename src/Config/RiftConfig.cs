/*
 * Reads two optional feature sections from an already-parsed JSON object into typed settings
 * objects. Each FromJson builds a throwaway default instance and passes its field values to the
 * RiftJson getters as per-key fallbacks, so the field initializers act as the default values in
 * both places. ConfigurationManagerAttributes is a separate holder with a single optional ordering
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Rift.Config
{
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so the state where no order is set stays distinct from an explicit 0.
        /// </summary>
        public int? Order;
    }

    internal class EmberRelayConfig
    {
        /// <summary>
        /// The fallbacks come from a fresh default instance rather than repeated literals, so
        /// editing an initializer below changes both the plain default and the JSON fallback. Any
        /// non-empty dictionary sets Present, even one with only unrecognized keys: for example
        /// {"foo":1} yields Present true with Enabled still false.
        /// </summary>
        internal static EmberRelayConfig FromJson(Dictionary<string, object> o)
        {
            EmberRelayConfig defaults = new EmberRelayConfig();
            return new EmberRelayConfig
            {
                Present = o != null && o.Count > 0,
                Enabled = RiftJson.GetBool(o, "enabled", defaults.Enabled),
                FirstDelay = RiftJson.GetNum(o, "firstDelay", defaults.FirstDelay),
                Interval = RiftJson.GetNum(o, "interval", defaults.Interval),
                GapSeconds = RiftJson.GetNum(o, "gapSeconds", defaults.GapSeconds),
                TotemDistMin = RiftJson.GetNum(o, "totemDistMin", defaults.TotemDistMin),
                TotemDistMax = RiftJson.GetNum(o, "totemDistMax", defaults.TotemDistMax),
                SeparationMin = RiftJson.GetNum(o, "separationMin", defaults.SeparationMin),
                SeparationMax = RiftJson.GetNum(o, "separationMax", defaults.SeparationMax),
                IgniteRadius = RiftJson.GetNum(o, "igniteRadius", defaults.IgniteRadius),
                IgniteSeconds = RiftJson.GetNum(o, "igniteSeconds", defaults.IgniteSeconds),
                RelaySteps = RiftJson.GetInt(o, "relaySteps", defaults.RelaySteps),
                StepSeconds = RiftJson.GetNum(o, "stepSeconds", defaults.StepSeconds),
                FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", defaults.FailDamagePercent),
                SuccessHealPercent = RiftJson.GetNum(o, "successHealPercent", defaults.SuccessHealPercent),
                SuccessStaggerSeconds = RiftJson.GetNum(o, "successStaggerSeconds", defaults.SuccessStaggerSeconds),
                TotemPrefab = RiftJson.GetStr(o, "totemPrefab", defaults.TotemPrefab),
            };
        }

        /// <summary>
        /// Records whether a section was supplied at all. It is independent of Enabled, so a
        /// section that is present can still be switched off.
        /// </summary>
        public bool Present = false;
        /// <summary>
        /// Starts false, so the section has to set "enabled" explicitly for it to turn on.
        /// </summary>
        public bool Enabled = false;
        public double FirstDelay = 25d;
        public double Interval = 120d;
        public double GapSeconds = 20d;
        /// <summary>
        /// Each bound of a min/max pair is read on its own. Overriding only totemDistMin with 8
        /// keeps the default max and gives the range 8 to 10.
        /// </summary>
        public double TotemDistMin = 6d;
        public double TotemDistMax = 10d;
        /// <summary>
        /// The separation bounds follow the same independent per-key fallback as the totem distance
        /// pair above.
        /// </summary>
        public double SeparationMin = 16d;
        public double SeparationMax = 24d;
        public double IgniteRadius = 2.2;
        public double IgniteSeconds = 1.5;
        public double StepSeconds = 12d;
        public double FailDamagePercent = 35d;
        public double SuccessHealPercent = 35d;
        public double SuccessStaggerSeconds = 2d;
        /// <summary>
        /// This is the only integer field, read through GetInt rather than GetNum.
        /// </summary>
        public int RelaySteps = 2;
        public string TotemPrefab = "goblin_totempole";
    }

    internal class ChainedBondConfig
    {
        /// <summary>
        /// Same pattern as EmberRelayConfig.FromJson: a default instance supplies every fallback,
        /// and Present reflects only a non-null, non-empty dictionary.
        /// </summary>
        internal static ChainedBondConfig FromJson(Dictionary<string, object> o)
        {
            ChainedBondConfig defaults = new ChainedBondConfig();
            return new ChainedBondConfig
            {
                Present = o != null && o.Count > 0,
                Enabled = RiftJson.GetBool(o, "enabled", defaults.Enabled),
                FirstDelay = RiftJson.GetNum(o, "firstDelay", defaults.FirstDelay),
                Interval = RiftJson.GetNum(o, "interval", defaults.Interval),
                GapSeconds = RiftJson.GetNum(o, "gapSeconds", defaults.GapSeconds),
                FormSeconds = RiftJson.GetNum(o, "formSeconds", defaults.FormSeconds),
                DurationSeconds = RiftJson.GetNum(o, "durationSeconds", defaults.DurationSeconds),
                MaxLength = RiftJson.GetNum(o, "maxLength", defaults.MaxLength),
                SnapGraceSeconds = RiftJson.GetNum(o, "snapGraceSeconds", defaults.SnapGraceSeconds),
                MinCrossLength = RiftJson.GetNum(o, "minCrossLength", defaults.MinCrossLength),
                BossHitRadius = RiftJson.GetNum(o, "bossHitRadius", defaults.BossHitRadius),
                ChargeSeconds = RiftJson.GetNum(o, "chargeSeconds", defaults.ChargeSeconds),
                SnapDamagePercent = RiftJson.GetNum(o, "snapDamagePercent", defaults.SnapDamagePercent),
                FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", defaults.FailDamagePercent),
                StaggerSeconds = RiftJson.GetNum(o, "staggerSeconds", defaults.StaggerSeconds),
                VulnSeconds = RiftJson.GetNum(o, "vulnSeconds", defaults.VulnSeconds),
                VulnPercent = RiftJson.GetNum(o, "vulnPercent", defaults.VulnPercent),
            };
        }

        /// <summary>
        /// True only when a non-empty section object was passed, whatever keys it contains.
        /// </summary>
        public bool Present = false;
        public bool Enabled = false;
        /// <summary>
        /// The defaults here (50 and 150) differ from EmberRelayConfig's (25 and 120), while
        /// GapSeconds shares the value 20.
        /// </summary>
        public double FirstDelay = 50d;
        public double Interval = 150d;
        public double GapSeconds = 20d;
        public double FormSeconds = 2d;
        public double DurationSeconds = 22d;
        /// <summary>
        /// MaxLength and MinCrossLength fall back independently, so overriding one leaves the other
        /// at its default of 18 or 6.
        /// </summary>
        public double MaxLength = 18d;
        public double SnapGraceSeconds = 0.75;
        public double MinCrossLength = 6d;
        public double BossHitRadius = 3d;
        public double ChargeSeconds = 4d;
        public double SnapDamagePercent = 12d;
        public double FailDamagePercent = 15d;
        public double StaggerSeconds = 3d;
        public double VulnSeconds = 8d;
        /// <summary>
        /// Like the other percent fields, this keeps the number exactly as read, with a default of
        /// 25.
        /// </summary>
        public double VulnPercent = 25d;
    }
}
