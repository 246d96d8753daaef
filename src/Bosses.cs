/*
 * Works out which boss defeat keys exist and which guardian power each boss stone grants, then
 * patches the game's global-key queries so a player on a team sees that team's boss keys instead
 * of the world's. Learn fills PowerKey, KeyName and StonePrefabs from the scene's prefabs. KeyOf,
 * Earned and the KeyView patches read those tables together with Client's team view. KeyView
 * changes answers only for boss keys, and only while TeamView holds and Raw is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvoysOfOdin;

// Boss defeat keys and the guardian powers they belong to: read from the prefabs, with the
// known power-to-key pairs as a fallback.
internal static class Bosses
{
    /// <summary>
    /// Keyed case-insensitively by guardian power name. Learn copies a pair into PowerKey only when
    /// reading the prefabs found no key for that power.
    /// </summary>
    private static readonly Dictionary<string, string> fallback = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "GP_Eikthyr", "defeated_eikthyr" },
        { "GP_TheElder", "defeated_gdking" },
        { "GP_Bonemass", "defeated_bonemass" },
        { "GP_Moder", "defeated_dragon" },
        { "GP_Yagluth", "defeated_goblinking" },
        { "GP_Queen", "defeated_queen" },
        { "GP_Fader", "defeated_fader" },
        { "GP_Ashlands", "defeated_fader" },
    };

    internal static readonly Dictionary<string, string> PowerKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, string> KeyName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Seeded from the game's enum, then extended by Learn with each boss's own defeat key, so
    /// IsBossKey also knows keys the enum lacks.
    /// </summary>
    private static readonly HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static readonly List<GameObject> StonePrefabs = new List<GameObject>();

    static Bosses()
    {
        // Only enum names that begin with "defeated_" are kept, stored in lowercase.
        foreach (string name in Enum.GetNames(typeof(GlobalKeys)))
            if (name.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase))
                keys.Add(name.ToLowerInvariant());
    }

    internal static bool IsBossKey(string key) => !string.IsNullOrEmpty(key) && keys.Contains(key.Trim());
    internal static IEnumerable<string> Keys => keys;

    internal static void Learn(ZNetScene scene)
    {
        // Maps a trophy prefab name to its boss's defeat key. If two bosses drop the same trophy,
        // the later prefab wins.
        Dictionary<string, string> itemKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Cleared so that a repeated Learn does not list a stone twice. The other tables are only
        // added to or overwritten.
        StonePrefabs.Clear();
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            Character ch = prefab.GetComponent<Character>();
            if (ch != null && !string.IsNullOrEmpty(ch.m_defeatSetGlobalKey))
            {
                string key = ch.m_defeatSetGlobalKey.ToLowerInvariant();
                keys.Add(key);
                KeyName[key] = ch.m_name;
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                if (drop != null)
                    foreach (CharacterDrop.Drop d in drop.m_drops)
                        if (d?.m_prefab != null && d.m_prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                            itemKey[d.m_prefab.name] = key;
            }
        }
        // A second pass is needed because the trophy-to-key map must be complete before the
        // stones' supported items can be matched against it.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            ItemStand stand = prefab.GetComponent<BossStone>()?.m_itemStand;
            if (stand == null || stand.m_guardianPower == null) continue; // not one of the boss stones
            StonePrefabs.Add(prefab);
            foreach (ItemDrop item in stand.m_supportedItems)
                if (item != null && itemKey.TryGetValue(item.name, out string key))
                    PowerKey[stand.m_guardianPower.name] = key;
        }
        foreach (KeyValuePair<string, string> pair in fallback)
            if (!PowerKey.ContainsKey(pair.Key)) PowerKey[pair.Key] = pair.Value;
        Plugin.Log("bosses: " + keys.Count + " defeat keys; powers " +
            string.Join(", ", PowerKey.Select(p => p.Key + "=" + p.Value)) + "; " + StonePrefabs.Count + " guardian stones (" +
            string.Join(", ", StonePrefabs.Select(s => s.name)) + ")");
    }

    /// <summary>
    /// The name goes through Utils.GetPrefabName before lookup. For example, "GP_Eikthyr" yields
    /// "defeated_eikthyr" through the fallback unless a prefab says otherwise. Null or empty gives
    /// null, which Access.Earned treats as earned.
    /// </summary>
    internal static string KeyOf(string power) => string.IsNullOrEmpty(power) ? null : (PowerKey.TryGetValue(Utils.GetPrefabName(power), out string key) ? key : null);
    /// <summary>
    /// An unknown key is shown as itself; null becomes "".
    /// </summary>
    internal static string BossName(string key) => key != null && KeyName.TryGetValue(key, out string name) ? name : key ?? "";

    /// <summary>
    /// Every part must hold: a server running the mod, per-team rules, a received view and a local
    /// player. Otherwise Earned is always true and KeyView leaves the game's answers alone.
    /// </summary>
    internal static bool TeamView => Client.ServerHasMod && Client.Rules.PerTeam && Client.View != null && Player.m_localPlayer != null;
    internal static bool Earned(string power) => Access.Earned(power, KeyOf, Client.View?.Keys, TeamView);

    internal static void KeysChanged() => Player.m_localPlayer?.UpdateEvents();
}

// A team sees only the team's own boss keys: a boss felled by someone else is absent from the
// player's keys until the team has it. Raw mode asks the world's own keys.
[HarmonyPatch]
internal static class KeyView
{
    internal static bool Raw;

    private static bool Seen(string key, out bool has)
    {
        has = false;
        // False means "keep the game's answer". The key is trimmed and lowercased before it is
        // checked against the team's keys.
        if (Raw || !Bosses.TeamView || !Bosses.IsBossKey(key)) return false;
        has = Client.View.Keys.Contains(key.Trim().ToLowerInvariant());
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new Type[] { typeof(string), typeof(string) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
    private static void ByName(string name, ref string value, ref bool __result)
    {
        if (!Seen(name, out bool has)) return;
        // The world lacks the key but the team holds it: the caller gets true with an empty value.
        // When both hold it, the world's value is kept.
        if (has && !__result) value = "";       // a key held only by the team has no value
        if (!has) value = null;
        __result = has;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new Type[] { typeof(GlobalKeys) })]
    private static void ByEnum(GlobalKeys key, ref bool __result)
    {
        // The enum name is the key text, for example GlobalKeys.defeated_bonemass gives
        // "defeated_bonemass".
        if (Seen(key.ToString(), out bool has)) __result = has;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKeyExact))]
    private static void Exact(string fullLine, ref bool __result)
    {
        if (Seen(fullLine, out bool has)) __result = has;
    }

    // The key list shows the team's boss keys instead of the world's.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKeys))]
    private static void List(ref List<string> __result)
    {
        if (Raw || !Bosses.TeamView || __result == null) return;
        // World boss keys the team lacks are dropped first. The team's keys are then added,
        // skipping any already listed.
        __result.RemoveAll(k => Bosses.IsBossKey(k) && !Client.View.Keys.Contains(k.ToLowerInvariant()));
        foreach (string k in Client.View.Keys) if (!__result.Contains(k)) __result.Add(k);
    }
}
