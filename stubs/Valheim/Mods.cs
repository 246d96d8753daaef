// Stand-ins for the two other mods that the plugin reads by reflection: SteamFriends' party
// (set with --party N or the `party N` command) and PlanetPrototype's round world (--planet).
using System;
using UnityEngine;

namespace SteamFriendsTab
{
    public static class PartyApi
    {
        public static ulong PartyId { get; internal set; }
        public static bool InParty => PartyId != 0;
    }
}

namespace PlanetPrototype
{
    // A sphere with a continent around StartDirection (meadows inside, black forest at its rim),
    // a small meadow island on the far side, and sea everywhere else.
    public static class PlanetApi
    {
        public static bool Active { get; internal set; }
        public static float Radius => 1000f;
        public static Vector3 StartDirection => new Vector3(0.2f, 0.9f, 0.3f).normalized;
        public static Vector3 Up(Vector3 point) => point.normalized;

        public static Vector2 LatLon(Vector3 point)
        {
            Vector3 d = point.normalized;
            return new Vector2((float)(Math.Asin(Mathf.Clamp(d.y, -1f, 1f)) * 180 / Math.PI), (float)(Math.Atan2(d.z, d.x) * 180 / Math.PI));
        }

        public static Vector3 FromLatLon(float lat, float lon, float aboveSea)
        {
            double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
            return new Vector3((float)(Math.Cos(la) * Math.Cos(lo)), (float)Math.Sin(la), (float)(Math.Cos(la) * Math.Sin(lo))) * (Radius + aboveSea);
        }

        internal static float Angle(Vector3 a, Vector3 b) => (float)Math.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f));

        // The height above the sea and the biome in a direction.
        public static bool GeneratedSample(Vector3 direction, out float height, out Heightmap.Biome biome)
        {
            float home = Angle(direction, StartDirection), far = Angle(direction, -StartDirection);
            height = home < 0.6f ? 40f * (1f - home / 0.6f) : far < 0.3f ? 20f * (1f - far / 0.3f) : -20f;
            biome = height <= 0f ? Heightmap.Biome.Ocean : home < 0.45f || far < 0.3f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
            return true;
        }
    }
}
