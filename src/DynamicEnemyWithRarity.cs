/*
 * A spawn entry whose rarity follows a config value, optionally multiplied by a second config
 * value. The rarity is recalculated whenever either setting changes.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace Alnolin
{
    internal class DynamicEnemyWithRarity : SpawnableEnemyWithRarity
    {
        public ConfigEntry<int> ConfigEntry { get; private set; }

        public ConfigEntry<int> Multiplier;

        public DynamicEnemyWithRarity(EnemyType newEnemy, int newRarity) : base(newEnemy, newRarity)
        {
        }

        public static DynamicEnemyWithRarity From(ConfigEntry<int> config, EnemyType enemyDef, ConfigEntry<int> mult = null)
        {
            DynamicEnemyWithRarity use = new DynamicEnemyWithRarity(enemyDef, 0)
            {
                enemyType = enemyDef,
                ConfigEntry = config,
                Multiplier = mult
            };
            // Computes the starting rarity before subscribing. For example, a config of 5 with a
            // multiplier of 3 gives rarity 15, and a config of -2 is clamped to 0.
            use.OnChanged(null, null);
            config.SettingChanged += use.OnChanged;
            if (mult != null)
            {
                mult.SettingChanged += use.OnChanged;
            }
            return use;
        }

        private void OnChanged(object sender, EventArgs args)
        {
            rarity = Mathf.Max(0, ConfigEntry.Value);
            if (Multiplier != null)
            {
                // The clamp to zero applies only to the base value, before the multiplication.
                rarity *= Multiplier.Value;
            }
        }
    }
}
