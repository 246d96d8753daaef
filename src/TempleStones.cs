using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnvoysOfOdin;

/// While the host's rule HideTempleStones is on, the start temple's boss stones (every BossStone
/// that is no team's stone) are hidden on this client, also those that come later. Nothing in the
/// world's data changes: with the rule off they show again, trophies and all.
[HarmonyPatch]
internal static class TempleStones
{
  private static readonly List<GameObject> hidden = new List<GameObject>();

  private static bool Hide => Client.ServerHasMod && Client.Rules.HideTempleStones;

  internal static void Apply()
  {
    if (Hide)
    {
      foreach (BossStone stone in Object.FindObjectsOfType<BossStone>()) Hidden(stone);
      return;
    }
    foreach (GameObject stone in hidden)
      if (stone != null) stone.SetActive(true);
    hidden.Clear();
  }

  private static void Hidden(BossStone stone)
  {
    if (stone.GetComponent<StoneMark>() != null) return;
    stone.gameObject.SetActive(false);
    hidden.Add(stone.gameObject);
  }

  /// A temple stone that comes into the scene later is hidden as it appears.
  [HarmonyPostfix, HarmonyPatch(typeof(BossStone), "Start")]
  private static void Appeared(BossStone __instance)
  {
    if (Hide) Hidden(__instance);
  }

  internal static void Forget() => hidden.Clear();
}
