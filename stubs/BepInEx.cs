// Stand-in for the mod loader: what the plug-in's class declares and calls, nothing more.
using System;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public class LogSource {
        public void LogInfo(object data) => Console.WriteLine(data);
    }

    public class BaseUnityPlugin : MonoBehaviour {
        protected LogSource Logger { get; } = new LogSource();
    }
}
