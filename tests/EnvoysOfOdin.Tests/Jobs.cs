/*
 * Plays each feature of the plugin end to end by running whole game processes through GameRun: a
 * lone player, or a dedicated server with clients joined by port. Commands go in with Do, and Wait
 * blocks until a line of that process's output matches a regular expression, returning the match
 * so numbers can be read back from its groups. The order of the Waits sequences the processes: a
 * client connects only after its server logs 'listening' and acts only after its own 'spawned'
 * line. Runs that must share a world or a config reuse one folder made by NewData.
 */
using System;
using System.IO;
using Xunit;

namespace EnvoysOfOdin.Tests;

/// Each job of the plugin played through the stand-in game's console, as a player would.
public class Jobs
{
    /// <summary>
    /// BuildShrine's default spot, 0 405, lies 5 m past this point, so single-player builds land
    /// right where the player stands.
    /// </summary>
    private const string Spot = "goto 0 400";   // start meadows, 400 m from the temple

    /// <summary>
    /// Game output prints numbers with a dot, so parsing uses the invariant culture rather than the
    /// machine's locale, which could read a comma as the decimal mark.
    /// </summary>
    private static float Float(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Hands over twice the shrine's cost as the pieces test lists it (Stone:20, Wood:10), builds
    /// at the given 'x z' and returns only once the build is logged, so later commands can hover or
    /// use it.
    /// </summary>
    private static void BuildShrine(GameRun g, string at = "0 405")
    {
        g.Do("give Stone 40", "give Wood 20", "build EoO_Shrine " + at);
        g.Wait("built EoO_Shrine");
    }

    /// A dedicated server and two players on it, Bob with his shrine beside Cat.
    private static (GameRun server, GameRun bob, GameRun cat) Two(out int port)
    {
        port = GameRun.FreePort();
        var server = new GameRun($"--server --world W --port {port}");
        server.Wait("listening");
        var bob = new GameRun($"--connect 127.0.0.1:{port} --name Bob");
        bob.Wait("Bob spawned");
        var cat = new GameRun($"--connect 127.0.0.1:{port} --name Cat");
        cat.Wait("Cat spawned");
        // Bob builds 5 m north of where he stands; Cat then stands at 100 302, 3 m short of the
        // shrine, and waits half a second before hovering it.
        bob.Do("goto 100 300");
        BuildShrine(bob, "100 305");
        cat.Do("goto 100 302", "wait 0.5", "hover");
        // Seeing Bob's team in Cat's hover text shows the shrine and its team reached her, so
        // callers can act at once.
        cat.Wait(@"\[Hover\] Shrine of Odin \| Team: Bob");
        return (server, bob, cat);
    }

    [Fact]
    public void Load_WritesEverySectionAndLogsTheVersion()
    {
        using var g = GameRun.Alone("Alice");
        g.Wait(@"Envoys of Odin\] Envoys of Odin 0\.1\.3");
        g.Wait("spawn at the team's start meadows");
        string cfg = File.ReadAllText(Path.Combine(g.Data, "BepInEx", "config", "welvotra.envoysofodin.cfg"));
        foreach (string section in new[] { "[Start]", "[Progress]", "[Shrine]", "[Stones]", "[SteamFriends]", "[General]" })
            Assert.Contains(section, cfg);
    }

    [Fact]
    public void RandomStart_LandsOnTheStartMeadowsAwayFromTheTemple()
    {
        using var g = GameRun.Alone("Alice");
        // The chosen start is logged as x, y, z; the groups capture only x and z, so height plays
        // no part in the checks below.
        var start = g.Wait(@"team 1 'Alice' starts at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        float x = Float(start.Groups[1].Value), z = Float(start.Groups[2].Value);
        Assert.Equal(Heightmap.Biome.Meadows, new WorldGenerator().GetBiome(x, z));
        // The distance from the origin must be 150 to 700 m; a start at (300, 400) would give 500.
        Assert.InRange(MathF.Sqrt(x * x + z * z), 150f, 700f);
        var spawn = g.Wait(@"Alice spawned at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        // The spawn may lie up to 10.1 m from the start on the ground plane; 6 m east and 8 m
        // north gives exactly 10.
        Assert.InRange(MathF.Sqrt(MathF.Pow(Float(spawn.Groups[1].Value) - x, 2) + MathF.Pow(Float(spawn.Groups[2].Value) - z, 2)), 0f, 10.1f);
    }

    [Fact]
    public void RandomStartOff_GivesTheGamesOwnStart()
    {
        string data = GameRun.NewData();
        Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(data, "BepInEx", "config", "welvotra.envoysofodin.cfg"), "[Start]\nRandomStart = false\n");
        using var g = GameRun.Alone("Alice", data: data);
        // 0, 76, 6 is the spawn these tests expect whenever the plugin leaves the game's own start
        // in place.
        g.Wait(@"Alice spawned at \(0.00, 76.00, 6.00\)");
    }

    [Fact]
    public void ServerWithoutTheMod_GivesTheGamesOwnStartAfterWaiting()
    {
        int port = GameRun.FreePort();
        // The server's plugins come from a new, separate data folder, and the client must give up
        // waiting with the 'no answer' line before spawning at the game's start.
        using var server = new GameRun($"--server --world W --port {port} --plugins \"{GameRun.NewData()}\"");
        server.Wait("listening");
        using var eve = new GameRun($"--connect 127.0.0.1:{port} --name Eve");
        eve.Wait("no answer from the server");
        eve.Wait(@"Eve spawned at \(0.00, 76.00, 6.00\)");
    }

    [Fact]
    public void Respawn_WithoutBedAtTheTeamsStartOrTheTemple_WithBedAtTheBed()
    {
        using var g = GameRun.Alone("Alice");
        g.Wait("Alice spawned");
        g.Do("die");
        g.Wait(@"spawn at the team's start meadows: .* \(after a death with no bed\)");
        // Switching the rule with set takes effect at the very next death, with no restart.
        g.Do("set Start.RespawnWithoutBed GameStart", "die");
        g.Wait(@"Alice spawned at \(0.00, 76.00, 6.00\)");
        g.Do("goto 100 100", "bed", "die");
        g.Wait(@"Alice spawned at \(100.00, [\d.]+, 100.00\)");
    }

    [Fact]
    public void BookOfTeams_IsKeptWithTheWorldAcrossARestart()
    {
        // Both runs share this folder, so the second loads the team book the first one saved; Bob
        // getting team 2 shows team 1 was kept.
        string data = GameRun.NewData();
        using (var first = GameRun.Alone("Alice", data: data))
        {
            first.Wait("team 1 'Alice' starts");
            first.Quit();
        }
        using var again = GameRun.Alone("Bob", data: data);
        again.Wait("team 2 'Bob' starts");
    }

    [Fact]
    public void Party_EnteringTogetherIsOneTeam()
    {
        int port = GameRun.FreePort();
        using var server = new GameRun($"--server --world W --port {port}");
        server.Wait("listening");
        using var cat = new GameRun($"--connect 127.0.0.1:{port} --name Cat --party 5");
        using var dan = new GameRun($"--connect 127.0.0.1:{port} --name Dan --party 5");
        cat.Wait("Cat spawned");
        dan.Wait("Dan spawned");
        // Dan builds the shrine where he stands and hovers it; the member order is not fixed, so
        // either order matches.
        dan.Do("give Stone 40", "give Wood 20", "build EoO_Shrine", "hover");
        dan.Wait(@"Members: (Cat, Dan|Dan, Cat)");
        Assert.DoesNotContain("team 2", server.Output);
    }

    [Fact]
    public void Join_AskAtAnotherTeamsShrine_OwnerAnswers_RefusalsWhereTheyBelong()
    {
        var (server, bob, cat) = Two(out int port);
        using (server) using (bob) using (cat)
        {
            // Cat's own shrine goes 22 m south at 100 280 while she stays at 100 302, so her 'use'
            // below still reaches Bob's shrine.
            BuildShrine(cat, "100 280");
            cat.Do("use");
            cat.Wait("You asked to join team Bob: its owner will answer");
            bob.Wait(@"\[Popup\] A request to join: Cat asks to join your team\. Take them in\? \[no: Decline\] \[yes: Accept\]");
            cat.Do("use");
            cat.Wait("You have already asked this team");
            bob.Do("no");
            cat.Wait("Bob declined your request");
            cat.Do("use");
            bob.Wait(@"\[Popup\] A request to join: Cat");
            bob.Do("yes");
            cat.Wait("Bob took you into the team");
            bob.Wait("Cat joined your team");
            cat.Do("hover");
            cat.Wait(@"Your team: Bob \| Members: Bob, Cat");
            // Cat's team of one is gone with her joining: its shrine has no team to ask.
            cat.Do("goto 100 283", "use");
            cat.Wait("There is no such team any more");
            // The server must log Bob's leaving before Dan connects, so Dan's ask finds the owner
            // offline.
            bob.Do("quit");
            server.Wait("Bob left");
            using var dan = new GameRun($"--connect 127.0.0.1:{port} --name Dan");
            dan.Wait("Dan spawned");
            dan.Do("goto 100 302", "use");
            dan.Wait("You asked to join team Bob: its owner is away and will answer later");
        }
    }

    [Fact]
    public void Leave_FromTheShrineAfterAQuestion()
    {
        var (server, bob, cat) = Two(out _);
        using (server) using (bob) using (cat)
        {
            cat.Do("use");
            bob.Wait(@"\[Popup\] A request to join");
            bob.Do("yes");
            cat.Wait("Bob took you into the team");
            cat.Do("use alt");
            cat.Wait(@"\[Popup\] Leaving the team: Leave team Bob\?");
            cat.Do("yes");
            cat.Wait("You left the team: you are a team of one, with the same start");
            bob.Wait("Cat left the team");
            // The new team is numbered 3 because Bob's team took 1 and Cat's first team 2, and
            // that number is not given out again after her team is removed.
            server.Wait(@"Cat leaves team 1 for a team of their own \(3\)");
        }
    }

    [Fact]
    public void BossCredit_GoesToHittersAndPlayersNearForTheirTeams()
    {
        int port = GameRun.FreePort();
        using var host = new GameRun($"--server --world W --port {port} --name Host");
        host.Wait("Host spawned");
        using var bob = new GameRun($"--connect 127.0.0.1:{port} --name Bob");
        using var cat = new GameRun($"--connect 127.0.0.1:{port} --name Cat");
        bob.Wait("Bob spawned");
        cat.Wait("Cat spawned");
        // Bob hits the boss at 100 300 while Cat stands 40 m off at 100 340, near enough to count
        // without ever hitting.
        bob.Do("goto 100 300", "spawn Eikthyr", "hit");
        cat.Do("goto 100 340");
        bob.Wait("you hit Eikthyr");
        bob.Do("wait 0.5", "kill");
        // Bob and Cat are still in separate teams, so two players give two credited teams.
        host.Wait(@"boss defeated_eikthyr down .*: 2 player\(s\) took part, 2 team\(s\) got it now");
        bob.Wait("Eikthyr is down: the victory counts for your team");
        cat.Wait("Eikthyr is down");
        host.Do("keys");
        host.Wait("defeated_eikthyr: by name False, by enum False, exact False");
    }

    [Fact]
    public void TeamView_OldKillsCountForAll_UnlessSwitchedOff()
    {
        string data = GameRun.NewData();
        // A first run whose plugins come from another fresh folder sets the boss key as a plain
        // world key in the shared data folder.
        using (var vanilla = GameRun.Alone("Alice", $"--plugins \"{GameRun.NewData()}\"", data))
        {
            vanilla.Do("setkey defeated_eikthyr");
            vanilla.Quit();
        }
        using var g = GameRun.Alone("Alice", data: data);
        g.Wait("the world's old victories: defeated_eikthyr");
        g.Do("keys");
        g.Wait(@"world keys: \[defeated_eikthyr\]");
        g.Wait("defeated_eikthyr: by name True, by enum True, exact True");
        // Turning KeepOldWorldKills off hides the key from the world list and from every lookup,
        // without a restart.
        g.Do("set Progress.KeepOldWorldKills false", "wait 0.5", "keys");
        g.Wait(@"world keys: \[\]");
        g.Wait("defeated_eikthyr: by name False, by enum False, exact False");
    }

    [Fact]
    public void TeamKeys_AreGivenToTheCharacter()
    {
        using var g = GameRun.Alone("Alice");
        g.Do(Spot, "spawn Eikthyr", "hit", "kill");
        g.Wait("character key added: defeated_eikthyr");
        g.Do("keys");
        g.Wait(@"character keys: \[defeated_eikthyr\]");
    }

    [Fact]
    public void Shrine_BuiltWithTheHammerAtItsRecipe_StampedWithTheTeam()
    {
        using var g = GameRun.Alone("Alice");
        g.Do(Spot, "pieces");
        g.Wait("EoO_Shrine: Shrine of Odin - Stone:20, Wood:10");
        g.Do("build EoO_Shrine 0 405");
        g.Wait("Missing materials");
        BuildShrine(g);
        g.Do("hover");
        g.Wait(@"\[Hover\] Shrine of Odin \| Your team: Alice \| Members: Alice \| Bosses defeated: none");
    }

    [Fact]
    public void GuardianStone_OnlyNearTheShrine_UnearnedPowerRefused_RemovingDropsTheItem()
    {
        using var g = GameRun.Alone("Alice");
        // The stone at 0 397 is refused because no shrine of her team stands yet.
        g.Do(Spot, "give Stone 15", "give Wood 10", "give Flint 5", "build EoO_BossStone_Eikthyr 0 397");
        g.Wait("A guardian stone stands only beside your team's Shrine of Odin");
        // The shrine at 0 420 stands 23 m from the stone's spot, close enough for the retried
        // build to pass.
        BuildShrine(g, "0 420");
        g.Do("build EoO_BossStone_Eikthyr 0 397");
        g.Wait("built EoO_BossStone_Eikthyr");
        g.Do("give TrophyEikthyr", "offer TrophyEikthyr", "hover");
        g.Wait(@"\[Hover\] Eikthyr \| Your team has not defeated Eikthyr yet");
        g.Do("use");
        g.Wait("Your team has not defeated Eikthyr yet");
        // Removing the stone drops the offered trophy and refunds the full cost given above.
        g.Do("remove");
        g.Wait("TrophyEikthyr dropped from the stand");
        g.Wait("removed EoO_BossStone_Eikthyr, got back Stone:15, Wood:10, Flint:5");
    }

    [Fact]
    public void GuardianStone_OfAnotherTeamRefusesUseAndOfferings()
    {
        var (server, bob, cat) = Two(out _);
        using (server) using (bob) using (cat)
        {
            bob.Do("give Stone 15", "give Wood 10", "give Flint 5", "build EoO_BossStone_Eikthyr 100 300");
            bob.Wait("built EoO_BossStone_Eikthyr");
            cat.Do("goto 100 299", "wait 0.5", "give TrophyEikthyr", "offer TrophyEikthyr");
            cat.Wait("This stone belongs to team Bob: only its members may use it");
            cat.Do("use");
            cat.Wait("This stone belongs to team Bob");
        }
    }

    [Fact]
    public void UnearnedPower_CannotBeUsed()
    {
        using var g = GameRun.Alone("Alice");
        // Showing the temple stones and dropping their kill rule lets Alice take Eikthyr's power
        // at the temple, so activating it tests only the team's earned check.
        g.Do("set Shrine.HideTempleStones false", "set Progress.StartTempleNeedsKill false", "goto 0 5", "give TrophyEikthyr", "offer TrophyEikthyr", "use");
        g.Wait("Your guardian power: Eikthyr");
        g.Do("power");
        g.Wait("Your team has not earned this power yet");
        g.Wait("power: False");
    }

    [Fact]
    public void TempleStones_HiddenWhileTheRuleIsOn_ShownNeedTheKill()
    {
        using var g = GameRun.Alone("Alice");
        // By default the temple stones near the origin are hidden, so hovering there finds
        // nothing.
        g.Do("goto 0 5", "hover");
        g.Wait(@"\[Hover\] nothing");
        g.Do("set Shrine.HideTempleStones false", "wait 0.5", "hover");
        g.Wait(@"\[Hover\] Guardian stone \| \[E\] Offer");
        g.Do("give TrophyEikthyr", "offer TrophyEikthyr", "use");
        g.Wait("Your team has not defeated Eikthyr yet");
        g.Do("set Shrine.HideTempleStones true", "wait 0.5", "hover");
        g.Wait(@"\[Hover\] nothing");
    }

    [Fact]
    public void HostRules_ReachEveryPlayer_AndRecipesFollowAChange()
    {
        int port = GameRun.FreePort();
        using var host = new GameRun($"--server --world W --port {port} --name Host");
        host.Wait("Host spawned");
        using var bob = new GameRun($"--connect 127.0.0.1:{port} --name Bob");
        bob.Wait("Bob spawned");
        // Rules changed on the host reach Bob's client; the $ anchors check that nothing of the
        // old recipes is left on each line.
        host.Do("set Shrine.Recipe Stone:5", "set Stones.defeated_eikthyr Wood:7");
        host.Wait("Shrine.Recipe = Stone:5");
        bob.Do("wait 0.5", "pieces");
        bob.Wait("EoO_Shrine: Shrine of Odin - Stone:5$");
        bob.Wait("EoO_BossStone_Eikthyr: Guardian stone: Eikthyr - Wood:7$");
    }

    [Fact]
    public void Texts_InRussian_WithNoTokenLeft()
    {
        using var g = GameRun.Alone("Alice", "--language Russian");
        g.Do(Spot, "pieces");
        g.Wait("EoO_BossStone_Eikthyr: Камень силы: Эйктюр");
        BuildShrine(g);
        // The stone at 0 300 is 105 m from the shrine at 0 405, so its build is refused with the
        // translated message.
        g.Do("hover", "build EoO_BossStone_Eikthyr 0 300");
        g.Wait(@"\[Hover\] Святилище Одина \| Ваша команда: Alice \| Участники: Alice \| Побеждённые боссы: нет");
        g.Wait("Камень силы ставится только рядом со святилищем Одина вашей команды");
        // Quit returns the run's whole output, which must hold no untranslated $eoo_ token.
        Assert.DoesNotContain("$eoo_", g.Quit());
    }

    [Fact]
    public void RoundWorld_StartMeadowsFoundAndPickedOnTheSphere()
    {
        using var g = GameRun.Alone("Alice", "--planet");
        g.Wait(@"start meadows \(planet\): [1-9]\d* meadow cells on [1-9]\d* land cells");
        var m = g.Wait(@"Alice spawned at .* on the planet .*, ([-\d.]+) m above the sea, (\d+) m from the start");
        // The spawn must stand above the sea and at least 140 m from the start.
        Assert.True(Float(m.Groups[1].Value) > 0f);
        Assert.True(int.Parse(m.Groups[2].Value) >= 140);
    }
}
