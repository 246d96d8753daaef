// Stand-in for the game's scene data: the prefabs that the plugin reads (bosses with their trophies,
// their guardian stones, the start platform, a stone wall, the hammer and the items of the
// recipes), and the start temple that a new world gets.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Prefabs
{
    static readonly (string boss, string name, string key, string trophy, string power, string powerName)[] Bosses =
    {
        ("Eikthyr", "$enemy_eikthyr", "defeated_eikthyr", "TrophyEikthyr", "GP_Eikthyr", "$se_eikthyr_name"),
        ("gd_king", "$enemy_gdking", "defeated_gdking", "TrophyTheElder", "GP_TheElder", "$se_theelder_name"),
        ("Bonemass", "$enemy_bonemass", "defeated_bonemass", "TrophyBonemass", "GP_Bonemass", "$se_bonemass_name"),
    };

    static GameObject holder;

    static GameObject Make(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent((parent ?? holder).transform, false);
        return go;
    }

    static ItemDrop Item(List<GameObject> items, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var drop = Make(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_icons = new[] { new Sprite { name = name + "_icon" } };
        items.Add(drop.gameObject);
        return drop;
    }

    internal static void Build(out List<GameObject> items, out List<StatusEffect> effects, out List<GameObject> prefabs)
    {
        holder = new GameObject("prefabs");
        // The prefabs live in the scene under this inactive holder, so their components never
        // wake. In Unity, prefabs are assets kept outside the scene.
        holder.SetActive(false);
        items = new List<GameObject>();
        effects = new List<StatusEffect>();
        prefabs = new List<GameObject>();
        foreach (string name in new[] { "Stone", "Wood", "Flint", "RoundLog", "GreydwarfEye", "ElderBark", "Guck", "Thunderstone" }) Item(items, name);

        var wall = Make("stone_wall_1x1");
        wall.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = wall.AddComponent<Piece>();
        piece.m_name = "$piece_stonewall1x1";
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 6 } };
        var table = Make("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.Add(wall);
        Item(items, "Hammer", ItemDrop.ItemData.ItemType.Tool).m_itemData.m_shared.m_buildPieces = table;

        var platform = Make("StartPlatform");
        platform.AddComponent<ZNetView>().m_persistent = true;
        Make("guide", platform).AddComponent<GuidePoint>();
        prefabs.AddRange(new[] { wall, platform });

        foreach (var b in Bosses)
        {
            ItemDrop trophy = Item(items, b.trophy, ItemDrop.ItemData.ItemType.Trophy);
            var boss = Make(b.boss);
            boss.AddComponent<ZNetView>();
            Character ch = boss.AddComponent<Character>();
            ch.m_name = b.name;
            ch.m_defeatSetGlobalKey = b.key;
            boss.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });

            var power = new StatusEffect { name = b.power, m_name = b.powerName };
            effects.Add(power);
            var stone = Make("BossStone_" + b.boss);
            stone.AddComponent<ZNetView>().m_persistent = true;
            ItemStand stand = Make("itemstand", stone).AddComponent<ItemStand>();
            stand.m_guardianPower = power;
            stand.m_supportedItems.Add(trophy);
            stone.AddComponent<BossStone>().m_itemStand = stand;
            Make("guide", stone).AddComponent<GuidePoint>();
            prefabs.AddRange(new[] { boss, stone });
        }
        prefabs.AddRange(items);
    }

    // A new world's start temple at the origin: the platform and the boss stones in a ring.
    internal static void PlaceTemple()
    {
        ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 temple);
        Object.Instantiate(ZNetScene.instance.GetPrefab("StartPlatform"), temple);
        for (int i = 0; i < Bosses.Length; i++)
        {
            float angle = i * 2 * Mathf.PI / Bosses.Length;
            Object.Instantiate(ZNetScene.instance.GetPrefab("BossStone_" + Bosses[i].boss), temple + new Vector3(Mathf.Sin(angle) * 8, 0, Mathf.Cos(angle) * 8));
        }
        Game.Say("the start temple stands at " + temple);
    }
}
