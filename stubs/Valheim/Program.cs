// Stand-in for the game program itself: starts the world as a server (dedicated, or with its own
// character) or a client, loads the plugins as BepInEx would, runs the frame loop and takes a
// player's commands, one a line, on standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

internal static class Program
{
    internal static string Language = "English";
    const float Reach = 8f;
    static bool quitting;
    static string worldFile;
    static float waitUntil;
    static readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();

    internal static void Quit() => quitting = true;

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string Arg(string name) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : null; }
        bool server = args.Contains("--server");
        string name = Arg("--name"), world = Arg("--world"), connect = Arg("--connect"), data = Arg("--data") ?? ".";
        if (server == (connect != null) || server && world == null || !server && name == null)
        {
            Console.Error.WriteLine("usage: --server --world NAME [--name NAME] [--port N] | --connect 127.0.0.1:PORT --name NAME;" +
                " also --data DIR, --language English|Russian, --party N, --planet, --plugins DIR");
            return 2;
        }
        Language = Arg("--language") ?? Language;
        SteamFriendsTab.PartyApi.PartyId = ulong.Parse(Arg("--party") ?? "0");
        PlanetPrototype.PlanetApi.Active = args.Contains("--planet");
        BepInEx.Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");

        new ZDOMan(Random.Shared.NextInt64(1, long.MaxValue));
        ZRoutedRpc rpc = ZRoutedRpc.instance = new ZRoutedRpc { serverPeer = server ? ZNet.GetUID() : 0 };
        Net.Register(rpc);
        rpc.Register<string>("GiveItem", (sender, item) => { Player.m_localPlayer?.Add(item, 1); Game.Say("picked up " + item); });
        rpc.Register<ZPackage>("Kill", (sender, p) =>
        {
            ZDOID id = p.ReadZDOID();
            if (ZNetScene.instance.instances.TryGetValue(id, out ZNetView v) && v != null) v.GetComponent<Character>()?.Die(p.ReadLong());
        });

        Chainloader.Start(Arg("--plugins") ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        Prefabs.Build(out var items, out var effects, out var prefabs);
        Wake<ObjectDB>(db => { db.m_items = items; db.m_StatusEffects = effects; });
        Wake<ZNetScene>(scene => scene.m_prefabs = prefabs);
        WorldGenerator.instance = new WorldGenerator();
        Wake<ZNet>(net => { net.server = server; net.dedicated = server && name == null; });
        Wake<ZoneSystem>(null);

        if (server)
        {
            Net.Listen(int.Parse(Arg("--port") ?? "2456"));
            worldFile = Path.Combine(data, "worlds", world + ".db");
            if (!ZoneSystem.instance.Load(worldFile)) Prefabs.PlaceTemple();
        }
        else
        {
            string[] at = connect.Split(':');
            Net.Connect(at[0], int.Parse(at[1]), name);
            for (int n = 0; n < 500 && rpc.GetServerPeerID() == 0 && !quitting; n++) { Net.Poll(); Thread.Sleep(20); }
            if (rpc.GetServerPeerID() == 0) { Console.Error.WriteLine("no answer from " + connect); return 1; }
        }
        Wake<Game>(game => { if (name != null) game.m_playerProfile = new PlayerProfile(data, name); });

        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Enqueue(line); input.Enqueue("quit"); }) { IsBackground = true }.Start();
        float last = Time.unscaledTime;
        while (!quitting)
        {
            // The frame time is worked out here from the wall clock and written by hand. In Unity,
            // Time.deltaTime is read-only and the engine sets it each frame.
            Time.deltaTime = Time.unscaledTime - last;
            last = Time.unscaledTime;
            Net.Poll();
            // Unity's own player loop runs each frame's updates. Here this loop drives them
            // through this call, once a pass, with about 20 ms of sleep between passes.
            GameObject.Frame();
            UnifiedPopup.instance.Show();
            bool ready = Game.instance.m_playerProfile == null || Player.m_localPlayer != null || Time.unscaledTime > 90f;
            if (ready && Time.unscaledTime >= waitUntil && input.TryDequeue(out string command))
                try { Command(command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Game.Say("command failed: " + e.Message); }
            Net.Flush();
            Thread.Sleep(20);
        }
        if (server) ZoneSystem.instance.Save(worldFile);
        UnityEngine.Object.DestroyImmediate(Game.instance.gameObject);
        Net.Flush();
        Game.Say("bye");
        return 0;
    }

    // An object of the scene whose fields are set before its Awake, as Unity does for a scene's objects.
    static void Wake<T>(Action<T> setUp) where T : Component
    {
        var go = new GameObject("_" + typeof(T).Name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setUp?.Invoke(c);
        go.SetActive(true);
    }

    // What the crosshair would pick: the nearest active one within reach.
    static T Nearest<T>(Func<T, bool> ok = null) where T : class
    {
        float Away(T c) => Vector3.Distance(((Component)(object)c).transform.position, Me.transform.position);
        return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>())
            .Where(c => Away(c) <= Reach && (ok == null || ok(c))).MinBy(Away);
    }

    static Player Me => Player.m_localPlayer;

    static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

    static string Costs(Piece p) => string.Join(", ", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    static void Command(string[] c)
    {
        if (c.Length == 0) return;
        string A(int i) => i < c.Length ? c[i] : "";
        Localization l = Localization.instance;
        switch (c[0])
        {
            case "quit": Quit(); return;
            case "wait": waitUntil = Time.unscaledTime + float.Parse(A(1)); return;
            case "save": ZoneSystem.instance.Save(worldFile); return;
            case "setkey": ZoneSystem.instance.SetGlobalKey(A(1)); return;
            case "party": SteamFriendsTab.PartyApi.PartyId = ulong.Parse(A(1)); Game.Say("party " + A(1)); return;
            case "set":
                string[] key = A(1).Split('.', 2);
                bool found = key.Length == 2 && ConfigFile.All.Any(f => f.Set(key[0], key[1], string.Join(" ", c.Skip(2))));
                Game.Say(found ? $"{A(1)} = {string.Join(" ", c.Skip(2))}" : "no setting " + A(1));
                return;
            case "yes":
            case "no":
                YesNoPopup popup = UnifiedPopup.instance.current;
                if (popup == null) { Game.Say("no popup"); return; }
                (c[0] == "yes" ? popup.yes : popup.no)();
                return;
            case "keys":
                ZoneSystem z = ZoneSystem.instance;
                Game.Say("world keys: [" + string.Join(", ", z.GetGlobalKeys()) + "]");
                foreach (GlobalKeys k in Enum.GetValues<GlobalKeys>())
                    Game.Say($"  {k}: by name {z.GetGlobalKey(k.ToString(), out string _)}, by enum {z.GetGlobalKey(k)}, exact {z.GetGlobalKeyExact(k.ToString())}");
                if (Me != null) Game.Say("character keys: [" + string.Join(", ", Game.instance.GetPlayerProfile().uniques) + "]");
                return;
        }
        if (Me == null) { Game.Say("no character here for " + c[0]); return; }
        // A popup is modal: the character does nothing else until it is answered.
        if (UnifiedPopup.IsVisible() && c[0] != "pos" && c[0] != "hover") { Game.Say("a popup is open: yes or no first"); return; }
        Vector3 at = Me.transform.position;
        switch (c[0])
        {
            case "pos":
                Game.Say("at " + Game.Where(at));
                break;
            case "goto":
                Me.transform.position = Ground(float.Parse(A(1)), float.Parse(A(2)));
                ZNet.instance.SetReferencePosition(Me.transform.position);
                Game.Say("at " + Me.transform.position);
                break;
            case "pieces":
                foreach (GameObject go in Hammer.m_pieces)
                    Game.Say($"  {go.name}: {l.Localize(go.GetComponent<Piece>().m_name)} - {Costs(go.GetComponent<Piece>())}");
                break;
            case "build":
                GameObject prefab = Hammer.m_pieces.FirstOrDefault(p => p.name.Equals(A(1), StringComparison.OrdinalIgnoreCase));
                if (prefab == null) { Game.Say("the hammer has no piece " + A(1)); break; }
                Me.selected = prefab;
                Me.UpdatePlacementGhost(c.Length > 3 ? Ground(float.Parse(A(2)), float.Parse(A(3))) : Ground(at.x, at.z + 3f));
                Me.TryPlacePiece(prefab.GetComponent<Piece>());
                break;
            case "remove":
                Piece piece = Nearest<Piece>(p => p.m_canBeRemoved && p.m_nview != null && p.m_nview.IsValid());
                if (piece == null) { Game.Say("nothing to remove here"); break; }
                foreach (IRemoved r in piece.GetComponentsInChildren<IRemoved>()) r.OnRemoved();
                foreach (Piece.Requirement r in piece.m_resources.Where(r => r.m_recover)) Me.Add(r.m_resItem.name, r.m_amount);
                Game.Say($"removed {Utils.GetPrefabName(piece.name)}, got back {Costs(piece)}");
                ZNetScene.instance.Destroy(piece.gameObject);
                break;
            case "hover":
                Hoverable h = Nearest<Hoverable>();
                Game.Print("[Hover] " + (h == null ? "nothing" : Regex.Replace(h.GetHoverText(), "<[^>]+>", "").Replace("\n", " | ")));
                break;
            case "use":
                Interactable u = Nearest<Interactable>();
                if (u == null) { Game.Say("nothing to use here"); break; }
                Game.Say($"use {((Component)u).name}: {u.Interact(Me, c.Contains("hold"), c.Contains("alt"))}");
                break;
            case "offer":
                Interactable stand = Nearest<Interactable>(i => i is ItemStand);
                if (stand == null || Me.Count(A(1)) == 0) { Game.Say(stand == null ? "nothing to offer to here" : "you have no " + A(1)); break; }
                var item = new ItemDrop.ItemData { m_dropPrefab = ObjectDB.instance.GetItemPrefab(A(1)) };
                Game.Say($"offer {A(1)}: {stand.UseItem(Me, item)}");
                break;
            case "give":
                if (ObjectDB.instance.GetItemPrefab(A(1)) == null) { Game.Say("no item " + A(1)); break; }
                Me.Add(A(1), c.Length > 2 ? int.Parse(A(2)) : 1);
                Game.Say($"{A(1)}: {Me.Count(A(1))}");
                break;
            case "spawn":
                GameObject boss = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p.name == A(1) && p.GetComponent<Character>() != null);
                if (boss == null) { Game.Say("no boss " + A(1)); break; }
                UnityEngine.Object.Instantiate(boss, at + new Vector3(0, 0, 4));
                Game.Say($"{l.Localize(boss.GetComponent<Character>().m_name)} appears");
                break;
            case "hit":
            case "kill":
                Character foe = Nearest<Character>(ch => !ch.IsPlayer() && ch.m_nview != null && ch.m_nview.IsValid());
                if (foe == null) { Game.Say("no boss in reach"); break; }
                ZDO zdo = foe.m_nview.GetZDO();
                if (c[0] == "hit") { zdo.Set(ZDOVars.s_attackers + Game.instance.GetPlayerProfile().GetName(), true); Game.Say("you hit " + l.Localize(foe.m_name)); break; }
                if (zdo.IsOwner()) { foe.Die(ZNet.GetUID()); break; }
                var kill = new ZPackage();
                kill.Write(zdo.m_uid); kill.Write(ZNet.GetUID());
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), "Kill", kill);
                break;
            case "die": Me.Die(0); break;
            case "bed":
                Game.instance.GetPlayerProfile().custom = at;
                Game.instance.GetPlayerProfile().Save();
                Game.Say("bed set at " + at);
                break;
            case "power": Game.Say("power: " + Me.StartGuardianPower()); break;
            default: Game.Say("unknown command " + c[0]); break;
        }
    }
}
