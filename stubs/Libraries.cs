// Stand-ins for the networking library (Mirror), the PlayMaker global variables
// (HutongGames.PlayMaker) and the first-person controller (StarterAssets) that the game uses: plain
// state that the host sets, with the members the plug-in reads.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active;
        public static readonly Dictionary<int, object> connections = new Dictionary<int, object>();
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isServer => NetworkServer.active;
    }
}

namespace HutongGames.PlayMaker
{
    public sealed class FsmString { public string Name; public string Value; }
    public sealed class FsmBool { public string Name; public bool Value; }

    public sealed class FsmVariables
    {
        public static FsmVariables GlobalVariables { get; } = new FsmVariables();
        public FsmString[] StringVariables = new FsmString[0];
        public FsmBool[] BoolVariables = new FsmBool[0];
        public FsmString GetFsmString(string name) => StringVariables.FirstOrDefault(variable => variable.Name == name);
        public FsmBool FindFsmBool(string name) => BoolVariables.FirstOrDefault(variable => variable.Name == name);
    }
}

namespace StarterAssets
{
    public sealed class FirstPersonController : MonoBehaviour
    {
        public static FirstPersonController Instance;
        public bool allowPlayerInput = true;
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>
        /// Removes every patch registered under this instance's own id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
