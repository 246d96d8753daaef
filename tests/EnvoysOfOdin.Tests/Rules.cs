/*
 * Checks the plugin's rules through its own classes with no game running. Ledger tests build a
 * fresh book each time and drive it as the shrine jobs do, calling Ensure for every player before
 * Request, Answer or Leave, then check team ids, owners and removals. Wire tests write to a
 * ZPackage and read back from its bytes. Bosses keeps what Learn found in static state, so its
 * lookups are checked right after Learn on a small prefab scene, and the start tests run the
 * meadow search on a flat height function and on a sphere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EnvoysOfOdin.Tests;

/// The rules the jobs rest on, through the plugin's own classes.
public class LedgerRules
{
    /// <summary>
    /// Party 0 means no party: each new player gets a team of their own, ids counting up from 1,
    /// and a later Ensure for the same player returns that team under the newer name.
    /// </summary>
    [Fact]
    public void Ensure_WithoutParty_GivesATeamOfOne_AndFollowsTheOwnersName()
    {
        var ledger = new Ledger();
        TeamData a = ledger.Ensure(10, "Ann", 0);
        Assert.Equal((1, 10L), (a.Id, a.Owner));
        Assert.Same(a, ledger.Ensure(10, "Anna", 0));
        Assert.Equal("Anna", a.Name);
        Assert.Equal(2, ledger.Ensure(11, "Bo", 0).Id);
    }

    /// <summary>
    /// Party 7 gathers players 1 and 2 in one team. Player 3's team of one, with no kills, is
    /// dropped when he arrives with the party, but player 4 stays put once his team holds a key.
    /// </summary>
    [Fact]
    public void Ensure_WithParty_JoinsThePartysTeam_UnlessTheTeamHasSomethingToLose()
    {
        var ledger = new Ledger();
        TeamData first = ledger.Ensure(1, "A", 7);
        Assert.Same(first, ledger.Ensure(2, "B", 7));
        TeamData alone = ledger.Ensure(3, "C", 0);
        Assert.Same(first, ledger.Ensure(3, "C", 7));          // a team of one without kills moves
        Assert.False(ledger.Teams.ContainsKey(alone.Id));
        TeamData proud = ledger.Ensure(4, "D", 0);
        proud.Keys.Add("defeated_eikthyr");
        Assert.Same(proud, ledger.Ensure(4, "D", 7));          // one with a kill stays
    }

    /// <summary>
    /// Team 99 does not exist and player 3 cannot ask his own team. Asking team B while an ask to A
    /// is open replaces it, so A's list ends empty and B's holds one.
    /// </summary>
    [Fact]
    public void Request_RefusesNoTeamMemberAndTwice_AnotherTeamReplacesTheAsk()
    {
        var ledger = new Ledger();
        TeamData a = ledger.Ensure(1, "A", 0), b = ledger.Ensure(2, "B", 0), c = ledger.Ensure(3, "C", 0);
        Assert.Equal(Ledger.RequestResult.NoTeam, ledger.Request(3, "C", 99));
        Assert.Equal(Ledger.RequestResult.AlreadyMember, ledger.Request(3, "C", c.Id));
        Assert.Equal(Ledger.RequestResult.Sent, ledger.Request(3, "C", a.Id));
        Assert.Equal(Ledger.RequestResult.AlreadyAsked, ledger.Request(3, "C", a.Id));
        Assert.Equal(Ledger.RequestResult.Sent, ledger.Request(3, "C", b.Id));
        Assert.Empty(ledger.AsksFor(1));
        Assert.Single(ledger.AsksFor(2));
    }

    /// <summary>
    /// Player 2 does not own the team asked, so his answer fails with a null team. A decline
    /// returns true and uses up the ask, so accepting straight after fails until player 3 asks
    /// again.
    /// </summary>
    [Fact]
    public void Answer_OnlyByTheOwner_AcceptMoves_DeclineKeepsTheTeam()
    {
        var ledger = new Ledger();
        TeamData a = ledger.Ensure(1, "A", 0);
        ledger.Ensure(2, "B", 0);
        TeamData c = ledger.Ensure(3, "C", 0);
        ledger.Request(3, "C", a.Id);
        Assert.False(ledger.Answer(2, 3, true, out TeamData none));
        Assert.Null(none);
        Assert.True(ledger.Answer(1, 3, false, out _));
        Assert.Same(c, ledger.TeamOf(3));
        Assert.False(ledger.Answer(1, 3, true, out _));        // the ask is gone
        ledger.Request(3, "C", a.Id);
        Assert.True(ledger.Answer(1, 3, true, out TeamData joined));
        Assert.Same(a, joined);
        Assert.Same(a, ledger.TeamOf(3));
        Assert.False(ledger.Teams.ContainsKey(c.Id));
    }

    /// <summary>
    /// After B joins A, owner 1 leaves: he gets a new team with A's start but none of its keys, and
    /// A passes to the remaining member, taking B's name. A player already alone gets his own team
    /// back.
    /// </summary>
    [Fact]
    public void Leave_FoundsATeamOfOneWithTheStart_KillsStay_OwnershipPasses()
    {
        var ledger = new Ledger();
        TeamData a = ledger.Ensure(1, "A", 0);
        a.HasStart = true;
        a.Start = new Vector3(5, 6, 7);
        a.Keys.Add("defeated_gdking");
        ledger.Ensure(2, "B", 0);
        ledger.Request(2, "B", a.Id);
        ledger.Answer(1, 2, true, out _);
        TeamData mine = ledger.Leave(1);
        Assert.NotSame(a, mine);
        Assert.True(mine.HasStart);
        Assert.Equal(new Vector3(5, 6, 7), mine.Start);
        Assert.Empty(mine.Keys);
        Assert.Equal((2L, "B"), (a.Owner, a.Name));
        Assert.Same(a, ledger.Leave(2));                        // alone: nothing changes
    }

    /// <summary>
    /// Players 1 and 2 share team A, player 3's team already holds the key and 99 has no team, so
    /// the first credit names A once; the second finds nothing new.
    /// </summary>
    [Fact]
    public void Credit_OncePerTeam_OnlyWhereTheKeyIsNew()
    {
        var ledger = new Ledger();
        TeamData a = ledger.Ensure(1, "A", 0);
        ledger.Ensure(2, "B", 0);
        ledger.Request(2, "B", a.Id);
        ledger.Answer(1, 2, true, out _);
        TeamData b = ledger.Ensure(3, "C", 0);
        b.Keys.Add("defeated_eikthyr");
        Assert.Equal(new[] { a }, ledger.Credit(new long[] { 1, 2, 3, 99 }, "defeated_eikthyr"));
        Assert.Empty(ledger.Credit(new long[] { 1 }, "defeated_eikthyr"));
    }

    /// <summary>
    /// View merges the world's old kills into a new set and leaves the team's own keys untouched;
    /// with no team it returns the old kills alone.
    /// </summary>
    [Fact]
    public void View_AddsOldKillsToACopy_AndToNoTeam()
    {
        var ledger = new Ledger();
        ledger.Legacy.Add("defeated_eikthyr");
        TeamData a = ledger.Ensure(1, "A", 0);
        a.Keys.Add("defeated_gdking");
        Assert.Equal(new[] { "defeated_eikthyr", "defeated_gdking" }, ledger.View(a, true).OrderBy(k => k));
        Assert.Equal(new[] { "defeated_gdking" }, ledger.View(a, false));
        Assert.Single(a.Keys);
        Assert.Equal(new[] { "defeated_eikthyr" }, ledger.View(null, true));
    }

    /// <summary>
    /// The party id lies beyond the int range, so it must survive as a full ulong. Pending maps
    /// asking player 2 to the asked team's id and name, and the next new team continues at 3 after
    /// reading.
    /// </summary>
    [Fact]
    public void WriteRead_KeepsTheBook_DropsAsksToGoneTeams_RefusesAnotherFormat()
    {
        var ledger = new Ledger { LegacyTaken = true };
        ledger.Legacy.Add("defeated_eikthyr");
        TeamData a = ledger.Ensure(1, "A", 123456789012UL);
        a.Keys.Add("defeated_bonemass");
        a.HasStart = true;
        a.Start = new Vector3(1, 2, 3);
        ledger.Ensure(2, "B", 0);
        ledger.Request(2, "B", a.Id);
        var p = new ZPackage();
        ledger.Write(p);
        Ledger back = Ledger.Read(new ZPackage(p.GetArray()));
        TeamData b = back.TeamOf(1);
        Assert.Equal((1, "A", 123456789012UL, true, new Vector3(1, 2, 3)), (b.Id, b.Name, b.Party, b.HasStart, b.Start));
        Assert.Contains("defeated_bonemass", b.Keys);
        Assert.True(back.LegacyTaken);
        Assert.Contains("defeated_eikthyr", back.Legacy);
        Assert.Equal((1, "B"), back.Pending[2]);
        Assert.Equal(3, back.Ensure(3, "C", 0).Id);

        var bad = new ZPackage();
        // A format byte one past the known one makes Read throw rather than read the rest.
        bad.Write((byte)(Ledger.Format + 1));
        Assert.Throws<FormatException>(() => Ledger.Read(new ZPackage(bad.GetArray())));
    }
}

public class WireRules
{
    [Fact]
    public void TeamView_RoundTrip_AndAnotherFormatGivesNull()
    {
        var team = new TeamData { Id = 4, Owner = 9, Name = "Nine" };
        team.Members.Add((9, "Nine"));
        team.Members.Add((8, "Eight"));
        var p = new ZPackage();
        // The keys and the count of open asks are written beside the team rather than taken from
        // it.
        TeamView.Write(p, team, new HashSet<string> { "defeated_gdking" }, 2);
        TeamView v = TeamView.Read(new ZPackage(p.GetArray()));
        Assert.Equal((4, 9L, "Nine", 2), (v.Id, v.Owner, v.Name, v.Asks));
        Assert.Equal(new[] { "Nine", "Eight" }, v.Members.Select(m => m.Named));
        Assert.Equal(new[] { "defeated_gdking" }, v.Keys);
        var other = new ZPackage();
        other.Write((byte)(TeamView.Format + 1));
        // Unlike the ledger, an unknown team view format yields null instead of an exception.
        Assert.Null(TeamView.Read(new ZPackage(other.GetArray())));
    }

    [Fact]
    public void HostRules_RoundTrip_DefaultsKeyedByBossKey_RecipeCompareIgnoresOrder()
    {
        var rules = new HostRules { RandomStart = false, HideTempleStones = false, RespawnWithoutBed = Plugin.Respawn.GameStart, StoneRadius = 40, ShrineRecipe = "Stone:1" };
        // Stone recipes are keyed by boss key and filled with defaults at construction; Eikthyr's
        // is the cost the guardian stone job gets back.
        Assert.Equal("Stone:15,Wood:10,Flint:5", rules.StoneRecipes["defeated_eikthyr"]);
        rules.StoneRecipes["defeated_eikthyr"] = "Wood:2";
        var p = new ZPackage();
        rules.Write(p);
        HostRules back = HostRules.Read(new ZPackage(p.GetArray()));
        Assert.Equal((false, false, Plugin.Respawn.GameStart, 40, "Stone:1"), (back.RandomStart, back.HideTempleStones, back.RespawnWithoutBed, back.StoneRadius, back.ShrineRecipe));
        Assert.True(back.SameRecipes(rules));
        // SameRecipes compares entries by key, so the same recipes in reversed order match, one
        // extra boss entry breaks the match, and null never matches.
        var reordered = new HostRules { ShrineRecipe = "Stone:1", StoneRecipes = rules.StoneRecipes.Reverse().ToDictionary(r => r.Key, r => r.Value) };
        Assert.True(reordered.SameRecipes(rules));
        reordered.StoneRecipes["defeated_gdking"] = "Wood:3";
        Assert.False(reordered.SameRecipes(rules));
        Assert.False(rules.SameRecipes(null));
    }
}

public class AccessRules
{
    /// <summary>
    /// The rows read: with no mod on the server any stone may be used, a stone of team 0 is open to
    /// all, otherwise only the same team, and a player whose team is 0 is refused.
    /// </summary>
    [Theory]
    [InlineData(5, 7, false, true)]   // the server has no mod
    [InlineData(0, 7, true, true)]    // a stone of no team is everyone's
    [InlineData(5, 5, true, true)]
    [InlineData(5, 7, true, false)]
    [InlineData(5, 0, true, false)]   // no team known
    public void MayUseStone(int stone, int mine, bool mod, bool may) => Assert.Equal(may, Access.MayUseStone(stone, mine, mod));

    [Fact]
    public void Earned_NeedsTheTeamsKey_WhenTheTeamViewIsOn()
    {
        Func<string, string> keyOf = p => p == "GP_Eikthyr" ? "defeated_eikthyr" : null;
        var keys = new HashSet<string> { "defeated_eikthyr" };
        Assert.True(Access.Earned("GP_Eikthyr", keyOf, keys, true));
        Assert.False(Access.Earned("GP_Eikthyr", keyOf, new HashSet<string>(), true));
        Assert.False(Access.Earned("GP_Eikthyr", keyOf, null, true));
        // A power with no boss key counts as earned even with no keys, and with the team view off
        // every power counts; with it on, missing or null keys refuse.
        Assert.True(Access.Earned("GP_Unknown", keyOf, null, true));
        Assert.True(Access.Earned("GP_Eikthyr", keyOf, null, false));
    }

    [Fact]
    public void Participants_ByHitAndByDistance_OnlineOnly()
    {
        var where = new Vector3(0, 0, 0);
        Access.Fighter F(long id, string name, bool online, float? at) =>
            new Access.Fighter { Player = id, Name = name, Online = online, HasPosition = at != null, Position = new Vector3(at ?? 0, 0, 0) };
        var fighters = new[] { F(1, "Hit", true, 500), F(2, "Near", true, 30), F(3, "Far", true, 80), F(4, "Gone", false, 0), F(0, "Nobody", true, 0), F(5, "Nowhere", true, null) };
        var hitBy = new HashSet<string> { "Hit", "Gone" };
        // At radius 50, Hit counts at 500 m by its hit alone, Near at 30 m by distance and Far at
        // 80 m not at all. Gone was hit but is offline, and player 0 and the one without a
        // position are left out; at radius 0 only the hitter remains.
        Assert.Equal(new long[] { 1, 2 }, Access.Participants(fighters, hitBy, where, 50).OrderBy(x => x));
        Assert.Equal(new long[] { 1 }, Access.Participants(fighters, hitBy, where, 0));
    }
}

public class RecipeRules
{
    [Fact]
    public void Parse_SkipsBadEntries_CapsAmounts()
    {
        // Amounts are capped at 9999 and a third field is ignored; entries with a blank name, an
        // amount of 0, a non-number or an empty amount are dropped, and the Wood entry, which
        // carries no ':amount', comes out as 1.
        Assert.Equal(new[] { ("Stone", 20), ("Wood", 1), ("Obsidian", 3), ("Tar", 9999) },
            RecipeText.Parse("Stone:20,,Wood; :5,Flint:0,Guck:abc,Bark:,Obsidian:3:9,Tar:20000"));
        Assert.Empty(RecipeText.Parse("  "));
    }

    [Fact]
    public void StoneFor_TheBossesOwnLineWhenUsable_ElseTheGeneralRecipe()
    {
        // Flint:0 parses to nothing, so that boss gets the general recipe, just as a boss without
        // a line or a null key does.
        var own = new Dictionary<string, string> { ["defeated_eikthyr"] = "Wood:3", ["defeated_gdking"] = "Flint:0" };
        Assert.Equal("Wood:3", RecipeText.StoneFor("defeated_eikthyr", own, "Stone:1"));
        Assert.Equal("Stone:1", RecipeText.StoneFor("defeated_gdking", own, "Stone:1"));
        Assert.Equal("Stone:1", RecipeText.StoneFor("defeated_troll", own, "Stone:1"));
        Assert.Equal("Stone:1", RecipeText.StoneFor(null, own, "Stone:1"));
    }
}

public class BossRules
{
    [Fact]
    public void Learn_KeysAndPowersFromThePrefabs_FallbackFillsGaps()
    {
        var holder = new GameObject("test prefabs");
        holder.SetActive(false);
        GameObject Make(string name) { var go = new GameObject(name); go.transform.SetParent(holder.transform, false); return go; }
        var trophy = Make("TrophyTroll").AddComponent<ItemDrop>();
        trophy.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
        var boss = Make("Troll");
        var ch = boss.AddComponent<Character>();
        ch.m_name = "$enemy_troll";
        ch.m_defeatSetGlobalKey = "Defeated_Troll";
        boss.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
        var stone = Make("BossStone_Troll");
        var stand = Make("stand").AddComponent<ItemStand>();
        stand.m_guardianPower = new StatusEffect { name = "GP_Troll" };
        stand.m_supportedItems.Add(trophy);
        stone.AddComponent<BossStone>().m_itemStand = stand;
        var scene = new ZNetScene { m_prefabs = new List<GameObject> { trophy.gameObject, boss, stone } };

        Bosses.Learn(scene);
        // The defeat key set as Defeated_Troll is stored lower-cased, lookups trim spaces, and a
        // power's '(Clone)' suffix is ignored.
        Assert.True(Bosses.IsBossKey(" defeated_troll "));
        Assert.Equal("defeated_troll", Bosses.KeyOf("GP_Troll(Clone)"));
        Assert.Equal("$enemy_troll", Bosses.BossName("defeated_troll"));
        // GP_Moder has no prefab in this scene, so its key comes from the fallback.
        Assert.Equal("defeated_dragon", Bosses.KeyOf("GP_Moder"));
        Assert.Null(Bosses.KeyOf("GP_Nobody"));
        Assert.Equal(new[] { stone }, Bosses.StonePrefabs);
    }
}

public class StartRules
{
    // Two islands of meadows with the sea between: the start's at the origin, another to the east.
    private static float Height(float x, float z) =>
        Math.Max(20f * (1 - MathF.Sqrt(x * x + z * z) / 500f), 20f * (1 - MathF.Sqrt((x - 1000) * (x - 1000) + z * z) / 300f));

    private static readonly FlatSurface Flat = new FlatSurface(25f, 1500f, 0f, Height, (x, z) => true);

    [Fact]
    public void Find_SpreadsOverTheStartsLandOnly_KeepingTheTempleClear()
    {
        // Every meadow cell found must lie 100 to 500 m out, 500 m being where the start island's
        // height falls to 0.
        StartMeadows found = StartMeadows.Find(Flat, Vector3.zero, 1.5f, 60f, 100f);
        Assert.NotEmpty(found.Meadows);
        foreach (int cell in found.Meadows)
        {
            Flat.Sample(cell, out Vector3 p, out _, out _);
            Assert.InRange(MathF.Sqrt(p.x * p.x + p.z * p.z), 100f, 500f);
        }
        Assert.InRange(found.LandCells, 1000, 1300);                // the start island's cells alone
        // At (600, 0) the start island gives 20 × (1 − 600/500) = −4 and the eastern one 20 × (1 −
        // 400/300) ≈ −6.7, so the start lies in the sea and nothing is found.
        Assert.Empty(StartMeadows.Find(Flat, new Vector3(600, 0, 0), 1.5f, 60f, 0f).Meadows);   // a start in the sea
    }

    [Fact]
    public void Pick_FarFromTheOtherTeams()
    {
        StartMeadows found = StartMeadows.Find(Flat, Vector3.zero, 1.5f, 60f, 100f);
        var other = new Vector3(300, 0, 0);
        // With another team at x = 300, the pick must land past x = −250 on the far side of the
        // island; the seeded Random keeps the run repeatable.
        Assert.True(found.Pick(new[] { other }, new System.Random(3), 64, out Vector3 point));
        Assert.True(point.x < -250f, "picked " + point);
        // A StartMeadows made straight from the surface has no meadows to pick from.
        Assert.False(new StartMeadows(Flat).Pick(new Vector3[0], new System.Random(3), 8, out _));
    }

    [Fact]
    public void RoundWorld_FindAndPickOnTheSphere()
    {
        var home = new Vector3(0, 1, 0);
        // A continent of meadows within 0.5 rad of the pole, an island at the far side.
        bool Sample(Vector3 d, out float above, out bool meadows)
        {
            // The clamp keeps Acos defined when rounding pushes the dot product just past ±1.
            float near = MathF.Acos(Math.Clamp(Vector3.Dot(d.normalized, home), -1f, 1f));
            // On a 1000 m sphere 0.5 rad is 500 m along the surface, so the continent reaches 500
            // m from the pole; beyond 2.8 rad lies the island.
            above = near < 0.5f ? 30f * (1 - near / 0.5f) : near > 2.8f ? 10f : -10f;
            meadows = true;
            return true;
        }
        var sphere = new SphereSurface(1000f, 40f, Sample, (d, above) => d.normalized * (1000f + above));
        StartMeadows found = StartMeadows.Find(sphere, home * 1000f, 1.5f, 80f, 150f);
        Assert.NotEmpty(found.Meadows);
        Assert.True(found.Pick(new Vector3[0], new System.Random(5), 12, out Vector3 point));
        float along = sphere.Distance(point, home * 1000f);
        // Picks land 150 to 500 m from the pole along the surface, 500 m being the continent's
        // coast.
        Assert.InRange(along, 150f, 500f);
        Assert.True(sphere.Offset(point, 8f, 1f, out Vector3 near));
        Assert.InRange(sphere.Distance(point, near), 7f, 9f);
    }
}
