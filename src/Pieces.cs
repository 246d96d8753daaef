/*
 * Builds the shrine and boss-stone prefabs, registers them with the scene and the hammer, sets
 * their costs, and tells which team a placed piece belongs to. Register is called with the scene.
 * It learns the bosses, makes a hidden holder that survives scene loads, and builds the ledger,
 * the shrine and the stones once each. It then puts them in the scene's prefab list and name
 * table, applies the costs and adds the pieces to the hammer. ApplyRecipes takes the server's
 * rules when the server has the mod and the local settings otherwise, and does nothing while its
 * signature is unchanged. StoneMark and Shrine sit on the placed pieces, and the static Shrine
 * list is what NearOwnShrine scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EnvoysOfOdin
{
    /// The two things a team makes: the Shrine of Odin, and a stone for each boss. Both
    /// are pieces, so they are built with the hammer and can be taken down.
    internal static class Pieces
    {
        /// <summary>
        /// Prefab name of the shrine; its stable hash is the key the scene looks it up by.
        /// </summary>
        internal const string ShrineName  = "EoO_Shrine";
        /// <summary>
        /// ZDO keys stamped on a placed piece: the team id, where 0 means no team, and the team's
        /// name at build time.
        /// </summary>
        internal const string TeamKey     = "eoo_team";
        internal const string TeamNameKey = "eoo_teamname";

        /// <summary>
        /// Inactive parent for every prefab copy, so copies made under it do not wake up as live
        /// world objects.
        /// </summary>
        private static GameObject holder;
        internal static GameObject Shrine;
        internal static GameObject Ledger;
        internal static readonly List<GameObject> Stones = new List<GameObject>();
        /// <summary>
        /// Stable name hashes of every prefab Register has put into the scene.
        /// </summary>
        private static readonly HashSet<int> ours = new HashSet<int>();
        /// <summary>
        /// Signature of the last finished ApplyRecipes run; null until the first one.
        /// </summary>
        private static string applied;

        /// <summary>
        /// Built from the same source as the host defaults, so a stone always has a fallback cost
        /// that does not depend on the current rules.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultStoneRecipes =
            RecipeText.BiomeStones.ToDictionary(s => s.key, s => s.whole);

        /// <summary>
        /// A stone is recognised by its component, not by its name.
        /// </summary>
        internal static bool IsStone(Piece piece)
        {
            return piece != null && piece.GetComponent<StoneMark>() != null;
        }

        internal static bool IsShrine(Piece piece)
        {
            return piece != null && piece.GetComponent<Shrine>() != null;
        }

        internal static void Register(ZNetScene scene)
        {
            // Runs first because Bosses.StonePrefabs is read further down.
            Bosses.Learn(scene);

            if (holder == null)
            {
                holder = new GameObject("EnvoysOfOdin prefabs");
                // Deactivated before anything is parented to it; DontDestroyOnLoad keeps it, and
                // so the prefabs, across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            if (Ledger == null)
            {
                // A bare object carrying only a persistent ZNetView, named by Server.StorePrefab
                // so it can be registered as a networked prefab.
                Ledger = new GameObject(Server.StorePrefab);
                Ledger.transform.SetParent(holder.transform, false);
                Ledger.AddComponent<ZNetView>().m_persistent = true;
            }
            if (Shrine == null)
            {
                // A failure is logged and leaves Shrine null; every later use checks for that.
                try { Shrine = BuildShrine(scene); }
                catch (Exception e) { Plugin.Warn("the Shrine of Odin was not made: " + e); Shrine = null; }
            }
            // The stones are made once and kept.
            if (Stones.Count == 0)
            {
                // The word list is rebuilt together with the stones. If every build fails, Stones
                // stays empty and the next Register tries again.
                Words.Stones.Clear();
                foreach (var boss in Bosses.StonePrefabs)
                {
                    try
                    {
                        var made = BuildStone(boss);
                        if (made != null) { Stones.Add(made); }
                    }
                    catch (Exception e) { Plugin.Warn("the stone from " + boss.name + " was not made: " + e.Message); }
                }
                Words.Refresh();
            }
            // This runs on every call, so a fresh scene gets the prefabs too. Contains stops
            // duplicates in the list, and the dictionary write just overwrites.
            foreach (var prefab in new[] { Ledger, Shrine }.Concat(Stones))
            {
                if (prefab == null) { continue; }
                if (!scene.m_prefabs.Contains(prefab)) { scene.m_prefabs.Add(prefab); }
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                ours.Add(prefab.name.GetStableHashCode());
            }
            // Costs and the hammer are also set here in case ObjectDB is already loaded;
            // ApplyRecipes returns at once if it is not.
            ApplyRecipes();
            Hammer();
        }

        /// Removes the guide points a copied prefab carries.
        private static void Strip(GameObject go)
        {
            // The true argument includes inactive children, which matters because the copies sit
            // under the inactive holder.
            foreach (var guide in go.GetComponentsInChildren<GuidePoint>(true)) { UnityEngine.Object.DestroyImmediate(guide); }
        }

        /// The Shrine of Odin is made from the game's start platform, without its boss
        /// stones and item stands. What it does on top is one component.
        private static GameObject BuildShrine(ZNetScene scene)
        {
            var src = scene.GetPrefab("StartPlatform");
            if (src == null) { Plugin.Warn("the game has no StartPlatform prefab: no Shrine of Odin"); return null; }
            var go = UnityEngine.Object.Instantiate(src, holder.transform, false);
            go.name = ShrineName;
            Strip(go);
            // Only the BossStone and ItemStand components are destroyed; their GameObjects and
            // meshes stay on the copy.
            foreach (var boss in go.GetComponentsInChildren<BossStone>(true)) { UnityEngine.Object.DestroyImmediate(boss); }
            foreach (var stand in go.GetComponentsInChildren<ItemStand>(true)) { UnityEngine.Object.DestroyImmediate(stand); }
            var piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.m_name = "$eoo_shrine";
            piece.m_description = "$eoo_shrine_desc";
            // The icon is null if the game has no Thunderstone item with icons.
            piece.m_icon = Icon(scene, "Thunderstone");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = true;
            piece.m_noInWater = true;
            piece.m_clipGround = true;
            piece.m_canBeRemoved = true;
            piece.m_allowedInDungeons = false;
            piece.m_placeEffect = PlaceEffect(scene);
            go.AddComponent<Shrine>();
            Plugin.Log("EoO_Shrine made from StartPlatform");
            return go;
        }

        /// A stone is a copy of a boss's own stone. It sets no world key, and its name and
        /// icon come from the boss's power and the item its stand takes.
        private static GameObject BuildStone(GameObject src)
        {
            // Requires a BossStone with a stand on the source; otherwise this throws, and
            // Register's catch logs and skips that boss.
            var stand = src.GetComponent<BossStone>().m_itemStand;
            var go = UnityEngine.Object.Instantiate(src, holder.transform, false);
            go.name = "EoO_" + src.name;
            Strip(go);
            go.GetComponent<BossStone>().m_setsWorldKey = "";
            // The power's name feeds both the text key and StoneMark.Power: a power named "GP_X"
            // gives "eoo_stone_gp_x".
            string power = stand.m_guardianPower.name;
            string word = "eoo_stone_" + power.ToLowerInvariant();
            Words.Stones.Add((word, stand.m_guardianPower.m_name));
            var piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.m_name = "$" + word;
            piece.m_description = "$eoo_stone_desc";
            var item = stand.m_supportedItems.FirstOrDefault(i => i != null);
            var icons = item?.m_itemData?.m_shared?.m_icons;
            // Falls back to the shrine's icon, which exists here only because Register builds the
            // shrine before the stones.
            piece.m_icon = icons != null && icons.Length > 0 ? icons[0] : (Shrine != null ? Shrine.GetComponent<Piece>().m_icon : null);
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = true;
            piece.m_noInWater = true;
            piece.m_clipGround = true;
            piece.m_canBeRemoved = true;
            piece.m_allowedInDungeons = false;
            piece.m_placeEffect = Shrine != null ? Shrine.GetComponent<Piece>().m_placeEffect : new EffectList();
            // Power is a public field, so Unity copies it with the prefab into every placed stone.
            var mark = go.AddComponent<StoneMark>();
            mark.Power = power;
            return go;
        }

        /// One icon per thing in the build menu.
        private static Sprite Icon(ZNetScene scene, string item)
        {
            var icons = scene.GetPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// The place effect of a stone wall.
        private static EffectList PlaceEffect(ZNetScene scene)
        {
            Piece wall = scene.GetPrefab("stone_wall_1x1")?.GetComponent<Piece>();
            return wall != null ? wall.m_placeEffect : new EffectList();
        }

        /// The shrine and the stones are built with the hammer.
        internal static void Hammer()
        {
            // If ObjectDB or the hammer is not there yet this changes nothing; the ObjectDB hooks
            // call it again later.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null) { return; }
            foreach (var prefab in new[] { Shrine }.Concat(Stones))
            {
                // The Contains check keeps repeated calls from adding a piece twice.
                if (prefab != null && !table.m_pieces.Contains(prefab)) { table.m_pieces.Add(prefab); }
            }
        }

        /// What a piece costs is the host's to say. The prefab holds the defaults, and
        /// the setting lines get to overwrite them.
        internal static void ApplyRecipes()
        {
            if (!ItemsReady) { return; }
            HostRules rules = Client.ServerHasMod ? Client.Rules : HostRules.Local();
            // For example "<recipes key>|12345|6|True"; a new ObjectDB instance, a changed stone
            // count or the shrine appearing each force a rerun.
            string sig = rules.RecipesKey + "|" + ObjectDB.instance.GetInstanceID() + "|" + Stones.Count + "|" + (Shrine != null);
            if (sig == applied) { return; }
            // The fallback is the setting's declared default, which is null before the settings
            // are bound.
            var shrine = Requirements(rules.ShrineRecipe, Plugin.ShrineRecipe?.DefaultValue as string);
            // A null result means no item resolved, so the prefab keeps the costs it already has.
            if (Shrine != null && shrine != null) { Shrine.GetComponent<Piece>().m_resources = shrine; }
            var log = new StringBuilder("costs: shrine " + Describe(shrine));
            foreach (var stone in Stones)
            {
                // The key may be null; the log then shows "?".
                string key = Bosses.KeyOf(stone.GetComponent<StoneMark>().Power);
                string text = RecipeText.StoneFor(key, rules.StoneRecipes, rules.StoneRecipe);
                string fallback = RecipeText.StoneFor(key, DefaultStoneRecipes, Plugin.StoneRecipe?.DefaultValue as string);
                var r = Requirements(text, fallback);
                if (r != null) { stone.GetComponent<Piece>().m_resources = r; }
                log.Append("; " + stone.name + " (" + (key ?? "?") + ") " + Describe(r));
            }
            // Set only after every piece is done, so a run that throws midway is repeated next
            // time.
            applied = sig;
            Plugin.Debug(log.ToString());
        }

        private static bool ItemsReady
        {
            // ObjectDB can exist before its items are loaded; finding Wood shows that item prefabs
            // are available.
            get { return ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0 && ObjectDB.instance.GetItemPrefab("Wood") != null; }
        }

        private static string Describe(Piece.Requirement[] r)
        {
            // "(kept)" marks a piece whose existing costs were left unchanged.
            return r == null ? "(kept)" : string.Join(", ", r.Select(x => x.m_resItem.name + ":" + x.m_amount));
        }

        private static Piece.Requirement[] Requirements(string recipe, string fallback)
        {
            var list = new List<Piece.Requirement>();
            foreach ((string name, int amount) in RecipeText.Parse(recipe))
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                // An unknown item is skipped with a warning, and the other items of the recipe
                // still count.
                if (item == null) { Plugin.Warn("recipe: no item '" + name + "' in the game (the setting's value: '" + recipe + "')"); continue; }
                // m_recover makes the game hand the resources back when the piece is taken down.
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            if (list.Count == 0)
            {
                // Only one fallback step is taken, because the recursive call passes null. If
                // "Foo:3" names no item, the list is empty and the fallback "Stone:20,Wood:10" is
                // tried; a fallback equal to the recipe itself, or a null fallback, gives null.
                return fallback != null && fallback != recipe ? Requirements(fallback, null) : null;
            }
            return list.ToArray();
        }

        /// Which team a piece was built for, and the name it had then.
        internal static int TeamOf(ZNetView nview)
        {
            // A missing or invalid view reads the same as an unstamped piece: 0.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(TeamKey, 0) : 0;
        }

        internal static string TeamNameOf(ZNetView nview)
        {
            return nview != null && nview.IsValid() ? nview.GetZDO().GetString(TeamNameKey, "") : "";
        }

        /// A stone may only stand within reach of a shrine of the player's own team.
        internal static bool NearOwnShrine(Vector3 point)
        {
            // With no team view, a stone fits nowhere.
            if (Client.View == null) { return false; }
            // The radius comes from Client.Rules, and the distance check below includes the edge.
            float radius = Client.Rules.StoneRadius;
            // Every live shrine is checked; destroyed entries compare equal to null and are
            // skipped.
            foreach (var shrine in EnvoysOfOdin.Shrine.All)
            {
                if (shrine != null
                    && Client.Member(TeamOf(shrine.nview))
                    && Vector3.Distance(shrine.transform.position, point) <= radius)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// Marks a piece as a boss stone and knows the team it was built for.
    public sealed class StoneMark : MonoBehaviour, IRemoved
    {
        public string Power;
        internal ZNetView nview;
        internal ItemStand stand;

        /// <summary>
        /// Cached once, since Team and OnRemoved read them later.
        /// </summary>
        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // The stand is a child of the piece: GetComponent would find
            // only one on the piece itself.
            stand = GetComponentInChildren<ItemStand>();
        }

        /// When the stone is taken down, the item on its stand is dropped.
        public void OnRemoved()
        {
            // Nothing happens unless the view is valid and the stand actually holds an item.
            if (stand == null || nview == null || !nview.IsValid() || !stand.HaveAttachment()) { return; }
            // Takes ownership of the stone's view before the stand drops its item.
            nview.ClaimOwnership();
            stand.DropItem();
        }

        internal int Team
        {
            // Read from the ZDO on every access, never cached.
            get { return Pieces.TeamOf(nview); }
        }

        internal bool MayUse
        {
            // Passes the player's own team id, or 0 without a view, together with whether the
            // server has the mod.
            get { return Access.MayUseStone(Team, Client.View != null ? Client.View.Id : 0, Client.ServerHasMod); }
        }
    }

    /// <summary>
    /// Hover text and interaction for a placed shrine; every awake instance is listed in All.
    /// </summary>
    public sealed class Shrine : MonoBehaviour, Hoverable, Interactable
    {
        internal static readonly List<Shrine> All = new List<Shrine>();
        internal ZNetView nview;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // The prefab under the inactive holder does not wake, so only shrines in the world
            // enter the list.
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$eoo_shrine");
        }

        public string GetHoverText()
        {
            Localization l = Localization.instance;
            int team = Pieces.TeamOf(nview);
            string built = Pieces.TeamNameOf(nview);
            var t = new StringBuilder("$eoo_shrine");
            // An unclaimed shrine shows only that it has no team.
            if (team == 0)
            {
                t.Append("\n$eoo_noteam");
                return l.Localize(t.ToString());
            }
            if (Client.Member(team))
            {
                TeamView view = Client.View;
                t.Append("\n$eoo_yourteam: ").Append(view.Name);
                t.Append("\n$eoo_members: ").Append(string.Join(", ", view.Members.Select(m => m.Named)));
                // Lists each boss whose key the team holds, in Bosses.Keys order, with repeated
                // localised names removed.
                var have = Bosses.Keys.Where(k => view.Keys.Contains(k)).Select(k => l.Localize(Bosses.BossName(k))).Distinct().ToList();
                t.Append("\n$eoo_bosses: ").Append(have.Count > 0 ? string.Join(", ", have) : "$eoo_none");
                // The join requests are offered only to the team's owner, and only when there are
                // some.
                if (view.Owner == Client.Me && Client.HaveAsks)
                {
                    t.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $eoo_show_asks");
                }
                // Leaving is offered only when the team has more than one member.
                if (view.Members.Count > 1)
                {
                    t.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $eoo_leave");
                }
            }
            else
            {
                // A non-member sees the team name stamped when the shrine was built, which may
                // have changed since.
                t.Append("\n$eoo_team: ").Append(built);
                t.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $eoo_ask");
            }
            return l.Localize(t.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and any humanoid other than the local player are ignored.
            if (hold || user != Player.m_localPlayer) { return false; }
            int team = Pieces.TeamOf(nview);
            if (team == 0) { return false; }
            // Without the mod on the server only a message is shown, but the press still counts as
            // handled.
            if (!Client.ServerHasMod) { Client.Message("eoo_msg_noserver", ""); return true; }
            if (Client.Member(team))
            {
                if (alt) { Client.AskLeave(); return true; }
                if (Client.View.Owner == Client.Me) { Client.ShowAsks(); return true; }
                // A member who is not the owner has nothing to do with a plain press.
                return false;
            }
            // Anyone outside the team asks to join it.
            Client.Ask(team);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on a shrine.
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
