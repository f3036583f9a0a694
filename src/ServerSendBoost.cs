using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ShorterLoading
{
    // After a connection jumps, the server sends it objects with a larger budget
    // for a short while. The two constant budgets in SendZDOs are replaced by a
    // call that returns either the game's budget or the raised one for the peer.
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_ZDOMan_SendZDOs_Boost
    {
        // Object bytes the game sends on each of the two budgets.
        private const int GameBudget = 10 * 1024, Factor = 4;

        // How long after a jump the raised budget applies.
        private const float BoostSeconds = 10f;

        private static readonly Type _zdoPeer = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        private static readonly AccessTools.FieldRef<object, ZNetPeer> _peer = _zdoPeer == null
            ? null : Reflect.Try(
                () => AccessTools.FieldRefAccess<ZNetPeer>(_zdoPeer, "m_peer"),
                "ZDOMan.ZDOPeer.m_peer", "objects are sent at the game's rate after a jump");
        private static readonly Dictionary<long, float> _boostUntil = new Dictionary<long, float>();
        private static readonly List<long> _expired = new List<long>();

        private static bool Prepare() { return _peer != null; }

        [HarmonyPriority(Priority.Low)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> loads = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                // Every load of the 10240 constant is taken as a budget; any count other than two
                // leaves the method untouched.
                if (code[i].LoadsConstant(GameBudget)) loads.Add(i);
            }

            if (loads.Count != 2)
            {
                ShorterLoadingPlugin.Log.LogWarning(string.Format(
                    "Server send boost: expected two {0}-byte budgets in ZDOMan.SendZDOs, found {1}; objects are sent at the game's rate",
                    GameBudget, loads.Count));
                return code;
            }
            MethodInfo budget = AccessTools.Method(typeof(Patch_ZDOMan_SendZDOs_Boost), nameof(Budget));
            // From the end, so an insertion never moves an instruction still to be done.
            for (int i = loads.Count - 1; i >= 0; i--)
            {
                int at = loads[i];
                // The peer argument is loaded where the constant was, and labels move to it so
                // jumps into that spot still pass the argument to Budget.
                CodeInstruction start = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(code[at]);
                // Budget replaces the constant in place, taking the loaded argument and leaving an
                // int on the stack as before.
                code[at] = new CodeInstruction(OpCodes.Call, budget);
                code.Insert(at, start);
            }
            return code;
        }

        /// <summary>
        /// With Factor 4 the raised budget is 40960 bytes; any error returns the game's 10240.
        /// </summary>
        private static int Budget(object zdoPeer)
        {
            try
            {
                Settings s = ShorterLoadingPlugin.Cfg;
                // Nothing is boosting then, which is every send before a jump.
                if (_boostUntil.Count == 0 || !s.Enabled.Value || !s.ServerSendBoost.Value || SteadyFrame.Transitions) return GameBudget;
                if (_peer(zdoPeer) is ZNetPeer peer && _boostUntil.TryGetValue(peer.m_uid, out float until))
                {
                    if (Time.realtimeSinceStartup < until) return GameBudget * Factor;
                    // An expired boost is dropped at its first send after expiry.
                    _boostUntil.Remove(peer.m_uid);
                }
            }
            catch (Exception)
            {
                // Never break a send from a bookkeeping error.
            }
            return GameBudget;
        }

        // Called for a connection a jump was read from. Expired boosts are dropped
        // before the new one is recorded.
        internal static void Jumped(ZNetPeer peer)
        {
            float now = Time.realtimeSinceStartup;
            _expired.Clear();
            foreach (KeyValuePair<long, float> boost in _boostUntil)
            {
                // The expired list is reused, since the dictionary cannot be changed while it is
                // enumerated.
                if (boost.Value <= now) _expired.Add(boost.Key);
            }
            foreach (long uid in _expired) _boostUntil.Remove(uid);

            // A new jump restarts the boost window at ten seconds from now, replacing any earlier
            // one for that peer.
            _boostUntil[peer.m_uid] = now + BoostSeconds;
        }
    }

    // On the server, a connection whose reference position moved further than a
    // jump's distance while RPC_ServerSyncedPlayerData applied a packet is taken
    // to have jumped, and its sends are boosted.
    [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
    internal static class Patch_ZNet_RPC_ServerSyncedPlayerData_Jump
    {
        private static readonly Func<ZNet, ZRpc, ZNetPeer> _getPeer = Reflect.Try(
            () => AccessTools.MethodDelegate<Func<ZNet, ZRpc, ZNetPeer>>(AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) })),
            "ZNet.GetPeer", "objects are sent at the game's rate after a jump");

        /// <summary>
        /// Holds the position between prefix and postfix of one call; it assumes RPCs for different
        /// peers do not interleave.
        /// </summary>
        private static Vector3 _from;

        private static bool Prepare() { return _getPeer != null; }

        private static void Prefix(ZNet __instance, ZRpc rpc, out ZNetPeer __state)
        {
            __state = null;
            if (!__instance.IsServer() || SteadyFrame.Transitions || !ShorterLoadingPlugin.IsApplied(typeof(Patch_ZDOMan_SendZDOs_Boost))) return;
            __state = _getPeer(__instance, rpc);
            // A null peer leaves __state null, and the postfix then does nothing.
            if (__state != null) _from = __state.m_refPos;
        }

        private static void Postfix(ZNetPeer __state)
        {
            // Only a move of more than 100 metres within one packet counts as a jump.
            if (__state != null && PortalRules.IsJump(Vector3.Distance(_from, __state.m_refPos))) Patch_ZDOMan_SendZDOs_Boost.Jumped(__state);
        }
    }
}
