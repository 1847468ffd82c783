/*
 * Holds optional display hints for one setting: a sort order, a read-only flag and a custom drawer
 * callback.
 */
using System;
using BepInEx.Configuration;

namespace Rift.Config
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? ReadOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
