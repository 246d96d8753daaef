/*
 * Registers the mod's settings with BepInEx, applies every Harmony patch in the assembly, and
 * forwards each Unity frame to the client and server logic. Awake binds every entry into static
 * fields that other classes read. Any later change to a setting outside the General section calls
 * Server.RulesChanged. RecipeText turns the "prefab:amount" strings from the Shrine and Stones
 * sections into pairs. It also chooses a boss's stone recipe, falling back to the general one when
 * the boss's own line yields nothing usable.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EnvoysOfOdin
{
    /// <summary>
    /// The soft dependency lets the plugin load without the steamfriends plugin, while BepInEx
    /// still loads this one after it when that plugin is present.
    /// </summary>
    [BepInPlugin(Guid, "Envoys of Odin", Version)]
    [BepInDependency("welvotra.steamfriends", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.envoysofodin";
        public const string Version = "0.1.3";

        /// <summary>
        /// Assigned in Awake; the three logging helpers below check it for null, so calling them
        /// before Awake writes nothing instead of throwing.
        /// </summary>
        static ManualLogSource log;

        /// <summary>
        /// Static so that patches and the client and server code can read the values directly;
        /// every entry stays null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> RandomStart, PerTeam, KeepOldKills, KeysToCharacter, TempleNeedsKill, HideTempleStones, PartyIsTeam, DebugLog;
        internal enum Respawn { TeamStart, GameStart }
        internal static ConfigEntry<Respawn> RespawnWithoutBed;
        internal static ConfigEntry<int> KeepFromTemple, MemberSpread, Candidates, NearRadius, StoneRadius, GridStep;
        internal static ConfigEntry<string> ShrineRecipe, StoneRecipe;
        /// <summary>
        /// Keyed by the boss's defeated_* key, one entry per row of RecipeText.BiomeStones, filled
        /// in Awake.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<string>> StoneRecipes = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Appended to each host-governed description, English after the English text and Russian
        /// after the Russian.
        /// </summary>
        const string HostEn = " The world's host's value counts (alone - yours; on a server - the server's).";
        const string HostRu = " Действует значение хоста мира (в одиночной игре — ваше; на сервере — серверное).";

        void Awake()
        {
            log = Logger;
            RandomStart = Config.Bind("Start", "RandomStart", true,
                "A new character lands at a random point of the start meadows (the meadows of the start's own island or continent), not at the start temple. Members of one team land together." + HostEn +
                "\nНовый персонаж прилетает в случайную точку стартовых лугов (луга острова или материка, где старт игры), а не к стартовому храму. Команда появляется рядом." + HostRu);
            RespawnWithoutBed = Config.Bind("Start", "RespawnWithoutBed", Respawn.TeamStart,
                "Death with no bed: TeamStart - at the team's start; GameStart - at the start temple, as the game does. A bed is always the game's own." + HostEn +
                "\nСмерть без кровати: TeamStart — у старта команды; GameStart — у стартового храма, как в игре. Кровать всегда работает как в игре." + HostRu);
            KeepFromTemple = Config.Bind("Start", "KeepFromTemple", 150, new ConfigDescription(
                "How far from the start temple a team's start must be, m." + HostEn +
                "\nНасколько далеко от стартового храма должен быть старт команды, м." + HostRu,
                new AcceptableValueRange<int>(0, 2000)));
            MemberSpread = Config.Bind("Start", "MemberSpread", 10, new ConfigDescription(
                "Members of a team land this far from the team's start at most, m." + HostEn +
                "\nУчастники команды появляются не дальше этого от старта команды, м." + HostRu,
                new AcceptableValueRange<int>(2, 60)));
            Candidates = Config.Bind("Start", "Candidates", 12, new ConfigDescription(
                "A new team's start: of this many random meadow points the one farthest from the other teams (1 - fully random)." + HostEn +
                "\nСтарт новой команды: из стольких случайных точек лугов берётся самая далёкая от других команд (1 — совсем случайно)." + HostRu,
                new AcceptableValueRange<int>(1, 64)));
            GridStep = Config.Bind("Start", "GridStep", 48, new ConfigDescription(
                "The step of the search for the start meadows, m (smaller - finer and slower; narrow land bridges are crossed only by a fine step)." + HostEn +
                "\nШаг поиска стартовых лугов, м (меньше — точнее и дольше; узкие перешейки проходятся только мелким шагом)." + HostRu,
                new AcceptableValueRange<int>(16, 256)));
            PerTeam = Config.Bind("Progress", "PerTeamProgress", true,
                "The bosses' victories are a team's own: what the game opens for a victory (defeated_* keys: the trader's goods, raids, spawns, tutorials) and the gods' powers come only with the team's own kill." + HostEn +
                "\nПобеды над боссами у каждой команды свои: всё, что игра открывает за победу (ключи defeated_*: товары торговца, набеги, появление существ, подсказки), и силы богов — только после своего убийства." + HostRu);
            KeepOldKills = Config.Bind("Progress", "KeepOldWorldKills", true,
                "Bosses slain in this world before the mod came (the keys it had then) count for every team." + HostEn +
                "\nБоссы, убитые в этом мире до установки мода (ключи, что уже были), засчитываются всем командам." + HostRu);
            NearRadius = Config.Bind("Progress", "NearRadius", 50, new ConfigDescription(
                "A boss counts for everyone who hit it and everyone this near when it fell, m, and for their teams." + HostEn +
                "\nУбийство босса засчитывается всем, кто его бил, и всем, кто был ближе этого в момент смерти, м, и их командам." + HostRu,
                new AcceptableValueRange<int>(0, 300)));
            KeysToCharacter = Config.Bind("Progress", "TeamKeysToCharacter", true,
                "A member also gets the team's victories as the character's own keys (the game's raids by player progress read them)." + HostEn +
                "\nУчастник получает победы команды и как ключи своего персонажа (по ним игра выбирает набеги по прогрессу игрока)." + HostRu);
            TempleNeedsKill = Config.Bind("Progress", "StartTempleNeedsKill", true,
                "When the start temple's stones are shown (HideTempleStones off): their powers too need the team's own kill." + HostEn +
                "\nЕсли камни стартового храма видны (HideTempleStones выключено): их силы тоже только после убийства босса своей командой." + HostRu);
            HideTempleStones = Config.Bind("Shrine", "HideTempleStones", true,
                "The start temple's guardian stones are hidden for every player: each team has its own stones at its shrine. Nothing is removed from the world: trophies hung there stay, and without the mod (or with this off) the stones are back." + HostEn +
                "\nКамни силы стартового храма скрыты у всех игроков: у каждой команды свои камни у святилища. Из мира ничего не удаляется: повешенные там трофеи остаются, а без мода (или с выключенной настройкой) камни возвращаются." + HostRu);
            ShrineRecipe = Config.Bind("Shrine", "Recipe", "Stone:20,Wood:10",
                "The Shrine of Odin's cost (hammer, no station): prefab:amount, comma-separated." + HostEn +
                "\nСтоимость святилища Одина (молот, без станции): префаб:количество через запятую." + HostRu);
            StoneRecipe = Config.Bind("Shrine", "StoneRecipe", "Stone:15,Wood:5",
                "The cost of a guardian stone whose boss has no line in [Stones] (a boss the game or a mod adds later): prefab:amount, comma-separated." + HostEn +
                "\nСтоимость камня силы босса, которого нет в [Stones] (босс, добавленный игрой или модом позже): префаб:количество через запятую." + HostRu);
            // Binds one [Stones] entry per boss, whose default is that boss's whole recipe string.
            foreach ((string key, string en, string ru, string whole) in RecipeText.BiomeStones)
                StoneRecipes[key] = Config.Bind("Stones", key, whole,
                    "The guardian stone of this boss (" + en + "): its biome's resources, prefab:amount, comma-separated." + HostEn +
                    "\nКамень силы этого босса (" + ru + "): ресурсы его биома, префаб:количество через запятую." + HostRu);
            StoneRadius = Config.Bind("Shrine", "StoneRadius", 25, new ConfigDescription(
                "Guardian stones are built this near the team's shrine, m." + HostEn +
                "\nКамни силы ставятся не дальше этого от святилища команды, м." + HostRu,
                new AcceptableValueRange<int>(5, 100)));
            PartyIsTeam = Config.Bind("SteamFriends", "PartyIsTeam", true,
                "With SteamFriends: a party that comes into the world together is one team." + HostEn +
                "\nСо SteamFriends: отряд, вошедший в мир вместе, — одна команда." + HostRu);
            DebugLog = Config.Bind("General", "DebugLog", false,
                "Write the teams' steps to the log.\nПисать шаги команд в журнал.");
            // DebugLog is the only setting in General, so toggling logging leaves the rules alone,
            // while a change in any other section calls Server.RulesChanged.
            Config.SettingChanged += (_, args) => { if (args.ChangedSetting.Definition.Section != "General") Server.RulesChanged(); };

            // Runs before PatchAll, so it has already happened by the time any patched game method
            // can run.
            Words.Ensure();
            // PatchAll scans this assembly and applies every Harmony patch class it finds.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            log.LogInfo("Envoys of Odin " + Version);
        }

        /// <summary>
        /// Runs once per frame; the client tick always runs before the server tick in the same
        /// frame.
        /// </summary>
        void Update()
        {
            Client.Tick();
            Server.Tick();
        }

        internal static void Log(string text) { if (log != null) log.LogInfo(text); }
        internal static void Warn(string text) { if (log != null) log.LogWarning(text); }
        /// <summary>
        /// Writes only once DebugLog has been bound and is switched on; before Awake it stays
        /// silent.
        /// </summary>
        internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value && log != null) log.LogInfo(text); }
    }

    internal static class RecipeText
    {
        /// <summary>
        /// Each row holds a boss's defeated_* key, the biome's English and Russian labels used only
        /// in the config description, and the default recipe for its guardian stone.
        /// </summary>
        internal static readonly (string key, string en, string ru, string whole)[] BiomeStones = new[] {
            ("defeated_eikthyr",    "Meadows",          "Луга",              "Stone:15,Wood:10,Flint:5"),
            ("defeated_gdking",    "Black Forest",      "Чёрный лес",       "Stone:15,RoundLog:10,GreydwarfEye:5"),
            ("defeated_bonemass",  "Swamp",             "Болото",           "Stone:15,ElderBark:10,Guck:5"),
            ("defeated_dragon",    "Mountains",         "Горы",             "Stone:15,Obsidian:10,Crystal:3"),
            ("defeated_goblinking", "Plains",           "Равнины",          "Stone:15,Tar:5,BlackMetalScrap:5"),
            ("defeated_queen",     "Mistlands",         "Туманные земли",   "BlackMarble:15,YggdrasilWood:10,Carapace:5"),
            ("defeated_fader",     "Ashlands",          "Пепельные земли",  "Grausten:15,Blackwood:10,CharredBone:5"),
            ("defeated_frozenking","Deep North",        "Глубокий Север",   "Stone:15,Frostwood:10,Ice:5"),
        };

        /// <summary>
        /// Never returns null. An empty or blank input gives an empty list, and bad entries are
        /// dropped one by one instead of failing the whole string.
        /// </summary>
        internal static List<(string prefab, int amount)> Parse(string text)
        {
            var list = new List<(string prefab, int amount)>();
            if (string.IsNullOrWhiteSpace(text))
                return list;
            // Both ',' and ';' separate entries, and empty pieces such as those from ",," or a
            // trailing comma are removed before parsing.
            foreach (string one in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first two pieces are read, so "Tar:2:9" is read as Tar 2 and anything
                // after the second colon is ignored.
                string[] parts = one.Split(':');
                string prefab = parts[0].Trim();
                // An entry without a colon keeps this default, so "Wood" becomes (Wood, 1).
                int amount = 1;
                if (prefab.Length == 0)
                    continue;
                // An amount that is not a number or is below 1 drops the entry rather than falling
                // back to 1. For example, "Stone:20, Wood ,Flint:0,:5,Tar:x" gives (Stone,20) and
                // (Wood,1): Flint has 0, ":5" has no prefab, and "x" is not a number.
                if (parts.Length > 1 && !(int.TryParse(parts[1].Trim(), out amount) && amount >= 1))
                    continue;
                // Amounts above 9999 are clamped rather than rejected, so "Stone:50000" becomes
                // (Stone,9999).
                list.Add((prefab, Math.Min(amount, 9999)));
            }
            return list;
        }

        //   key - the boss's defeated_* key; own - its config entries; general - the [Shrine]'s StoneRecipe.
        internal static string StoneFor(string key, IDictionary<string, string> own, string general)
        {
            // The boss's own line is used only if Parse finds at least one valid pair in it, and
            // the raw line is returned, not the parsed list. A null key or dictionary, a missing
            // key, or a line like "Flint:0" that parses to nothing all return general unchanged.
            // The general string is not checked itself.
            return key != null && own != null && own.TryGetValue(key, out string line) && Parse(line).Count > 0
                ? line : general;
        }
    }
}
