// Stand-in for Photon PUN: the network state of single player or a hosted room, players, and
// PhotonViews whose RPCs call the [PunRPC] method by name for the targets that include this client.
// There is no network: what is sent is only announced through PhotonView.Sent.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int lastId;
        public int ViewID;
        public Player Owner;

        /// <summary>Every RPC sent, whatever its targets: what the network would carry.</summary>
        public static event Action<PhotonView, string, RpcTarget, object[]> Sent;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++lastId;
            views[ViewID] = this;
        }

        public static PhotonView Find(int viewId) { return views.TryGetValue(viewId, out PhotonView v) && v ? v : null; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent?.Invoke(this, methodName, target, parameters);
            if (target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient))
                Receive(methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        /// <summary>An RPC arriving from a sender: calls the [PunRPC] method of that name on this
        /// view's object, adding the message info where the method takes it.</summary>
        public void Receive(string methodName, Player sender, params object[] parameters)
        {
            foreach (MonoBehaviour b in GetComponents())
                foreach (MethodInfo m in b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    var args = new object[ps.Length];
                    Array.Copy(parameters, args, Math.Min(parameters.Length, ps.Length));
                    if (ps.Length > parameters.Length && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                        args[ps.Length - 1] = new PhotonMessageInfo(sender);
                    m.Invoke(b, args);
                }
        }

        private MonoBehaviour[] GetComponents() { return gameObject.GetComponentsInChildren<MonoBehaviour>(true); }
    }
}
