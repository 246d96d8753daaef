using HarmonyLib;
using UnityEngine;

namespace EnvoysOfOdin
{
    /// How a piece comes to belong to a team, and where a stone may stand. The shrine and a
    /// stone are built by hand, so this is the place to stop a stone going up anywhere but
    /// beside the team's own shrine, and the piece remembers which team built it.
    [HarmonyPatch]
    internal static class PieceHooks
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void Scene(ZNetScene __instance)
        {
            // Each new scene needs the prefabs registered again.
            Pieces.Register(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void Db()
        {
            // Costs and the hammer need the item database, which may not have been ready when the
            // scene registered the prefabs.
            Pieces.ApplyRecipes();
            Pieces.Hammer();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void DbCopy()
        {
            // The copied database is a new ObjectDB, so the cost signature changes and the costs
            // are applied again.
            Pieces.ApplyRecipes();
            Pieces.Hammer();
        }

        /// The team is stamped once, by the owner, and never changed afterwards.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void Creator(Piece __instance)
        {
            if (!Pieces.IsShrine(__instance) && !Pieces.IsStone(__instance)) { return; }
            ZNetView nview = __instance.m_nview;
            // Only the owner writes the ZDO. With no team view, nothing is stamped and the piece
            // stays at team 0.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || Client.View == null) { return; }
            // A team once set is never overwritten.
            if (nview.GetZDO().GetInt(Pieces.TeamKey, 0) != 0) { return; }
            nview.GetZDO().Set(Pieces.TeamKey, Client.View.Id);
            // The name at build time is kept, so a later rename does not change it.
            nview.GetZDO().Set(Pieces.TeamNameKey, Client.View.Name ?? "");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static bool Place(Player __instance, Piece piece, ref bool __result)
        {
            bool shrine = Pieces.IsShrine(piece);
            bool stone  = Pieces.IsStone(piece);
            if (!shrine && !stone) { return true; }
            // Without the mod on the server, placement is left to the game.
            if (!Client.ServerHasMod) { return true; }
            // With no team known, neither a shrine nor a stone can be placed.
            if (Client.View == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "$eoo_msg_unknown");
                __result = false;
                return false;
            }
            if (stone && __instance.m_placementGhost != null && !Pieces.NearOwnShrine(__instance.m_placementGhost.transform.position))
            {
                __instance.Message(MessageHud.MessageType.Center, "$eoo_msg_needshrine");
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void Ghost(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || !Client.ServerHasMod) { return; }
            // Only a valid ghost is turned invalid; the game's own reasons for refusing are kept.
            if (__instance.m_placementStatus != Player.PlacementStatus.Valid) { return; }
            if (!Pieces.IsStone(ghost.GetComponent<Piece>())) { return; }
            if (Pieces.NearOwnShrine(ghost.transform.position)) { return; }
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            // The ghost is shown as invalid as well as marked so.
            __instance.SetPlacementGhostValid(false);
        }
    }
}
