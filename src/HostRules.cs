/*
 * Holds the host's world rules as plain fields, filled either from the locally bound settings by
 * Local or from a network package by Read. Write and Read must keep the same field order: five
 * bools, the respawn mode as an int, the radius, the two recipe strings, then a count followed by
 * key and value pairs. RecipesKey folds every cost setting into one string, so SameRecipes
 * compares two rule sets by their costs alone and ignores every other field.
 */
using System.Collections.Generic;
using System.Linq;

namespace EnvoysOfOdin
{
    /// The rules the host sets for everyone in the world: the start, the teams, the keys,
    /// the temple, respawning, and what the shrine and the stones cost.
    internal sealed class HostRules
    {
        /// <summary>
        /// Builds one entry per RecipeText.BiomeStones item, its key mapped to its whole recipe
        /// text; if a key appears twice, the later entry wins.
        /// </summary>
        private static Dictionary<string, string> Defaults()
        {
            var d = new Dictionary<string, string>();
            foreach (var t in RecipeText.BiomeStones) { d[t.key] = t.whole; }
            return d;
        }

        internal bool   RandomStart     = true;
        internal bool   PerTeam         = true;
        internal bool   KeysToCharacter = true;
        internal bool   TempleNeedsKill     = true;
        internal bool   HideTempleStones    = true;
        internal Plugin.Respawn RespawnWithoutBed;
        internal int    StoneRadius     = 25;
        internal string ShrineRecipe    = "Stone:20,Wood:10";
        internal string StoneRecipe     = "Stone:15,Wood:5";
        internal Dictionary<string, string> StoneRecipes = Defaults();

        internal static HostRules Local()
        {
            // Before the settings are bound, the field initialisers above are used as they are.
            if (Plugin.RandomStart == null) { return new HostRules(); }
            return new HostRules
            {
                RandomStart     = Plugin.RandomStart.Value,
                PerTeam         = Plugin.PerTeam.Value,
                KeysToCharacter = Plugin.KeysToCharacter.Value,
                TempleNeedsKill = Plugin.TempleNeedsKill.Value,
                HideTempleStones = Plugin.HideTempleStones.Value,
                RespawnWithoutBed = Plugin.RespawnWithoutBed.Value,
                StoneRadius     = Plugin.StoneRadius.Value,
                ShrineRecipe    = Plugin.ShrineRecipe.Value,
                StoneRecipe     = Plugin.StoneRecipe.Value,
                StoneRecipes    = Plugin.StoneRecipes.ToDictionary(p => p.Key, p => p.Value.Value),
            };
        }

        internal void Write(ZPackage p)
        {
            p.Write(RandomStart);
            p.Write(PerTeam);
            p.Write(KeysToCharacter);
            p.Write(TempleNeedsKill);
            p.Write(HideTempleStones);
            p.Write((int)RespawnWithoutBed);
            p.Write(StoneRadius);
            // A null recipe is sent as an empty string, so the receiving side gets "" back, never
            // null.
            p.Write(ShrineRecipe ?? "");
            p.Write(StoneRecipe ?? "");
            // The count goes ahead of the pairs so that Read knows how many pairs follow.
            p.Write(StoneRecipes.Count);
            foreach (var r in StoneRecipes) { p.Write(r.Key); p.Write(r.Value ?? ""); }
        }

        internal static HostRules Read(ZPackage p)
        {
            var r = new HostRules
            {
                RandomStart     = p.ReadBool(),
                PerTeam         = p.ReadBool(),
                KeysToCharacter = p.ReadBool(),
                TempleNeedsKill = p.ReadBool(),
                HideTempleStones = p.ReadBool(),
                RespawnWithoutBed = (Plugin.Respawn)p.ReadInt(),
                StoneRadius     = p.ReadInt(),
                ShrineRecipe    = p.ReadString(),
                StoneRecipe     = p.ReadString(),
            };
            // The received map replaces the defaults instead of adding to them, so a key the
            // sender did not send is absent rather than defaulted.
            r.StoneRecipes = new Dictionary<string, string>();
            // A count of zero or less reads no pairs, and a repeated key keeps its last value.
            for (int n = p.ReadInt(); n > 0; n--) { string k = p.ReadString(); string v = p.ReadString(); r.StoneRecipes[k] = v; }
            return r;
        }

        internal string RecipesKey
        {
            get
            {
                // Sorting by key makes equal maps give equal text whatever their insertion order:
                // {b=x, a=y} becomes "a=y;b=x".
                string recipes = string.Join(";", StoneRecipes.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
                // With the field defaults and that map this gives
                // "Stone:20,Wood:10|Stone:15,Wood:5|a=y;b=x".
                return ShrineRecipe + "|" + StoneRecipe + "|" + recipes;
            }
        }

        internal bool SameRecipes(HostRules o)
        {
            // A null rule set counts as different.
            return o != null && o.RecipesKey == RecipesKey;
        }
    }
}
