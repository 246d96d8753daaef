/*
 * Runs only on the host. It registers five routed RPC handlers that read a peer's package, change
 * one shared book of teams, save it into a single persistent ZDO, and push state, messages and
 * start points back to the peers concerned. The book is loaded lazily by Ready on the first
 * request that needs it. The peers dictionary, filled by hello, maps each sender to a player and
 * name; ask, answer and leave ignore senders it lacks. Start requests wait in a queue while a
 * background fill of the start's land runs; Tick collects its result and answers the queue.
 * StartMeadows does the fill and the picking over a surface such as FlatSurface, a square grid of
 * cells sampled from the world generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;

namespace EnvoysOfOdin
{
	/// <summary>
	/// The host's half: keeps the book of teams, answers what peers ask of it and spreads its answers.
	/// Everything here is a no-op everywhere else.
	/// </summary>
	internal static class Server
	{
		/// <summary>
		/// The store ZDO is both found and created by the stable hash of this name, so changing it
		/// leaves an existing world's book unfound.
		/// </summary>
		internal const string StorePrefab = "EoO_Ledger";
		private const string StoreKey = "eoo_ledger";

		/// <summary>
		/// Null until Ready loads it; every handler calls Ready first, and Forget drops it so the
		/// next request reloads it from the world.
		/// </summary>
		private static Ledger ledger;
		private static ZDO store;
		private static StartMeadows meadows;
		private static ISurface surface;
		/// <summary>
		/// Non-null only while a search started by FindMeadows is running or its finished result
		/// waits for Tick; FindMeadows refuses to start a second one meanwhile.
		/// </summary>
		private static Task<StartMeadows> finding;

		internal static void Register()
		{
			// Clearing first means a new registration starts with no peers, no queued starts and
			// no book cached from an earlier world.
			Forget();
			ZRoutedRpc rpc = ZRoutedRpc.instance;
			if(rpc == null) return;
			rpc.Register<ZPackage>("EoO_Hello", OnHello);
			rpc.Register<ZPackage>("EoO_Boss", OnBoss);
			rpc.Register<ZPackage>("EoO_Ask", OnAsk);
			rpc.Register<ZPackage>("EoO_Answer", OnAnswer);
			rpc.Register<ZPackage>("EoO_Leave", OnLeave);
		}

		internal static void Forget()
		{
			peers.Clear();
			waitingStart.Clear();
			ledger = null;
			store = null;
			meadows = null;
			surface = null;
			finding = null;
		}

		internal static void Tick()
		{
			if(!IsServer) return;
			// Result is read only after the task has completed, so the frame loop never blocks. A
			// failed search becomes an empty StartMeadows, so Pick returns false and the waiting
			// players get a negative answer instead of waiting forever.
			if(finding != null && finding.IsCompleted)
			{
				try { meadows = finding.Result; }
				catch(Exception err) { Plugin.Warn("start meadows: " + err.GetBaseException().Message); meadows = new StartMeadows(surface); }
				finding = null;
				Plugin.Log("start meadows: " + meadows.Meadows.Count + " meadow cells on " + meadows.LandCells + " land cells of the start's land");
				// Now that meadows is set, AnswerWaiting will not start another search.
				AnswerWaiting();
			}
		}

		internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
		internal static Ledger Book => ledger;

		private static bool Ready()
		{
			// Once loaded the book is reused; the ZDO scan below runs only until that happens.
			if(ledger != null) return true;
			if(!IsServer || ZDOMan.instance == null || ZoneSystem.instance == null) return false;

			int prefab = StringExtensionMethods.GetStableHashCode(StorePrefab);
			// The first ZDO whose prefab matches is taken; with none, store stays null and Save
			// creates one.
			foreach(ZDO z in ZDOMan.instance.m_objectsByID.Values)
				if(z.GetPrefab() == prefab) { store = z; break; }
			byte[] raw = store?.GetByteArray(StoreKey, null);
			if(raw != null)
			{
				try { ledger = Ledger.Read(new ZPackage(raw)); }
				catch(Exception err) { Plugin.Warn("the book of teams was not read, a new one is started: " + err.Message); ledger = null; }
			}
			if(ledger == null) ledger = new Ledger();

			// The world's own boss keys are written into the book once. The raw names are
			// kept so the announcements still speak of them.
			if(!ledger.LegacyTaken)
			{
				// Raw is switched on only around reading the global keys, and the finally resets
				// it even when that read throws.
				KeyView.Raw = true;
				try
				{
					foreach(string key in ZoneSystem.instance.GetGlobalKeys())
						if(Bosses.IsBossKey(key)) ledger.Legacy.Add(key.ToLowerInvariant());
				}
				finally { KeyView.Raw = false; }
				// Setting the flag keeps this copy from running again for this book.
				ledger.LegacyTaken = true;
				Plugin.Log("book of teams started" + (ledger.Legacy.Count > 0 ? "; the world's old victories: " + string.Join(", ", ledger.Legacy) : ""));
			}
			// Saving right after loading also creates the store ZDO on a world that had none.
			Save();
			return true;
		}

		/// <summary>
		/// Serialises the whole book into one byte array on the store. When no store was found or
		/// it is no longer valid, a new persistent ZDO with the store's prefab is made at
		/// StorePosition and owned by this session.
		/// </summary>
		private static void Save()
		{
			if(ledger == null || ZDOMan.instance == null) return;
			if(store == null || !store.IsValid())
			{
				store = ZDOMan.instance.CreateNewZDO(StorePosition, StringExtensionMethods.GetStableHashCode(StorePrefab));
				store.Persistent = true;
				store.SetPrefab(StringExtensionMethods.GetStableHashCode(StorePrefab));
				store.SetOwner(ZDOMan.GetSessionID());
			}
			ZPackage p = new ZPackage();
			ledger.Write(p);
			store.Set(StoreKey, p.GetArray());
		}

		private static bool Known(long peer, out long player, out string name)
		{
			// An unknown sender yields player 0, an empty name and false; the handlers then do
			// nothing.
			if(peers.TryGetValue(peer, out (long Player, string Name) ident)) { player = ident.Player; name = ident.Name; return true; }
			player = 0; name = ""; return false;
		}

		/// <summary>The peers of a player that are online; the host's own player counts unless the host is dedicated.</summary>
		private static IEnumerable<long> PeersOf(long player)
		{
			return peers.Where(p => p.Value.Player == player && Online(p.Key)).Select(p => p.Key);
		}

		private static bool Online(long peer)
		{
			// The host's own uid has no ZNetPeer, so it counts as online only when the host is not
			// dedicated; any other peer must still be connected.
			return peer == ZNet.GetUID() ? !ZNet.instance.IsDedicated() : ZNet.instance.GetPeer(peer) != null;
		}

		private static bool Position(long peer, out Vector3 position)
		{
			// The host's player uses its live transform, others the peer's reference position;
			// without either the result is false with Vector3.zero.
			if(peer == ZNet.GetUID()) { position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero; return Player.m_localPlayer != null; }
			ZNetPeer p = ZNet.instance.GetPeer(peer);
			position = p != null ? p.m_refPos : Vector3.zero; return p != null;
		}

		private static void SendState(long peer, TeamData team)
		{
			ZPackage p = new ZPackage();
			// Layout: the byte 3, the host's rules, a flag for whether a team follows, then the
			// team view and its pending ask count.
			p.Write((byte)3);
			HostRules.Local().Write(p);
			p.Write(team != null);
			if(team != null)
			{
				// The ask count is nonzero only for the peer whose player owns the team, so other
				// members never see it.
				int asks = Known(peer, out long player, out string _) && team.Owner == player ? ledger.AsksFor(player).Count : 0;
				TeamView.Write(p, team, ledger.View(team, Plugin.KeepOldKills.Value), asks);
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(peer, "EoO_State", p);
		}

		private static void Broadcast(TeamData team)
		{
			// Null is allowed so callers may pass a TeamOf result directly.
			if(team == null) return;
			foreach((long player, _) in team.Members)
				foreach(long peer in PeersOf(player).ToList())
					SendState(peer, team);
		}

		private static void Message(long player, string key, string arg = "")
		{
			foreach(long peer in PeersOf(player).ToList())
				ZRoutedRpc.instance.InvokeRoutedRPC(peer, "EoO_Msg", key, arg ?? "");
		}

		private static void SendAsks(long owner)
		{
			List<(long Player, string Name, int Team)> asks = ledger.AsksFor(owner);
			// Nothing is sent without pending asks; otherwise each online peer of the owner gets
			// the count, then each asker's id and name. The team number in each ask is not sent.
			if(asks.Count == 0) return;
			foreach(long peer in PeersOf(owner).ToList())
			{
				ZPackage p = new ZPackage();
				p.Write(asks.Count);
				foreach((long player, string name, int _) in asks)
				{
					p.Write(player);
					p.Write(name ?? "");
				}
				ZRoutedRpc.instance.InvokeRoutedRPC(peer, "EoO_Asked", p);
			}
		}

		/// <summary>Sends everyone already in the host's current rules.</summary>
		internal static void RulesChanged()
		{
			// Does nothing before the book is loaded; afterwards every known online peer gets the
			// new rules along with its own team, or none.
			if(!IsServer || ledger == null || ZRoutedRpc.instance == null) return;
			foreach(var item in peers.ToList())
				if(Online(item.Key)) SendState(item.Key, ledger.TeamOf(item.Value.Player));
		}

		// --- requests ----------------------------------------------------------------------

		private static void OnHello(long sender, ZPackage package)
		{
			if(!IsServer || !Ready()) return;
			try
			{
				// Hello layout: byte 3, player id, name, party as a long reread as ulong, wants a
				// start, after death. Any other first byte ends silently; a read past the end is
				// caught below.
				if(package.ReadByte() != 3) return;
				long player = package.ReadLong();
				string name = package.ReadString();
				ulong party = (ulong)package.ReadLong();
				bool wantStart = package.ReadBool();
				bool afterDeath = package.ReadBool();
				// Known reports 0 for unknown peers, so 0 is never accepted as a player.
				if(player == 0) return;

				// The latest hello wins: a reconnect or a rename overwrites the entry.
				peers[sender] = (player, name);
				TeamData before = ledger.TeamOf(player);
				// With PartyIsTeam off the party goes in as 0. Comparing Ensure's team with the
				// one before shows a move: a player alone in team 4 whose hello returns team 7
				// sends team 4 its new state and the player the party message.
				TeamData team = ledger.Ensure(player, name, Plugin.PartyIsTeam.Value ? party : 0);
				Save();
				if(before != null && before != team)
				{
					Broadcast(before);
					Message(player, "eoo_msg_party");
				}
				else if(before == null && party != 0 && team.Members.Count > 1) Message(player, "eoo_msg_party");
				Broadcast(team);
				SendState(sender, team);
				// Asks go to the owner on every hello, so an owner who was away when someone asked
				// sees them on return.
				if(team.Owner == player) SendAsks(player);

				if(wantStart)
				{
					// The peer is queued with the player so the answer reaches the connection that
					// asked; it may be answered at once or only after Tick sees the search finish.
					waitingStart.Add((sender, player, afterDeath));
					AnswerWaiting();
				}
				Plugin.Debug("hello: " + name + " (" + player + ") in team " + team.Id + " '" + team.Name + "' of " + team.Members.Count
					+ (party != 0 ? ", party " + party : "") + (wantStart ? ", wants a start" : ""));
			}
			catch(Exception err) { Plugin.Warn("hello: " + err.Message); }
		}

		/// <summary>Gives answers to the starts that were waiting, once the start's land is known.</summary>
		private static void AnswerWaiting()
		{
			if(waitingStart.Count == 0) return;
			// With RandomStart off every waiter gets a negative answer at once.
			if(!Plugin.RandomStart.Value)
			{
				foreach((long peer, long _, bool _) in waitingStart) SendStart(peer, false, Vector3.zero);
				waitingStart.Clear();
				return;
			}
			if(meadows == null)
			{
				// FindMeadows sets meadows at once on a planet or without a generator; otherwise
				// it starts a task and meadows stays null.
				FindMeadows();
				if(meadows == null) return; // still searching; whoever waits gets their answer later
			}
			foreach((long peer, long player, bool afterDeath) in waitingStart.ToList())
			{
				TeamData team = ledger.TeamOf(player);
				if(team == null) { SendStart(peer, false, Vector3.zero); continue; }
				// A team's start is chosen once, by the first member who asks while it has none,
				// and saved with the book so later members reuse it.
				if(!team.HasStart)
				{
					// Other teams' starts go to Pick so the new one lands far from them.
					List<Vector3> others = ledger.Teams.Values.Where(t => t.HasStart && t != team).Select(t => t.Start).ToList();
					if(meadows.Pick(others, random, Plugin.Candidates.Value, out Vector3 point))
					{
						team.HasStart = true;
						team.Start = point;
						Save();
						Plugin.Log("team " + team.Id + " '" + team.Name + "' starts at " + point);
					}
				}
				if(!team.HasStart) { SendStart(peer, false, Vector3.zero); continue; }
				// Whoever joins a team that already has a start begins near it.
				Vector3 mine = StartMeadows.Near(surface, team.Start, random, team.Members.Count > 1 || afterDeath ? 2f : 0f, Plugin.MemberSpread.Value);
				SendStart(peer, true, mine);
			}
			// Every entry was answered, so the queue empties; only hello adds to it.
			waitingStart.Clear();
		}

		private static void SendStart(long peer, bool ok, Vector3 point)
		{
			ZPackage p = new ZPackage();
			// On failure the point is Vector3.zero.
			p.Write(ok);
			p.Write(point);
			ZRoutedRpc.instance.InvokeRoutedRPC(peer, "EoO_Start", p);
		}

		private static readonly Vector3 StorePosition = new Vector3(-987650, 0, 987650);
		/// <summary>
		/// Entries are removed only by Forget, so players who went offline stay known and Online
		/// filters them.
		/// </summary>
		private static readonly Dictionary<long, (long Player, string Name)> peers = new Dictionary<long, (long, string)>();
		private static readonly List<(long Peer, long Player, bool AfterDeath)> waitingStart = new List<(long, long, bool)>();
		/// <summary>
		/// Used only from AnswerWaiting, Pick and Near, never from the background search.
		/// </summary>
		private static readonly System.Random random = new System.Random();

		private static void FindMeadows()
		{
			if(finding != null) return;
			float step = Plugin.GridStep.Value;
			float keep = Plugin.KeepFromTemple.Value;
			// On a planet the fill runs at once on the frame loop, from StartDirection at the
			// surface, with meadows 1.5 to 80 above the sea.
			if(Planet.Active)
			{
				surface = new SphereSurface(Planet.Radius, step, Planet.Sample, Planet.PointAt);
				Vector3 from = Planet.StartDirection * Planet.Radius;
				meadows = StartMeadows.Find(surface, from, 1.5f, 80f, keep);
				Plugin.Log("start meadows (planet): " + meadows.Meadows.Count + " meadow cells on " + meadows.LandCells + " land cells");
				return;
			}
			Vector3 temple;
			WorldGenerator gen = WorldGenerator.instance;
			// When the start location has no icon, distances to the temple are measured from the
			// origin.
			if(gen == null || !ZoneSystem.instance.GetLocationIcon(Game.instance != null ? Game.instance.m_StartLocation : "StartTemple", out temple)) temple = Vector3.zero;
			// Without a generator the meadows are empty and carry no surface, so Pick finds
			// nothing.
			if(gen == null) { meadows = new StartMeadows(null); return; }
			float sea = ZoneSystem.instance.m_waterLevel;
			// The grid covers a disc of this radius around the world's origin.
			float radius = 10000f;
			// The sweep runs off the frame loop.
			surface = new FlatSurface(step, radius, sea, (float x, float z) => gen.GetHeight(x, z), (float x, float z) => gen.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Meadows);
			// The task keeps this surface through the local even when Forget clears the field.
			ISurface searching = surface;
			// Meadows here must lie 1.5 to 60 above the sea and at least KeepFromTemple from the
			// temple.
			finding = Task.Run(() => StartMeadows.Find(searching, temple, 1.5f, 60f, keep));
		}

		private static void OnBoss(long sender, ZPackage package)
		{
			if(!IsServer || !Ready()) return;
			try
			{
				// Boss layout: byte 3, key (lowercased here), display name, position, then a count
				// and the names that hit it. A key that is no boss key is dropped after the whole
				// package is read.
				if(package.ReadByte() != 3) return;
				string key = package.ReadString().ToLowerInvariant();
				string nice = package.ReadString();
				Vector3 where = package.ReadVector3();
				HashSet<string> hitBy = new HashSet<string>();
				for(int n = package.ReadInt(); n > 0; n--) hitBy.Add(package.ReadString());
				if(!Bosses.IsBossKey(key)) return;

				// Every known peer, online or not, becomes a fighter with whatever position it
				// has; Participants decides from these, hitBy, the kill point and NearRadius who
				// took part.
				HashSet<long> fighters = Access.Participants(
					peers.ToList().Select(pair =>
					{
						bool at = Position(pair.Key, out Vector3 point);
						return new Access.Fighter { Player = pair.Value.Player, Name = pair.Value.Name, Online = Online(pair.Key), HasPosition = at, Position = point };
					}).ToList(), hitBy, where, Plugin.NearRadius.Value);

				// Only teams whose state changed are saved and broadcast, but every participant
				// gets the credit message.
				List<TeamData> changed = ledger.Credit(fighters, key);
				if(changed.Count > 0) Save();
				foreach(TeamData team in changed) Broadcast(team);
				foreach(long player in fighters) Message(player, "eoo_msg_credit", nice);
				Plugin.Log("boss " + key + " down at " + where + ": " + fighters.Count + " player(s) took part, " + changed.Count + " team(s) got it now");
			}
			catch(Exception err) { Plugin.Warn("boss: " + err.Message); }
		}

		private static void OnAsk(long sender, ZPackage package)
		{
			if(!IsServer || !Ready()) return;
			try
			{
				// Ask layout: byte 3, then the team number; only senders known from a hello may
				// ask.
				if(package.ReadByte() != 3) return;
				int team = package.ReadInt();
				if(!Known(sender, out long player, out string name)) return;
				Ledger.RequestResult result = ledger.Request(player, name, team);
				// The three refusals each end with a message and nothing saved; any other result
				// is a recorded ask.
				switch(result)
				{
					case Ledger.RequestResult.NoTeam: Message(player, "eoo_msg_noteam"); return;
					case Ledger.RequestResult.AlreadyMember: Message(player, "eoo_msg_already"); return;
					case Ledger.RequestResult.AlreadyAsked: Message(player, "eoo_msg_already_asked"); return;
				}
				Save();
				// The indexer throws if the team is missing; the catch below logs it.
				TeamData target = ledger.Teams[team];
				// An offline owner gets the ask from the book through SendAsks at their next
				// hello.
				bool ownerOnline = PeersOf(target.Owner).Any();
				Message(player, ownerOnline ? "eoo_msg_asked" : "eoo_msg_asked_offline", target.Name);
				if(ownerOnline)
				{
					SendAsks(target.Owner);
					Broadcast(target);
				}
				Plugin.Log(name + " asks to join team " + target.Id + " '" + target.Name + "'" + (ownerOnline ? "" : " (the owner is away)"));
			}
			catch(Exception err) { Plugin.Warn("ask: " + err.Message); }
		}

		private static void OnAnswer(long sender, ZPackage package)
		{
			if(!IsServer || !Ready()) return;
			try
			{
				// Answer layout: byte 3, requester id, accept flag; the sender's own player is
				// passed as the owner, and nothing happens when Answer refuses.
				if(package.ReadByte() != 3) return;
				long requester = package.ReadLong();
				bool accept = package.ReadBool();
				if(!Known(sender, out long owner, out string ownerName)) return;
				// Read before answering, so on acceptance the requester's old team can be
				// refreshed if the book still has it.
				TeamData before = ledger.TeamOf(requester);
				if(!ledger.Answer(owner, requester, accept, out TeamData team)) return;
				Save();
				if(accept)
				{
					Message(requester, "eoo_msg_accepted", ownerName);
					string who = team.NameOf(requester);
					foreach((long member, _) in team.Members.Where(m => m.Who != requester)) Message(member, "eoo_msg_joined", who);
					if(before != null && before != team && ledger.Teams.ContainsKey(before.Id)) Broadcast(before);
				}
				else Message(requester, "eoo_msg_declined", ownerName);
				// On acceptance both broadcasts reach the same team, since the requester is now in
				// it.
				Broadcast(team);
				Broadcast(ledger.TeamOf(requester));
				Plugin.Log(ownerName + " " + (accept ? "accepts" : "declines") + " " + requester + " into team " + team.Id);
			}
			catch(Exception err) { Plugin.Warn("answer: " + err.Message); }
		}

		private static void OnLeave(long sender, ZPackage package)
		{
			if(!IsServer || !Ready()) return;
			try
			{
				if(package.ReadByte() != 3) return;
				if(!Known(sender, out long player, out string name)) return;
				TeamData before = ledger.TeamOf(player);
				if(before == null || before.Members.Count < 2) return; // a team of one has nobody to leave
				// Leave gives the player a new team of one, which is broadcast below.
				TeamData alone = ledger.Leave(player);
				Save();
				Message(player, "eoo_msg_left");
				foreach((long member, _) in before.Members) Message(member, "eoo_msg_member_left", name);
				Broadcast(before);
				Broadcast(alone);
				Plugin.Log(name + " leaves team " + before.Id + " for a team of their own (" + alone.Id + ")");
			}
			catch(Exception err) { Plugin.Warn("leave: " + err.Message); }
		}
	}

	/// <summary>
	/// Finds meadow cells to start on: cells of a grid over the land, each of which is meadows,
	/// dry and clear of both the sea and the temple. The list is remembered, so two teams on the same
	/// host make sure they start apart without looking anywhere else.
	/// </summary>
	internal sealed class StartMeadows
	{
		/// <summary>A cell counts as land this far above the sea.</summary>
		internal const float LandMargin = 0.5f;

		/// <summary>
		/// Cells that passed every test, in the order the fill reached them; LandCells counts every
		/// land cell visited; StartCell stays -1 when no land was found.
		/// </summary>
		internal readonly List<int> Meadows = new List<int>();
		internal int LandCells;
		internal int StartCell = -1;
		private readonly ISurface surface;

		internal StartMeadows(ISurface surface) { this.surface = surface; }

		/// <summary>Spreads over the land from the start, crossing no sea.</summary>
		internal static StartMeadows Find(ISurface surface, Vector3 start, float minAboveSea, float maxAboveSea, float keepFromStart, int maxCells = 400000)
		{
			StartMeadows found = new StartMeadows(surface);
			int origin = surface.Cell(start);
			if(origin < 0) return found;
			// Sample false means the cell lies off the surface.
			if(!surface.Sample(origin, out _, out float up, out _) || up < LandMargin)
			{
				// The start itself is not on land: look for dry land around it, or there is no land to walk at all.
				int near = -1;
				float best = float.MinValue;
				List<int> around = new List<int>();
				surface.Neighbours(origin, around);
				foreach(int next in around)
				{
					if(!surface.Sample(next, out _, out float above, out _)) continue;
					if(above > best) { best = above; near = next; }
				}
				// Only the start's direct neighbours are tried; the highest must reach LandMargin
				// or the result stays empty.
				if(near < 0 || best < LandMargin) return found;
				origin = near;
			}
			found.StartCell = origin;
			// A breadth-first fill: seen keeps each cell from being queued twice, and cells below
			// LandMargin are never expanded, so land across water is never reached.
			HashSet<int> seen = new HashSet<int> { origin };
			Queue<int> open = new Queue<int>();
			open.Enqueue(origin);
			List<int> listed = new List<int>();
			// The cap ends the fill early: step 20 over radius 10000 gives a 1001 by 1001 grid,
			// and the fill stops at 400000 land cells even with land left.
			while(open.Count > 0 && found.LandCells < maxCells)
			{
				int cell = open.Dequeue();
				if(!surface.Sample(cell, out Vector3 point, out float above, out bool meadows)) continue;
				if(above < LandMargin) continue; // a bank or the sea: nothing walks on it
				found.LandCells++;
				// Distance is measured from the given start, not from a neighbour the fill moved
				// to.
				if(meadows && above >= minAboveSea && above <= maxAboveSea && surface.Distance(point, start) >= keepFromStart) found.Meadows.Add(cell);
				listed.Clear();
				surface.Neighbours(cell, listed);
				foreach(int next in listed)
					if(seen.Add(next)) open.Enqueue(next);
			}
			return found;
		}

		/// <summary>Picks one of the meadows, far from the other teams' starts.</summary>
		internal bool Pick(IList<Vector3> others, System.Random random, int candidates, out Vector3 point)
		{
			point = Vector3.zero;
			if(Meadows.Count == 0) return false;
			float best = -1f;
			bool found = false;
			// Each draw scores a spot by its nearest other start and the highest score wins: a
			// spot 300 from one start and 900 from another scores 300 and loses to one scoring
			// 500. False only when candidates is 0 or every draw was rejected.
			for(int n = 0; n < candidates; n++)
			{
				int cell = Meadows[random.Next(Meadows.Count)];
				// A spot of its own within the cell, or the cell's centre when that spot is no dry meadow.
				if(!(surface.Jitter(cell, (float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() * 2 - 1), out Vector3 candidate, out bool meadows)
					&& meadows || surface.Sample(cell, out candidate, out _, out _))) continue;
				// The nearest other start counts.
				float nearest = float.MaxValue;
				foreach(Vector3 other in others) nearest = Math.Min(nearest, surface.Distance(candidate, other));
				// With no other starts the score is random, so the winner is a random draw.
				if(others.Count == 0) nearest = (float)random.NextDouble();
				if(nearest > best) { best = nearest; point = candidate; found = true; }
			}
			return found;
		}

		/// <summary>Somewhere near the start, for the team's other members: the same place, or close by.</summary>
		internal static Vector3 Near(ISurface surface, Vector3 start, System.Random random, float min, float max)
		{
			// Up to 16 tries at a random distance in [min, max) and a random bearing; Offset
			// rejects spots off the surface or too low, and after that the start itself is used.
			for(int n = 0; n < 16; n++)
			{
				float d = min + (float)random.NextDouble() * (max - min);
				float bearing = (float)(random.NextDouble() * Math.PI * 2);
				if(surface.Offset(start, d, bearing, out Vector3 point)) return point;
			}
			return start;
		}
	}

	/// <summary>The world's own terrain, sampled through the generator's public GetHeight and GetBiome.</summary>
	internal sealed class FlatSurface : ISurface
	{
		private readonly float step;
		private readonly float radius;
		private readonly float sea;
		/// <summary>
		/// Cells from the centre to an edge: step 20 and radius 10000 give half 500 and Width 1001,
		/// so the world's origin is cell 500 * 1001 + 500.
		/// </summary>
		private readonly int half;
		private readonly Func<float, float, float> height;
		private readonly Func<float, float, bool> isMeadows;

		internal FlatSurface(float step, float radius, float seaLevel, Func<float, float, float> height, Func<float, float, bool> isMeadows)
		{
			this.step = step;
			this.radius = radius;
			this.sea = seaLevel;
			this.height = height;
			this.isMeadows = isMeadows;
			half = (int)Math.Ceiling(radius / step);
		}

		private int Width => half * 2 + 1;

		public int Cell(Vector3 p)
		{
			// Points outside the disc get -1 even where the square grid would reach.
			if(p.x * p.x + p.z * p.z > radius * radius) return -1;
			int i = (int)Math.Round(p.x / step) + half, j = (int)Math.Round(p.z / step) + half;
			return i < 0 || j < 0 || i >= Width || j >= Width ? -1 : j * Width + i;
		}

		/// <summary>
		/// The inverse of Cell: column and row shifted back by half, times step.
		/// </summary>
		private Vector2 Centre(int cell) { return new Vector2((cell % Width - half) * step, (cell / Width - half) * step); }

		public void Neighbours(int cell, List<int> into)
		{
			int i = cell % Width, j = cell / Width;
			// Four neighbours; At drops those off the grid or outside the disc.
			At(i + 1, j, into); At(i - 1, j, into); At(i, j + 1, into); At(i, j - 1, into);
		}

		public bool Sample(int cell, out Vector3 point, out float aboveSea, out bool meadows)
		{
			Vector2 c = Centre(cell);
			return At(c.x, c.y, out point, out aboveSea, out meadows);
		}

		private bool At(float x, float z, out Vector3 point, out float aboveSea, out bool meadows)
		{
			float h = height(x, z);
			point = new Vector3(x, h, z);
			aboveSea = h - sea;
			meadows = isMeadows(x, z);
			// Height and biome are sampled even outside the disc; only the return value marks it.
			return x * x + z * z <= radius * radius;
		}

		public bool Jitter(int cell, float u, float v, out Vector3 point, out bool meadows)
		{
			Vector2 c = Centre(cell);
			// An offset of at most 0.45 steps keeps the spot inside the cell, whose edge is 0.5
			// steps from its centre; it also needs 1.5 above the sea.
			return At(c.x + u * step * 0.45f, c.y + v * step * 0.45f, out point, out float above, out meadows) && above >= 1.5f;
		}

		private void At(int a, int b, List<int> into)
		{
			if(a < 0 || b < 0 || a >= Width || b >= Width) return;
			float x = (a - half) * step, z = (b - half) * step;
			if(x * x + z * z <= radius * radius) into.Add(b * Width + a);
		}

		public bool Offset(Vector3 from, float distance, float bearing, out Vector3 point)
		{
			// Bearing 0 points along +z, and a quarter turn along +x.
			float x = from.x + Mathf.Sin(bearing) * distance, z = from.z + Mathf.Cos(bearing) * distance;
			return At(x, z, out point, out float above, out bool _) && above >= 1.5f;
		}

		public float Distance(Vector3 a, Vector3 b)
		{
			float dx = a.x - b.x, dz = a.z - b.z;
			// Height is ignored: distance is measured on the ground plane.
			return Mathf.Sqrt(dx * dx + dz * dz);
		}
	}
}
