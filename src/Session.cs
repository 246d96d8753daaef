/*
 * Keeps the server's record of teams, their members, pending join requests and boss keys, and
 * turns it into bytes and back. Ledger changes membership only through NewTeam, Move and Remove,
 * which keep PlayerTeam and each team's Members in step. Ensure places a player by their party,
 * Request and Answer handle join requests, Leave splits a player off, and Credit records boss
 * keys. TeamView is the smaller picture one client receives. SteamParty and Planet read optional
 * mods' static APIs by reflection and fall back to 0, world up or a flat world when those APIs are
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EnvoysOfOdin;

/// One team, as the server knows it. One person alone is a team of one.
internal sealed class TeamData
{
  internal int Id;
  internal string Name = "";
  /// <summary>
  /// Player id of the owner; only this player may answer join requests, and the team's Name follows
  /// this player's name.
  /// </summary>
  internal long Owner;
  internal readonly List<(long Who, string Named)> Members = [];
  internal readonly HashSet<string> Keys = [];
  /// <summary>
  /// Start is only meaningful when HasStart is set.
  /// </summary>
  internal bool HasStart;
  internal Vector3 Start;
  /// The party it was founded from (0 = none).
  internal ulong Party;

  internal bool Has(long player) => Members.Any(m => m.Who == player);
  /// <summary>
  /// For a non-member FirstOrDefault yields a default tuple whose Named is null, so this returns
  /// "".
  /// </summary>
  internal string NameOf(long player) => Members.FirstOrDefault(m => m.Who == player).Named ?? "";
}

/// Who has joined whom and which bosses each team has down. The server decides, and what it
/// decides it sends.
internal sealed class Ledger
{
  /// <summary>
  /// Read throws on any other first byte, so a change to the layout below needs a new value here.
  /// </summary>
  internal const byte Format = 1;
  /// <summary>
  /// Ids come from this counter and are not handed out twice within one ledger.
  /// </summary>
  internal int NextId = 1;
  internal readonly Dictionary<int, TeamData> Teams = [];
  /// <summary>
  /// Player id to team id; NewTeam, Move, Remove and Read keep it matching the Members lists.
  /// </summary>
  internal readonly Dictionary<long, int> PlayerTeam = [];
  /// <summary>
  /// Keys added to every team's view when View is asked for legacy keys.
  /// </summary>
  internal readonly HashSet<string> Legacy = [];
  internal bool LegacyTaken;
  // Asked, and not answered yet: player -> (team, name).
  internal readonly Dictionary<long, (int Team, string Name)> Pending = [];

  /// <summary>
  /// Null when the player is unmapped or the mapped team no longer exists.
  /// </summary>
  internal TeamData TeamOf(long player)
    => PlayerTeam.TryGetValue(player, out int id) && Teams.TryGetValue(id, out var t) ? t : null;

  internal bool Known(long player) => TeamOf(player) != null;

  /// The player's team, renamed as they now call themselves. A player in a party joins the
  /// team founded from it; a player without a team gets a new one.
  internal TeamData Ensure(long player, string name, ulong party)
  {
    var team = TeamOf(player);
    if (team != null)
    {
      Rename(team, player, name);
      // A team with other members or with keys is never left behind for the party's team.
      if (party != 0 && team.Party != party && team.Members.Count == 1 && team.Keys.Count == 0)
      {
        // A team of one with no bosses down loses nothing by moving to its party's team.
        var other = Teams.Values.FirstOrDefault(t => t.Party == party && t.Id != team.Id);
        if (other != null) { Move(player, name, other); return other; }
        // No other team belongs to this party yet, so this team becomes the party's team.
        team.Party = party;
      }
      return team;
    }

    if (party != 0)
    {
      // Example: party 7 already has team 3, so a new player with party 7 joins team 3 instead of
      // founding a team.
      var mine = Teams.Values.FirstOrDefault(t => t.Party == party);
      if (mine != null) { Move(player, name, mine); return mine; }
    }
    team = NewTeam(player, name);
    team.Party = party;
    return team;
  }

  private TeamData NewTeam(long owner, string name)
  {
    // Name may be null from callers; it is stored as "" so Write never sees null.
    var team = new TeamData { Id = NextId++, Owner = owner, Name = name ?? "" };
    team.Members.Add((owner, name ?? ""));
    Teams[team.Id] = team;
    PlayerTeam[owner] = team.Id;
    return team;
  }

  private static void Rename(TeamData team, long player, string name)
  {
    // An empty name keeps the member's and the team's old name.
    if (string.IsNullOrEmpty(name)) return;
    int at = team.Members.FindIndex(m => m.Who == player);
    if (at >= 0 && team.Members[at].Named != name) team.Members[at] = (player, name);
    if (team.Owner == player) team.Name = name;
  }

  private void Move(long player, string name, TeamData to)
  {
    var from = TeamOf(player);
    // Without this check, moving to one's own team would add a duplicate member entry.
    if (from == to) return;
    if (from != null) Remove(from, player);
    to.Members.Add((player, name ?? ""));
    PlayerTeam[player] = to.Id;
    // Joining any team settles whatever request the player had waiting.
    Pending.Remove(player);
  }

  private void Remove(TeamData team, long player)
  {
    team.Members.RemoveAll(m => m.Who == player);
    PlayerTeam.Remove(player);
    // An emptied team is dropped together with every request still aimed at it.
    if (team.Members.Count == 0)
    {
      Teams.Remove(team.Id);
      foreach (long gone in Pending.Where(p => p.Value.Team == team.Id).Select(p => p.Key).ToList())
        Pending.Remove(gone);
    }
    else if (team.Owner == player)
    {
      // Ownership passes to the earliest remaining member, and the team takes that member's name.
      team.Owner = team.Members[0].Who;
      team.Name = team.Members[0].Named;
    }
  }

  internal enum RequestResult { Sent, AlreadyMember, NoTeam, AlreadyAsked }

  /// <summary>
  /// A player holds at most one request: asking team 4 while a request to team 2 waits replaces it;
  /// asking team 2 again returns AlreadyAsked.
  /// </summary>
  internal RequestResult Request(long player, string name, int teamId)
  {
    if (!Teams.TryGetValue(teamId, out var team)) return RequestResult.NoTeam;
    if (team.Has(player)) return RequestResult.AlreadyMember;
    if (Pending.TryGetValue(player, out var already) && already.Team == teamId) return RequestResult.AlreadyAsked;
    Pending[player] = (teamId, name ?? "");
    return RequestResult.Sent;
  }

  /// Only the owner of the team a request went to may answer it.
  internal bool Answer(long owner, long player, bool accept, out TeamData team)
  {
    // Fails without a change when there is no request, its team is gone, or the answerer does not
    // own that team.
    team = null;
    if (!Pending.TryGetValue(player, out var asked) || !Teams.TryGetValue(asked.Team, out team) ||
        team.Owner != owner)
    {
      team = null;
      return false;
    }
    // A refusal only removes the request; the player stays where they were.
    Pending.Remove(player);
    if (accept) Move(player, asked.Name, team);
    return true;
  }

  /// <summary>
  /// Every waiting request aimed at a team this player owns, as (player, name, team id).
  /// </summary>
  internal List<(long Who, string Named, int Team)> AsksFor(long owner)
    => Pending.Where(p => Teams.TryGetValue(p.Value.Team, out var t) && t.Owner == owner)
      .Select(p => (p.Key, p.Value.Name, p.Value.Team)).ToList();

  /// Leaving a team with others in it founds a team of one that keeps the old team's start;
  /// the bosses stay with the team left.
  internal TeamData Leave(long player)
  {
    var from = TeamOf(player);
    // A sole member, or a player with no team, gets their current team or null back unchanged.
    if (from == null || from.Members.Count < 2) return from;
    string named = from.NameOf(player);
    Remove(from, player);
    // The new team has no keys and party 0, so a later Ensure with a party may move it into that
    // party's team.
    var mine = NewTeam(player, named);
    mine.HasStart = from.HasStart;
    mine.Start = from.Start;
    return mine;
  }

  /// The teams for which the key is new.
  internal List<TeamData> Credit(IEnumerable<long> players, string key)
  {
    var fresh = new List<TeamData>();
    foreach (long player in players)
    {
      var team = TeamOf(player);
      // Keys.Add is false when the team already had the key; a team hit by several players is
      // listed once.
      if (team != null && team.Keys.Add(key) && !fresh.Contains(team)) fresh.Add(team);
    }
    return fresh;
  }

  internal HashSet<string> View(TeamData team, bool legacy)
  {
    // A copy, so changing the result leaves the team's keys alone; a null team gives only the
    // legacy keys, if asked.
    var view = new HashSet<string>(team?.Keys ?? Enumerable.Empty<string>());
    if (legacy) view.UnionWith(Legacy);
    return view;
  }

  /// <summary>
  /// The order written here must match Read field by field.
  /// </summary>
  internal void Write(ZPackage p)
  {
    p.Write(Format);
    p.Write(NextId);
    p.Write(LegacyTaken);
    p.Write(Legacy.Count);
    foreach (string key in Legacy) p.Write(key);
    p.Write(Teams.Count);
    foreach (var team in Teams.Values)
    {
      p.Write(team.Id);
      p.Write(team.Owner);
      p.Write(team.Name ?? "");
      p.Write(team.Members.Count);
      foreach (var (who, named) in team.Members) { p.Write(who); p.Write(named ?? ""); }
      p.Write(team.Keys.Count);
      foreach (string key in team.Keys) p.Write(key);
      p.Write(team.HasStart);
      p.Write(team.Start);
      // The cast keeps every bit of the party id, and Read casts it back to ulong.
      p.Write((long)team.Party);
    }
    p.Write(Pending.Count);
    foreach (var asked in Pending)
    {
      p.Write(asked.Key);
      p.Write(asked.Value.Team);
      p.Write(asked.Value.Name ?? "");
    }
  }

  internal static Ledger Read(ZPackage p)
  {
    var ledger = new Ledger();
    // Thrown before anything is read past the format byte.
    if (p.ReadByte() != Format) throw new FormatException("unknown ledger format");
    ledger.NextId = p.ReadInt();
    ledger.LegacyTaken = p.ReadBool();
    for (int n = p.ReadInt(); n > 0; n--) ledger.Legacy.Add(p.ReadString());
    for (int n = p.ReadInt(); n > 0; n--)
    {
      var team = new TeamData { Id = p.ReadInt(), Owner = p.ReadLong(), Name = p.ReadString() };
      for (int m = p.ReadInt(); m > 0; m--) team.Members.Add((p.ReadLong(), p.ReadString()));
      for (int k = p.ReadInt(); k > 0; k--) team.Keys.Add(p.ReadString());
      team.HasStart = p.ReadBool();
      team.Start = p.ReadVector3();
      team.Party = (ulong)p.ReadLong();
      ledger.Teams[team.Id] = team;
      // PlayerTeam is not stored; it is rebuilt from each team's members.
      foreach (var (who, _) in team.Members) ledger.PlayerTeam[who] = team.Id;
      // Keeps NextId above every loaded id even if the stored counter is lower.
      ledger.NextId = Math.Max(ledger.NextId, team.Id + 1);
    }
    for (int n = p.ReadInt(); n > 0; n--)
    {
      long player = p.ReadLong();
      int teamId = p.ReadInt();
      string name = p.ReadString();
      // Requests aimed at teams not in the ledger are dropped.
      if (ledger.Teams.ContainsKey(teamId)) ledger.Pending[player] = (teamId, name);
    }
    return ledger;
  }
}

/// What one client sees: its team, its members (names) and how many asks wait for its owner.
internal sealed class TeamView
{
  internal int Id;
  internal string Name = "";
  internal long Owner;
  internal readonly List<(long Who, string Named)> Members = [];
  internal readonly HashSet<string> Keys = [];
  internal int Asks;

  internal const byte Format = 1;

  /// <summary>
  /// Keys are passed separately so the caller can send a view such as one from Ledger.View instead
  /// of the team's own keys.
  /// </summary>
  internal static void Write(ZPackage p, TeamData team, HashSet<string> keys, int asks)
  {
    p.Write(Format);
    p.Write(team.Id);
    p.Write(team.Owner);
    p.Write(team.Name ?? "");
    p.Write(team.Members.Count);
    foreach (var (who, named) in team.Members) { p.Write(who); p.Write(named ?? ""); }
    p.Write(keys.Count);
    foreach (string key in keys) p.Write(key);
    p.Write(asks);
  }

  internal static TeamView Read(ZPackage p)
  {
    // An unknown format gives null instead of an exception, unlike Ledger.Read.
    if (p.ReadByte() != Format) return null;
    var view = new TeamView { Id = p.ReadInt(), Owner = p.ReadLong(), Name = p.ReadString() };
    int members = p.ReadInt();
    for (int i = 0; i < members; i++) view.Members.Add((p.ReadLong(), p.ReadString()));
    int keys = p.ReadInt();
    for (int i = 0; i < keys; i++) view.Keys.Add(p.ReadString());
    view.Asks = p.ReadInt();
    return view;
  }
}

/// SteamFriends' party and its id, read by reflection when that mod is there.
internal static class SteamParty
{
  private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
  private static Type api;
  private static bool looked;
  private static Func<bool> inParty;
  private static Func<ulong> partyId;
  private static float warned;

  private static void Look()
  {
    // The lookup runs once; looked is set first, so a missing mod is not searched for on every
    // call.
    if (looked) return;
    looked = true;
    api = AccessTools.TypeByName("SteamFriendsTab.PartyApi");
    if (api == null) return;
    inParty = Getter<bool>("InParty");
    partyId = Getter<ulong>("PartyId");
    Plugin.Log(partyId != null
      ? "SteamFriends' party is read (PartyApi)"
      : "SteamFriends has no PartyApi.PartyId: parties are not teams");
  }

  private static Func<T> Getter<T>(string name)
  {
    var m = api?.GetProperty(name, Static)?.GetGetMethod();
    // A missing property or a different return type gives null instead of a delegate.
    return m != null && m.ReturnType == typeof(T) ? (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), m) : null;
  }

  internal static ulong PartyId
  {
    get
    {
      Look();
      if (partyId == null) return 0;
      // Outside a party this is 0; if InParty cannot be read, PartyId alone decides.
      try { return inParty != null && !inParty() ? 0 : partyId(); }
      catch (Exception e)
      {
        // Failures are logged at most once a minute, while 0 is returned every time.
        if (Time.unscaledTime > warned) { warned = Time.unscaledTime + 60; Plugin.Warn("SteamFriends party: " + e.Message); }
        return 0;
      }
    }
  }
}

/// PlanetPrototype's PlanetApi, read by reflection: the type or any member it needs missing
/// is a flat world.
internal static class Planet
{
  private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
  /// <summary>
  /// Resolved once when the class is first used; null when the mod is absent.
  /// </summary>
  private static readonly Type Api = AccessTools.TypeByName("PlanetPrototype.PlanetApi");

  private static Func<T> Getter<T>(string name)
  {
    var m = Api?.GetProperty(name, Static)?.GetGetMethod();
    return m == null ? null : (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), m);
  }

  private static T Function<T>(string name, params Type[] parameters) where T : Delegate
  {
    var m = Api?.GetMethod(name, Static, null, parameters, null);
    // With throwOnBindFailure off, a method whose signature does not fit gives null instead of
    // throwing.
    return m == null ? null : (T)Delegate.CreateDelegate(typeof(T), m, throwOnBindFailure: false);
  }

  private static readonly Func<bool> active = Getter<bool>(nameof(Active));
  private static readonly Func<float> radius = Getter<float>(nameof(Radius));
  private static readonly Func<Vector3> startDirection = Getter<Vector3>(nameof(StartDirection));
  private static readonly Func<Vector3, Vector3> up = Function<Func<Vector3, Vector3>>(nameof(Up), typeof(Vector3));
  private static readonly Func<Vector3, Vector2> latLon = Function<Func<Vector3, Vector2>>("LatLon", typeof(Vector3));
  private static readonly Func<float, float, float, Vector3> fromLatLon =
    Function<Func<float, float, float, Vector3>>("FromLatLon", typeof(float), typeof(float), typeof(float));
  private static readonly GeneratedSample sample = Function<GeneratedSample>(
    nameof(GeneratedSample), typeof(Vector3), typeof(float).MakeByRefType(), typeof(Heightmap.Biome).MakeByRefType());

  private delegate bool GeneratedSample(Vector3 direction, out float height, out Heightmap.Biome biome);

  /// <summary>
  /// Active needs every delegate that Sample and PointAt use; up is not needed, as Up falls back to
  /// world up.
  /// </summary>
  internal static bool Active => active != null && active()
    && sample != null && fromLatLon != null && latLon != null && startDirection != null && radius != null;

  internal static float Radius => radius != null ? radius() : 0f;
  internal static Vector3 StartDirection => startDirection != null ? startDirection() : Vector3.up;
  internal static Vector3 Up(Vector3 point) => up != null ? up(point) : Vector3.up;

  /// The height above sea and whether it is meadows, in a direction.
  internal static bool Sample(Vector3 direction, out float aboveSea, out bool meadows)
  {
    aboveSea = 0f; meadows = false;
    if (sample == null || !sample(direction, out aboveSea, out var biome)) return false;
    meadows = biome == Heightmap.Biome.Meadows;
    return true;
  }

  internal static Vector3 PointAt(Vector3 direction, float aboveSea)
  {
    // The direction is scaled to the planet's radius, turned into latitude and longitude, then
    // turned back into a point at the given height above sea; Active being true ensures both
    // delegates exist.
    var ll = latLon(direction.normalized * Radius);
    return fromLatLon(ll.x, ll.y, aboveSea);
  }
}
