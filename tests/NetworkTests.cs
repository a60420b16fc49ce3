using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Mariee.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void EveryRpcFitsItsMethodAndAClientMirrorsHerFromTheMastersRpcs()
        {
            var sent = new List<(string Method, RpcTarget Target, object[] Args)>();
            Action<PhotonView, string, RpcTarget, object[]> record = (v, m, t, a) => sent.Add((m, t, a));
            PhotonView.Sent += record;
            try
            {
                Game g = Game.Caught(online: true);
                MarieeAI master = Game.Bride;
                var (state, bq, cer) = (master.state, Game.Get<MarieeAI.Bq>(master, "bq"), Game.Get<object>(master, "cer"));
                int inCeremony = sent.Count;
                Assert.Contains("The ceremony is over.", g.Run("wait 14"));

                foreach (var (method, _, args) in sent)
                {
                    MethodInfo m = typeof(MarieeAI).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
                    Assert.True(m.IsDefined(typeof(PunRPC)), method);
                    ParameterInfo[] ps = m.GetParameters();
                    Assert.Equal(ps.Length - 1, args.Length);
                    for (int i = 0; i < args.Length; i++) Assert.IsType(ps[i].ParameterType, args[i]);
                }

                // This machine as a client, with its own copy of her that only the master's RPCs move.
                PhotonNetwork.IsMasterClient = false;
                MarieeAI copy = UnityEngine.Object.Instantiate(Plugin.Prefab).GetComponentInChildren<MarieeAI>();
                PhotonView view = copy.GetComponent<PhotonView>();
                PlayerAvatar p1 = Game.Player("P1");
                int from = g.Log.Length, health = p1.playerHealth.health;
                for (int i = 0; i < inCeremony; i++)
                    if (sent[i].Target != RpcTarget.MasterClient) view.Receive(sent[i].Method, PhotonNetwork.MasterClient, sent[i].Args);
                Assert.Equal((state, bq, cer), (copy.state, Game.Get<MarieeAI.Bq>(copy, "bq"), Game.Get<object>(copy, "cer")));
                Assert.Same(p1, Game.Get<PlayerAvatar>(copy, "victim"));
                Assert.True(MarieeAI.CeremonyActive);
                string log = g.Log.Substring(from);
                Assert.Contains("[ui] You touched the bouquet...", log);
                Assert.Contains("[ui] The Bride is walking you down the aisle...", log);
                view.Receive("MarieeStateRPC", new Photon.Realtime.Player(2), (int)MarieeAI.State.Seek);
                Assert.Equal(MarieeAI.State.Ceremony, copy.state);

                for (int i = inCeremony; i < sent.Count; i++)
                    if (sent[i].Target != RpcTarget.MasterClient) view.Receive(sent[i].Method, PhotonNetwork.MasterClient, sent[i].Args);
                Assert.Equal(MarieeAI.State.Leave, copy.state);
                Assert.False(MarieeAI.CeremonyActive);
                Assert.Null(Game.Get<PlayerAvatar>(copy, "victim"));
                Assert.Equal(Mathf.Max(1, health - 40), p1.playerHealth.health);
            }
            finally
            {
                PhotonView.Sent -= record;
                PhotonNetwork.IsMasterClient = true;
            }
        }

        [Fact]
        public void OnlyTheHolderCanThrowTheBouquet()
        {
            Game g = Game.Chosen(online: true);
            string log = g.Run("player P2 -1 0 16", "look P1 -1 2 16", "wait 1", "key G", "wait 1");
            Assert.Contains("P1 throws the bouquet.", log);
            Assert.Contains("P2 touched the bouquet: chosen.", log);
            g.Run("wait 1.1");
            PhotonView view = Game.Bride.GetComponent<PhotonView>();
            view.Receive("MarieeThrowRPC", PhotonNetwork.LocalPlayer, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Held, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
            view.Receive("MarieeThrowRPC", Game.Player("P2").photonView.Owner, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Flying, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
        }
    }
}
