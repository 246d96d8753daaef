using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnvoysOfOdin;

/// <summary>
/// A stone with team 0 is open to everyone. A player with team 0 may use only team-0 stones while
/// the server has the mod.
/// </summary>
internal static class Access
{
    // A boss stone may be used when the server has no such rules, when the stone is global,
    // or when it belongs to my own team. True when I may go on.
    internal static bool MayUseStone(int stoneTeam, int myTeam, bool serverHasMod) =>
        !serverHasMod || stoneTeam == 0 || myTeam != 0 && myTeam == stoneTeam;

    // A power (prefab name) counts as earned unless the team view is on and the team lacks its boss key.
    internal static bool Earned(string power, Func<string, string> keyOf, ICollection<string> teamKeys, bool teamView)
    {
        if (!teamView) return true;
        string key = keyOf(power);
        // A power with no boss key always counts as earned. A missing team key set counts as not
        // earned.
        return key == null || (teamKeys != null && teamKeys.Contains(key));
    }

    internal struct Fighter
    {
        internal long Player;
        internal string Name;
        internal bool Online;
        internal bool HasPosition;
        internal Vector3 Position;
    }

    // Who earned a boss: every online player who hit it, and every online player that was
    // close to where it fell.
    internal static HashSet<long> Participants(IEnumerable<Fighter> fighters, ICollection<string> hitBy, Vector3 where, float near)
    {
        HashSet<long> who = new HashSet<long>();
        foreach (Fighter f in fighters)
        {
            // Offline players and id 0 never count, even if they hit the boss.
            if (!f.Online || f.Player == 0) continue;
            bool hit = f.Name != null && hitBy.Contains(f.Name);
            // A near of zero or less turns the distance rule off, so only players who hit the boss
            // count.
            bool there = near > 0f && f.HasPosition && Vector3.Distance(f.Position, where) <= near;
            if (hit || there) who.Add(f.Player);
        }
        return who;
    }
}
