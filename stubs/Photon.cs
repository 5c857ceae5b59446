// Stand-in for the network: a room of this one client. Whoever plays the host's part sets the flags.
using System;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun {
    public static class PhotonNetwork {
        public static bool IsMasterClient { get; set; }
        public static bool InRoom { get; set; }
    }

    public enum RpcTarget { MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour {
        public int ViewID { get; set; }
        public bool IsMine { get; set; }

        // Delivered here, to the [PunRPC] methods of this object's components; the called method's own
        // checks decide what happens.
        public void RPC(string methodName, RpcTarget target, params object[] parameters) {
            foreach (Component component in gameObject.components) {
                MethodInfo method = component.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.IsDefined(typeof(PunRPC))) method.Invoke(component, parameters);
            }
        }
    }
}
