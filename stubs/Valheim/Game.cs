// Stand-in for Valheim's game classes that the plugin names: the game and its player, characters
// and bosses, items, pieces and guardian stones, texts and popups. Plain behaviour only: what the
// game does on its own, printed to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(string name) { int at = name.IndexOf('('); return (at >= 0 ? name[..at] : name).Trim(); }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i + 1 < text.Length) b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IRemoved { void OnRemoved(); }
public class EffectList { }
public class GuidePoint : MonoBehaviour { }
public class StatusEffect : ScriptableObject { public string m_name = ""; }
public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center = 2 } }
/// <summary>
/// Always false here; in Valheim it is true while the inventory panel is open.
/// </summary>
public static class InventoryGui { public static bool IsVisible() => false; }
/// <summary>
/// Always false here; in Valheim it is true while the in-game menu is open.
/// </summary>
public static class Menu { public static bool IsVisible() => false; }

public class Localization
{
    static Localization current;
    public static Localization instance => current ??= new Localization(Program.Language);
    readonly string language;
    readonly Dictionary<string, string> words = new Dictionary<string, string>();

    Localization(string language)
    {
        this.language = language;
        bool ru = language == "Russian";
        foreach (var (key, en, rus) in new[] {
            ("KEY_Use", "E", "E"), ("menu_yes", "Yes", "Да"), ("menu_no", "No", "Нет"), ("KEY_AltPlace", "Shift", "Shift"),
            ("enemy_eikthyr", "Eikthyr", "Эйктюр"), ("enemy_gdking", "The Elder", "Древний"), ("enemy_bonemass", "Bonemass", "Костемасса"),
            ("se_eikthyr_name", "Eikthyr", "Эйктюр"), ("se_theelder_name", "The Elder", "Древний"), ("se_bonemass_name", "Bonemass", "Костемасса"),
            ("piece_stonewall1x1", "Stone wall", "Каменная стена"), ("piece_guardianstone", "Guardian stone", "Камень силы"),
            ("piece_itemstand_attach", "Offer", "Поднести"), ("guardianstone_hook_activate", "Take the power", "Взять силу"),
            ("msg_newpower", "Your guardian power:", "Ваша сила:"), ("msg_missingitem", "Offer the boss's trophy first", "Сначала поднесите трофей босса"),
            ("msg_cantoffer", "That can't be offered here", "Это сюда не поднести"), ("msg_offered", "Offered:", "Поднесено:"),
            ("msg_invalidplacement", "Invalid placement", "Здесь строить нельзя"), ("msg_missingrequirement", "Missing materials", "Не хватает материалов"),
            ("msg_powerused", "Power used:", "Сила применена:"), ("msg_nopower", "You have no guardian power", "У вас нет силы"),
        })
            words[key] = ru ? rus : en;
    }

    public string GetSelectedLanguage() => language;
    public void AddWord(string key, string text) => words[key] = text;
    /// <summary>
    /// A token with no word stays as typed, dollar sign included; Valheim shows such a token's name
    /// in square brackets instead.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class PopupBase { }

public class YesNoPopup : PopupBase
{
    internal readonly string header, text;
    internal readonly Action yes, no;
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool closeOnEscape = true)
    { this.header = header; this.text = text; yes = yesCallback; no = noCallback; }
}

public class UnifiedPopup
{
    public static UnifiedPopup instance { get; } = new UnifiedPopup();
    public TMP_Text buttonRightText = new TextMeshProUGUI(), buttonLeftText = new TextMeshProUGUI();
    internal YesNoPopup current;
    bool shown;

    public static bool IsAvailable() => true;
    public static bool IsVisible() => instance.current != null;
    /// <summary>
    /// Each push replaces the popup on screen, and Pop clears it outright; Valheim keeps pushed
    /// popups on a stack and shows the one beneath after a pop.
    /// </summary>
    public static void Push(PopupBase popup)
    {
        instance.current = (YesNoPopup)popup;
        instance.shown = false;
        instance.buttonRightText.text = Localization.instance.Localize("$menu_yes");
        instance.buttonLeftText.text = Localization.instance.Localize("$menu_no");
    }
    public static void Pop() => instance.current = null;

    // Shown once, at the end of the frame it was pushed in, with its buttons as they were set.
    internal void Show()
    {
        if (current == null || shown) return;
        shown = true;
        Game.Print($"[Popup] {current.header}: {current.text} [no: {buttonLeftText.text}] [yes: {buttonRightText.text}]");
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material = 1, Trophy = 13, Tool = 19 }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_groundOnly, m_noInWater, m_clipGround, m_canBeRemoved = true, m_allowedInDungeons;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects); }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public StatusEffect GetStatusEffect(string name) => m_StatusEffects.FirstOrDefault(s => s.name == name);
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";
    public ZNetView m_nview;
    internal long killer;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public virtual bool IsPlayer() => false;
    public virtual void Message(MessageHud.MessageType type, string msg) { }

    // A boss's death, on its owner: the world's key, the trophy to the killer, and it is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath()
    {
        if (IsPlayer()) { Game.instance.PlayerDied((Player)this); return; }
        Game.Say(Localization.instance.Localize(m_name) + " died");
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        // Here the drops go straight to the killer through a GiveItem call; in Valheim,
        // CharacterDrop spawns them on the ground where the character died, for anyone to pick up.
        foreach (CharacterDrop.Drop d in GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>())
            ZRoutedRpc.instance.InvokeRoutedRPC(killer, "GiveItem", d.m_prefab.name);
        ZNetScene.instance.Destroy(gameObject);
    }

    internal void Die(long by) { killer = by; OnDeath(); }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}

public class Humanoid : Character
{
    internal readonly Dictionary<string, int> inventory = new Dictionary<string, int>();
    internal int Count(string item) => inventory.TryGetValue(item, out int n) ? n : 0;
    internal void Add(string item, int n) { inventory[item] = Count(item) + n; if (inventory[item] <= 0) inventory.Remove(item); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, MoreSpace }
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public StatusEffect m_guardianSE;
    internal GameObject selected;
    internal bool ghostValid;
    static GameObject ghosts;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();
    public bool HaveUniqueKey(string key) => Game.instance.GetPlayerProfile().uniques.Contains(key);
    public void AddUniqueKey(string key) { Game.instance.GetPlayerProfile().uniques.Add(key); Game.Say("character key added: " + key); }
    // The game refreshes which random events may come from the keys; the stand-in has no events.
    public void UpdateEvents() { }
    public override void Message(MessageHud.MessageType type, string msg) { if (this == m_localPlayer) Game.Print($"[{type}] {Localization.instance.Localize(msg)}"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Game.Say($"{Game.instance.GetPlayerProfile().GetName()} spawned at {Game.Where(transform.position)}");

    // A ghost of the selected piece at the spot: a copy that never wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(Vector3 spot)
    {
        if (ghosts == null) { ghosts = new GameObject("ghosts"); ghosts.SetActive(false); }
        if (m_placementGhost != null) DestroyImmediate(m_placementGhost);
        m_placementGhost = Instantiate(selected, ghosts.transform);
        m_placementGhost.transform.position = spot;
        // Validity rests on the water level alone here; Valheim also weighs the ground, free
        // space, no-build zones and the piece's own flags such as m_groundOnly.
        bool land = spot.y >= ZoneSystem.instance.m_waterLevel;
        m_placementStatus = land ? PlacementStatus.Valid : PlacementStatus.Invalid;
        SetPlacementGhostValid(land);
    }

    public void SetPlacementGhostValid(bool valid) => ghostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        if (piece.m_resources.Any(r => Count(r.m_resItem.name) < r.m_amount)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        foreach (Piece.Requirement r in piece.m_resources) Add(r.m_resItem.name, -r.m_amount);
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        Game.Say($"built {Utils.GetPrefabName(placed.name)} at {placed.transform.position}");
        return true;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance.GetStatusEffect(name);
        Message(MessageHud.MessageType.Center, "$msg_newpower " + m_guardianSE?.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) { Message(MessageHud.MessageType.Center, "$msg_nopower"); return false; }
        Message(MessageHud.MessageType.Center, "$msg_powerused " + m_guardianSE.m_name);
        return true;
    }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_guardianstone";
    public StatusEffect m_guardianPower;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    ZNetView View => GetComponentInParent<ZNetView>();
    string Item => View != null && View.IsValid() ? View.GetZDO().GetString("item") : "";

    public bool HaveAttachment() => Item != "";
    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(HaveAttachment() && m_guardianPower != null
        ? $"<color=orange>{m_guardianPower.m_name}</color>\n[<color=yellow><b>$KEY_Use</b></color>] $guardianstone_hook_activate"
        : $"{m_name}\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!HaveAttachment()) { user.Message(MessageHud.MessageType.Center, "$msg_missingitem"); return false; }
        if (m_guardianPower != null && user is Player p) p.SetGuardianPower(m_guardianPower.name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment()) return false;
        string name = item.m_dropPrefab.name;
        if (!m_supportedItems.Any(i => i.name == name)) { user.Message(MessageHud.MessageType.Center, "$msg_cantoffer"); return true; }
        View.GetZDO().Set("item", name);
        user.Add(name, -1);
        user.Message(MessageHud.MessageType.Center, "$msg_offered " + name);
        return true;
    }

    // The item falls to the ground, and the player at hand picks it up.
    public void DropItem()
    {
        string name = Item;
        if (name == "") return;
        View.GetZDO().Set("item", "");
        Game.Say(name + " dropped from the stand");
        Player.m_localPlayer?.Add(name, 1);
    }
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public string m_setsWorldKey = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Game.Say("a guardian stone stands at " + transform.position);
}

public class PlayerProfile
{
    readonly string file, name;
    internal Vector3? logout, custom;
    internal readonly HashSet<string> uniques = new HashSet<string>();

    // The character's file in the data folder: its logout point, bed and keys.
    internal PlayerProfile(string folder, string name)
    {
        this.name = name;
        file = Path.Combine(folder, "characters", name + ".txt");
        if (!File.Exists(file)) return;
        foreach (string line in File.ReadAllLines(file))
        {
            string[] p = line.Split(' ');
            Vector3 V() => new Vector3(float.Parse(p[1]), float.Parse(p[2]), float.Parse(p[3]));
            if (p[0] == "logout") logout = V(); else if (p[0] == "bed") custom = V(); else if (p[0] == "key") uniques.Add(p[1]);
        }
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        static string L(string what, Vector3? v) => v is Vector3 x ? $"{what} {x.x} {x.y} {x.z}\n" : "";
        File.WriteAllText(file, L("logout", logout) + L("bed", custom) + string.Concat(uniques.Select(k => "key " + k + "\n")));
    }

    // The same name is the same character.
    public long GetPlayerID() => Math.Abs(((long)name.GetStableHashCode() << 20) ^ ("id" + name).GetStableHashCode()) + 1;
    public string GetName() => name;
    public bool HaveLogoutPoint() => logout != null;
    public bool HaveCustomSpawnPoint() => custom != null;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public string m_StartLocation = "StartTemple";

    public static void Print(string text) { lock (Console.Out) Console.WriteLine(text); }
    public static void Say(string text) => Print("[Game] " + text);

    // A spot as a player reads it: biome, height above the sea, how far from the start.
    internal static string Where(Vector3 p)
    {
        if (!PlanetPrototype.PlanetApi.Active)
            return $"{p}, {WorldGenerator.instance.GetBiome(p.x, p.z)}, {p.y - WorldGenerator.Sea:F1} m above the sea, {Mathf.Sqrt(p.x * p.x + p.z * p.z):F0} m from the start temple";
        PlanetPrototype.PlanetApi.GeneratedSample(p, out float above, out Heightmap.Biome biome);
        float start = PlanetPrototype.PlanetApi.Radius * PlanetPrototype.PlanetApi.Angle(p, PlanetPrototype.PlanetApi.StartDirection);
        return $"{p} on the planet (lat/lon {PlanetPrototype.PlanetApi.LatLon(p)}), {biome}, {above:F1} m above the sea, {start:F0} m from the start";
    }

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Say("game started" + (m_playerProfile != null ? " for " + m_playerProfile.GetName() : ", dedicated"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.logout = Player.m_localPlayer.transform.position;
        m_playerProfile.Save();
    }

    // Each frame without a character: where it spawns, once that is known.
    void Update()
    {
        if (m_playerProfile == null || Player.m_localPlayer != null) return;
        if (!FindSpawnPoint(out Vector3 point, out bool _, Time.deltaTime)) return;
        var go = new GameObject("Player");
        go.transform.position = point;
        Player.m_localPlayer = go.AddComponent<Player>();
        ZNet.instance.SetReferencePosition(point);
        m_respawnAfterDeath = false;
        m_respawnWait = 0f;
        Player.m_localPlayer.OnSpawned();
    }

    // The game's own: the bed, else the logout point, else the start temple.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = !m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint() && !m_playerProfile.HaveCustomSpawnPoint();
        if (m_playerProfile.custom is Vector3 bed) point = bed;
        else if (usedLogoutPoint) point = m_playerProfile.logout.Value;
        else { ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point); point += new Vector3(0, 1, 6); }
        // Always true at once here; Valheim's returns false, and the caller tries again the next
        // frame, until the area around the chosen point has loaded.
        return true;
    }

    internal void PlayerDied(Player p)
    {
        Say(m_playerProfile.GetName() + " died");
        m_playerProfile.logout = null;
        m_respawnAfterDeath = true;
        Player.m_localPlayer = null;
        DestroyImmediate(p.gameObject);
    }
}
