using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnvoysOfOdin;

/// The Hooks below run inside Valheim's own classes; the riskier ones catch what they throw so
/// the game goes on.
[HarmonyPatch]
internal static class Hooks
{
  /// Registers the server's and the client's calls once the game has started.
  [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
  static void Session()
  {
    // The calls are registered on every game start, which follows the Forget calls made when the
    // previous world closed.
    Server.Register();
    Client.Register();
  }

  /// A new world is a new session, so what it knew of the last one goes.
  [HarmonyPostfix, HarmonyPatch(typeof(Game), "OnDestroy")]
  static void Gone()
  {
    Server.Forget();
    Client.Forget();
    TempleStones.Forget();
  }

  /// The recipes are applied, the server is greeted and the keys go onto the character.
  [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
  static void Spawned(Player __instance)
  {
    // OnSpawned also runs for other players' characters on this client; only our own spawn applies
    // recipes and greets the server.
    if (__instance != Player.m_localPlayer) return;
    Pieces.ApplyRecipes();
    Client.Hello(false, false);
    Client.KeysToCharacter();
  }

  /// Without a logout point, or after a death with no bed, the player starts at the team's start.
  [HarmonyPrefix, HarmonyPatch(typeof(Game), "FindSpawnPoint")]
  static bool Start(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
  {
    try
    {
      PlayerProfile profile = __instance.m_playerProfile;
      bool afterDeath = __instance.m_respawnAfterDeath;
      // A custom spawn point (a bed) always wins. A logout point is used only when not respawning
      // after a death.
      if (profile == null || (!afterDeath && profile.HaveLogoutPoint()) || profile.HaveCustomSpawnPoint())
        return true;
      if (!ZNet.instance || ZRoutedRpc.instance == null || !ZNetScene.instance) return true;
      if (!Client.OwnStart(afterDeath, out Vector3 start, out bool waiting))
      {
        // No answer yet: wait for it. Otherwise Valheim's own spawn point is used.
        if (!waiting) return true;
        // Returning false with __result false leaves the spawn point unfound for this frame, so
        // the answer is waited for without spawning.
        __instance.m_respawnWait += dt;
        point = Vector3.zero;
        usedLogoutPoint = false;
        __result = false;
        return false;
      }

      __instance.m_respawnWait += dt;
      // The reference position is moved first so the zones around the start can load; until
      // IsAreaReady says so, the search is repeated and the answer kept.
      ZNet.instance.SetReferencePosition(start);
      usedLogoutPoint = false;
      point = Vector3.zero;
      __result = false;
      if (!ZNetScene.instance.IsAreaReady(start)) return false;

      // The ground height is applied only on a flat world.
      if (!Planet.Active && ZoneSystem.instance.GetGroundHeight(start, out float g)) start.y = g;
      // On a planet, up is away from its centre rather than world up.
      point = start + (Planet.Active ? Planet.Up(start) : Vector3.up);
      __result = true;
      // The answer is released only once it has been used, or in the catch below, so a failure
      // never leaves the client waiting.
      Client.Done();
      Plugin.Log($"spawn at the team's start meadows: {point}{(afterDeath ? " (after a death with no bed)" : "")}");
      return false;
    }
    catch (System.Exception e)
    {
      Plugin.Warn("spawn: " + e.Message);
      Client.Done();
      return true;
    }
  }

  /// The owner of a dying boss tells the server which players hit it.
  [HarmonyPrefix, HarmonyPatch(typeof(Character), "OnDeath")]
  static void Death(Character __instance)
  {
    try
    {
      // Only characters that set a global key on defeat count as bosses.
      if (__instance.IsPlayer() || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) return;
      ZNetView nview = __instance.m_nview;
      // Only the owner sends, so each kill is reported once even with several clients present.
      if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZRoutedRpc.instance == null ||
          !ZNet.instance) return;

      var zdo = nview.GetZDO();
      var hit = new List<string>();
      // The ZDO marks each attacker by name. Players with an empty name are skipped.
      foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
        if (!string.IsNullOrEmpty(p.m_name) &&
            zdo.GetBool(ZDOVars.s_attackers + p.m_name, false)) hit.Add(p.m_name);

      // The layout is tag 3, key, name, position, count, then names; the server's reader must
      // follow the same order.
      var package = new ZPackage();
      package.Write((byte)3);
      package.Write(__instance.m_defeatSetGlobalKey);
      package.Write(__instance.m_name ?? "");
      package.Write(__instance.transform.position);
      package.Write(hit.Count);
      foreach (string name in hit) package.Write(name);
      ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "EoO_Boss", package);
      Plugin.Debug($"boss {__instance.m_defeatSetGlobalKey} down, hit by {string.Join(", ", hit)}");
    }
    catch (System.Exception e) { Plugin.Warn("boss death: " + e.Message); }
  }

  /// A stand on a team's stone, or any stand when the rules say temples need the kill.
  static bool OursOrTemple(ItemStand stand)
  {
    // Any stand on a team stone counts, and every other stand counts only when the rules require
    // the kill.
    return stand.GetComponentInParent<StoneMark>() != null || Client.Rules.TempleNeedsKill;
  }

  /// Another team's stone refuses; an unearned power cannot be taken.
  [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "Interact")]
  static bool Interact(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
  {
    // Stands without a guardian power, other players, and servers without the mod keep the game's
    // own behaviour.
    if (user != Player.m_localPlayer || __instance.m_guardianPower == null || !Client.ServerHasMod)
      return true;
    var stone = __instance.GetComponentInParent<StoneMark>();
    if (stone && !stone.MayUse)
    {
      user.Message(MessageHud.MessageType.Center, Words.T("eoo_msg_notmember",
        Pieces.TeamNameOf(stone.nview)));
      __result = true;
      return false;
    }
    // Holding, or a stand with nothing on it, goes on to the game's handling; the earned check
    // applies only to taking an attached power.
    if (!__instance.HaveAttachment() || hold) return true;
    if (OursOrTemple(__instance) && !Bosses.Earned(__instance.m_guardianPower.name))
    {
      string boss = Localization.instance.Localize(Bosses.BossName(Bosses.KeyOf(__instance.m_guardianPower.name)));
      user.Message(MessageHud.MessageType.Center, Words.T("eoo_msg_notearned", boss));
      __result = false;
      return false;
    }
    return true;
  }

  /// Another team's stone takes no offering.
  [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "UseItem")]
  static bool UseItem(ItemStand __instance, Humanoid user, ref bool __result)
  {
    if (user != Player.m_localPlayer || !Client.ServerHasMod) return true;
    var stone = __instance.GetComponentInParent<StoneMark>();
    // Stands off any stone, and stones this player may use, take offerings as usual.
    if (!stone || stone.MayUse) return true;
    user.Message(MessageHud.MessageType.Center, Words.T("eoo_msg_notmember",
      Pieces.TeamNameOf(stone.nview)));
    __result = true;
    return false;
  }

  /// Valheim's stand text, replaced where the stone is another team's or the power unearned.
  [HarmonyPostfix, HarmonyPatch(typeof(ItemStand), "GetHoverText")]
  static void Hover(ItemStand __instance, ref string __result)
  {
    if (__instance.m_guardianPower == null || !Client.ServerHasMod || !Player.m_localPlayer) return;
    var stone = __instance.GetComponentInParent<StoneMark>();
    if (stone && !stone.MayUse)
    {
      // The whole text is replaced, so no offer or take prompt is shown on another team's stone.
      __result = Localization.instance.Localize(__instance.m_name + "\n") +
                 Words.T("eoo_msg_notmember", Pieces.TeamNameOf(stone.nview));
      return;
    }
    if (__instance.HaveAttachment() && OursOrTemple(__instance) &&
        !Bosses.Earned(__instance.m_guardianPower.name))
    {
      string boss = Localization.instance.Localize(Bosses.BossName(Bosses.KeyOf(__instance.m_guardianPower.name)));
      __result = Localization.instance.Localize($"<color=orange>{__instance.m_guardianPower.m_name}</color>\n") +
                 Words.T("eoo_msg_notearned", boss);
    }
  }

  /// An unearned power is refused.
  [HarmonyPrefix, HarmonyPatch(typeof(Player), "StartGuardianPower")]
  static bool Power(Player __instance, ref bool __result)
  {
    // The check applies only to the local player's own power.
    if (__instance != Player.m_localPlayer || __instance.m_guardianSE == null || !Client.ServerHasMod) return true;
    if (Bosses.Earned(__instance.m_guardianSE.name)) return true;
    __instance.Message(MessageHud.MessageType.Center, "$eoo_msg_power_notearned");
    __result = false;
    return false;
  }
}
