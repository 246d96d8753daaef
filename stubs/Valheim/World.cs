// Stand-in for Valheim's world: the computed terrain (WorldGenerator, Heightmap), the world's global
// keys and locations (ZoneSystem), and the world file that the server keeps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { defeated_bonemass, defeated_gdking, defeated_goblinking, defeated_dragon, defeated_eikthyr, defeated_queen, defeated_fader }

public class Heightmap
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// A start island around the origin (meadows near it, black forest farther out), sea around it,
// and a second island across the sea to the east.
public class WorldGenerator
{
    public static WorldGenerator instance;
    internal const float Sea = 30f;
    static readonly Vector3 Second = new Vector3(2600, 0, 0);

    static float Across(float x, float z, Vector3 c) => Mathf.Sqrt((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z));

    public float GetHeight(float x, float z)
    {
        float wobble = 3f * Mathf.Sin(x * 0.01f) * Mathf.Cos(z * 0.013f);
        float start = Sea + 45f * (1f - Across(x, z, Vector3.zero) / 1000f);
        float second = Sea + 30f * (1f - Across(x, z, Second) / 500f);
        return Math.Max(5f, Math.Max(start, second) + wobble);
    }

    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (GetHeight(x, z) < Sea) return Heightmap.Biome.Ocean;
        if (Across(x, z, Vector3.zero) < 1000f) return Across(x, z, Vector3.zero) < 650f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
        return Across(x, z, Second) < 300f ? Heightmap.Biome.Meadows : Heightmap.Biome.Swamp;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = WorldGenerator.Sea;
    readonly List<string> keys = new List<string>();

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", (sender, key) => { if (ZNet.instance.IsServer()) SetGlobalKey(key); });
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", (sender, p) =>
        {
            if (ZNet.instance.IsServer()) return;
            keys.Clear();
            for (int n = p.ReadInt(); n > 0; n--) keys.Add(p.ReadString());
        });
    }

    // A key line is "name" or "name value"; names are kept in lower case.
    bool Find(string name, out string value)
    {
        name = name.Trim().ToLowerInvariant();
        string line = keys.FirstOrDefault(k => k.Split(' ')[0] == name);
        value = line == null ? null : line.Length > name.Length ? line[(name.Length + 1)..] : "";
        return line != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKey(string name, out string value) => Find(name, out value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKey(GlobalKeys key) => Find(key.ToString(), out _);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKeyExact(string fullLine) => keys.Contains(fullLine);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<string> GetGlobalKeys() => new List<string>(keys);

    // The server keeps the keys and tells everyone; a client asks the server.
    public void SetGlobalKey(string key)
    {
        key = key.Trim().ToLowerInvariant();
        if (!ZNet.instance.IsServer()) { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "SetGlobalKey", key); return; }
        if (keys.Contains(key)) return;
        keys.Add(key);
        Game.Say("global key set: " + key);
        SendKeys(ZRoutedRpc.Everybody);
    }

    internal void SendKeys(long target)
    {
        var p = new ZPackage();
        p.Write(keys.Count);
        foreach (string k in keys) p.Write(k);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "GlobalKeys", p);
    }

    /// <summary>
    /// Only the name StartTemple gives true, always at the origin's ground height; the game looks
    /// the name up among the location icons it holds.
    /// </summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        pos = new Vector3(0, WorldGenerator.instance.GetHeight(0, 0), 0);
        return name == "StartTemple";
    }

    /// <summary>
    /// Always succeeds with the computed terrain height in this stub; the game probes for ground at
    /// the point and can return false where none is found.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    // The world file: the global keys and the persistent ZDOs. False when there was none.
    internal bool Load(string file)
    {
        if (!File.Exists(file)) return false;
        var p = new ZPackage(File.ReadAllBytes(file));
        for (int n = p.ReadInt(); n > 0; n--) keys.Add(p.ReadString());
        for (int n = p.ReadInt(); n > 0; n--) ZDOMan.instance.Apply(p).SetOwner(ZNet.GetUID());
        Game.Say($"world loaded from {file}: {ZDOMan.instance.m_objectsByID.Count} objects, keys [{string.Join(", ", keys)}]");
        return true;
    }

    internal void Save(string file)
    {
        var p = new ZPackage();
        p.Write(keys.Count);
        foreach (string k in keys) p.Write(k);
        List<ZDO> kept = ZDOMan.instance.m_objectsByID.Values.Where(z => z.Persistent).ToList();
        p.Write(kept.Count);
        foreach (ZDO z in kept) z.Write(p);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, p.GetArray());
        Game.Say($"world saved to {file}: {kept.Count} objects");
    }
}
