using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EnvoysOfOdin;

// The player's side of the teams: the view the host sends back, the start point asked of the
// host at game start, the join ask popup, and the record of the host's rules.
internal static class Client
{
    internal static TeamView View;       // the team on this server, with its members, keys and asks

    // --- the record of the host's rules (what the menu shows; recipes applied when they change) ---
    internal static HostRules Rules = new HostRules();
    internal static bool ServerHasMod;
    private static HostRules lastRules;
    private static ulong sentParty;

    /// <summary>
    /// All state is reset even when there is no RPC instance yet. In that case no handlers are
    /// registered.
    /// </summary>
    internal static void Register()
    {
        View = null;
        Rules = new HostRules();
        ServerHasMod = false;
        lastRules = null;
        gaveUp = startOk = startGiven = startAsked = false;
        sentParty = 0;
        asks.Clear();
        asking = false;
        shown.Clear();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        rpc.Register<ZPackage>("EoO_State", OnState);
        rpc.Register<ZPackage>("EoO_Start", OnStart);
        rpc.Register<ZPackage>("EoO_Asked", OnAsked);
        rpc.Register<string, string>("EoO_Msg", OnMessage);
    }

    // Offline again, or in another world: nothing of the old team survives.
    internal static void Forget()
    {
        View = null;
        ServerHasMod = false;
        asks.Clear();
        asking = false;
    }

    /// <summary>
    /// 0 means no server peer, and Hello refuses to send then.
    /// </summary>
    private static long Server => ZRoutedRpc.instance == null ? 0 : ZRoutedRpc.instance.GetServerPeerID();
    private static PlayerProfile Profile => Game.instance == null ? null : Game.instance.GetPlayerProfile();

    /// <summary>
    /// Taken from the character if there is one, else from the profile, else 0.
    /// </summary>
    internal static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : Profile?.GetPlayerID() ?? 0;
    /// <summary>
    /// Team 0 never counts as membership.
    /// </summary>
    internal static bool Member(int team) => View != null && team != 0 && View.Id == team;

    // --- introducing the player to the host, with the protocol version --------------------
    // wantStart asks the host for a start point; afterDeath tells it the player respawns.
    internal static bool Hello(bool wantStart, bool afterDeath)
    {
        PlayerProfile profile = Profile;
        if (profile == null || ZRoutedRpc.instance == null || Server == 0) return false;
        ulong party = SteamParty.PartyId;
        // Kept so that Tick re-sends only when the party changes.
        sentParty = party;
        ZPackage pkg = new ZPackage();
        // Protocol version 3 leads every message. The fields after it must keep the order the host
        // reads.
        pkg.Write((byte)3);
        pkg.Write(profile.GetPlayerID());
        pkg.Write(profile.GetName() ?? "");
        // Cast to long for the package. The bits are kept.
        pkg.Write((long)party);
        pkg.Write(wantStart);
        pkg.Write(afterDeath);
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, "EoO_Hello", pkg);
        return true;
    }

    // --- the start point, a question: wait until there is an answer --------------------------
    private static bool startAsked, startGiven, startOk, gaveUp;
    private static Vector3 startPoint;
    private static float askedAt, waitSince;
    private const float GiveUpAfter = 30f;
    private const float NoModAfter = 6f;   // an answer from a vanilla server comes back at once

    // False keeps the game's own start; wait says the answer is still to come.
    internal static bool OwnStart(bool afterDeath, out Vector3 point, out bool wait)
    {
        point = Vector3.zero;
        wait = false;
        if (gaveUp) return false;
        // With a mod server: no own start when random start is off, or on a respawn the rules send
        // to the game start. Before the server is known, a start is asked anyway.
        if (ServerHasMod && (!Rules.RandomStart || afterDeath && Rules.RespawnWithoutBed == Plugin.Respawn.GameStart)) return false;

        if (!startAsked)
        {
            if (waitSince == 0f) waitSince = Time.unscaledTime;
            if (Hello(true, afterDeath))
            {
                startAsked = true;
                askedAt = Time.unscaledTime;
                Plugin.Debug("asked the server for a start point");
            }
            else
            {
                // Hello fails without a profile, RPC or server peer. It is retried for 30 s from
                // the first try, then given up until the next state clears gaveUp.
                if (Time.unscaledTime - waitSince > GiveUpAfter) { gaveUp = true; return false; }
                wait = true;
                return false;
            }
        }
        if (!startGiven)
        {
            // Counted from the ask. A vanilla server is given up after 6 s, a mod server after 30
            // s.
            if (Time.unscaledTime - askedAt > (ServerHasMod ? GiveUpAfter : NoModAfter))
            {
                gaveUp = true;
                Plugin.Log(ServerHasMod ? "the server gave no start point in time: the game's start"
                    : "no answer from the server (no Envoys of Odin there?): the game's start");
                return false;
            }
            wait = true;
            return false;
        }
        if (!startOk) { Done(); return false; }   // the host gave no point: the game's own spawn
        point = startPoint;
        return true;
    }

    // After the spawn: release, and ask again at the next game start.
    internal static void Done()
    {
        startOk = startGiven = startAsked = false;
        waitSince = 0f;
    }

    private static void OnStart(long sender, ZPackage p)
    {
        if (sender != Server) return;
        try
        {
            // Must match the host's order: bool, then vector.
            startOk = p.ReadBool();
            startPoint = p.ReadVector3();
            startGiven = true;
            ServerHasMod = true;
            Plugin.Debug("start point from the server: " + (startOk ? startPoint.ToString() : "none, the game's"));
        }
        catch (System.Exception err) { Plugin.Warn("start: " + err.Message); }
    }

    // --- the host's team state -------------------------------------------------------------
    private static void OnState(long sender, ZPackage p)
    {
        if (sender != Server) return;
        try
        {
            if (p.ReadByte() != 3) return;                     // another protocol: no talking
            Rules = HostRules.Read(p);
            // Cleared so the next OwnStart asks again.
            gaveUp = false;                                    // a mod server is at hand again

            ServerHasMod = true;
            TeamView old = View;
            // A false flag means no team, and View becomes null.
            View = p.ReadBool() ? TeamView.Read(p) : null;

            // Recipes follow the host's rules, also when the rules change.
            if (lastRules == null || !Rules.SameRecipes(lastRules)) Pieces.ApplyRecipes();
            lastRules = Rules;
            KeysToCharacter();
            TempleStones.Apply();

            Plugin.Debug(View == null ? "no team" : $"team {View.Id} '{View.Name}': {View.Members.Count} member(s), bosses {string.Join(", ", View.Keys)}");
            // Any change of the team's keys refreshes, as do a first team and a change to no team.
            if (old == null || View == null || !old.Keys.SetEquals(View.Keys)) Bosses.KeysChanged();
        }
        catch (System.Exception err) { Plugin.Warn("state: " + err.Message); }
    }

    // --- the team's boss keys are given to the character with every state ---
    internal static void KeysToCharacter()
    {
        Player me = Player.m_localPlayer;
        // Keys are only added, never taken from the character.
        if (me == null || View == null || !Rules.PerTeam || !Rules.KeysToCharacter) return;
        foreach (string key in View.Keys)
            if (!me.HaveUniqueKey(key)) me.AddUniqueKey(key);
    }

    // --- asking to join a team, leaving it, answering an ask --------------------
    internal static void Ask(int team)
    {
        if (!ServerHasMod) { Message("eoo_msg_noserver"); return; }
        ZPackage pkg = new ZPackage();
        pkg.Write((byte)3);
        pkg.Write(team);
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, "EoO_Ask", pkg);
    }

    internal static void Leave()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((byte)3);
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, "EoO_Leave", pkg);
    }

    private static void Answer(long player, bool accept)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((byte)3);
        pkg.Write(player);
        pkg.Write(accept);
        ZRoutedRpc.instance.InvokeRoutedRPC(Server, "EoO_Answer", pkg);
    }

    private static void OnAsked(long sender, ZPackage p)
    {
        if (sender != Server) return;
        try
        {
            int count = p.ReadInt();
            for (int i = 0; i < count; i++)
            {
                long player = p.ReadLong();
                string name = p.ReadString();
                // A player already queued is skipped. shown is cleared only in Register, so each
                // player's notice appears once, even across Forget.
                if (!asks.Any(a => a.player == player))
                {
                    asks.Enqueue((player, name));
                    if (shown.Add(player)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Words.T("eoo_notice", name));
                }
            }
        }
        catch (System.Exception err) { Plugin.Warn("asked: " + err.Message); }
    }

    /// <summary>
    /// Also true when only the host holds asks, with the local queue empty.
    /// </summary>
    internal static bool HaveAsks => asks.Count > 0 || View != null && View.Asks > 0;

    // With no asks at hand, the host is asked again for its state.
    internal static void ShowAsks()
    {
        if (asks.Count == 0) Hello(false, false);
    }

    private static void OnMessage(long sender, string key, string arg)
    {
        if (sender != Server) return;
        Message(key, arg);
    }

    internal static void Message(string key, string arg = "")
    {
        // The argument is localized before insertion. Without Localization it is used raw, and
        // null becomes "".
        string text = Words.T(key, Localization.instance == null ? arg ?? "" : Localization.instance.Localize(arg ?? ""));
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
    }

    // The tick, in two parts:
    //  - the party, every five seconds: a changed party is told to the host
    //  - the ask popup, when no other popup, inventory or menu is open
    internal static void Tick()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null) return;

        if (Time.unscaledTime >= nextPartyCheck)
        {
            // Unscaled time, so pauses don't stretch the five seconds.
            nextPartyCheck = Time.unscaledTime + 5f;
            if (ServerHasMod && SteamParty.PartyId != sentParty) Hello(false, false);
        }

        // One ask popup at a time: asking stays true until an answer or until the popup is gone.
        if (!asking && asks.Count > 0 && UnifiedPopup.IsAvailable() && !UnifiedPopup.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible())
        {
            (long player, string name) = asks.Dequeue();
            asking = true;
            UnifiedPopup.Push(new YesNoPopup(Words.T("eoo_ask_header"), Words.T("eoo_ask_text", name),
                () => { UnifiedPopup.Pop(); asking = false; Answer(player, true); },
                () => { UnifiedPopup.Pop(); asking = false; Answer(player, false); }, false, false));
            UnifiedPopup popup = UnifiedPopup.instance;
            if (popup != null)
            {
                // Set after Push, on the current popup instance: right is accept, left is decline.
                if (popup.buttonRightText != null) popup.buttonRightText.text = Words.T("eoo_ask_accept");
                if (popup.buttonLeftText != null) popup.buttonLeftText.text = Words.T("eoo_ask_decline");
            }
        }
        // Frees the next ask when the popup was closed some other way.
        if (asking && !UnifiedPopup.IsVisible()) asking = false;
    }

    private static readonly Queue<(long player, string name)> asks = new Queue<(long player, string name)>();
    private static readonly HashSet<long> shown = new HashSet<long>();

    private static float nextPartyCheck;
    private static bool asking;

    // Leaving the team, after a question.
    internal static void AskLeave()
    {
        // Only with at least one other member. A sole member gets no question.
        if (View == null || View.Members.Count < 2 || !UnifiedPopup.IsAvailable()) return;
        UnifiedPopup.Push(new YesNoPopup(Words.T("eoo_leave_header"), Words.T("eoo_leave_text", View.Name),
            () => { UnifiedPopup.Pop(); Leave(); },
            () => { UnifiedPopup.Pop(); }, false, false));
    }
}
