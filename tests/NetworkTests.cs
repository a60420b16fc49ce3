/*
 * Tests that check every RPC sent during a full chosen, ceremony, vows and end sequence run as
 * master client against the MarieeAI method it names. The recorded calls are then replayed into a
 * separate client copy of the Bride, which must follow the master's state. Recording hooks the
 * static PhotonView.Sent event, and the test switches PhotonNetwork.IsMasterClient, so the finally
 * block undoes both. A second test checks that only the bouquet's holder can throw it.
 */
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
                Game g = Game.Chosen(online: true);
                MarieeAI master = Game.Bride;
                // Counts taken at each stage mark how many recorded RPCs the client copy must
                // replay to reach that stage.
                int held = sent.Count;
                Assert.Contains("Takes P1 to her chapel", g.Run("wait 3"));
                int inCeremony = sent.Count;
                while (Game.Get<object>(master, "cer").ToString() != "Vows") g.Host.Wait(0.02f);
                int inVows = sent.Count;
                Assert.Contains("The ceremony is over.", g.Run("wait 14"));

                foreach (var (method, _, args) in sent)
                {
                    MethodInfo m = typeof(MarieeAI).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
                    Assert.True(m.IsDefined(typeof(PunRPC)), method);
                    ParameterInfo[] ps = m.GetParameters();
                    // Each RPC method takes one parameter more than the arguments sent. IsType
                    // then checks each argument's exact type.
                    Assert.Equal(ps.Length - 1, args.Length);
                    for (int i = 0; i < args.Length; i++) Assert.IsType(ps[i].ParameterType, args[i]);
                }

                // This machine as a client, with its own copy of her that only the master's RPCs move.
                PhotonNetwork.IsMasterClient = false;
                MarieeAI copy = UnityEngine.Object.Instantiate(Plugin.Prefab).GetComponentInChildren<MarieeAI>();
                PhotonView view = copy.GetComponent<PhotonView>();
                PlayerAvatar p1 = Game.Player("P1");
                int from = g.Log.Length, health = p1.playerHealth.health, replayed = 0;
                // replayed persists between calls, so each call carries on from where the last one
                // stopped. RPCs aimed only at the master client are skipped, since a client would
                // not get them.
                void Replay(int to)
                {
                    for (; replayed < to; replayed++)
                        if (sent[replayed].Target != RpcTarget.MasterClient) view.Receive(sent[replayed].Method, PhotonNetwork.MasterClient, sent[replayed].Args);
                }
                Replay(held);
                Assert.Equal((MarieeAI.Bq.Held, p1), (Game.Get<MarieeAI.Bq>(copy, "bq"), Game.Get<PlayerAvatar>(copy, "chosen")));
                Replay(inCeremony);
                Assert.Equal(MarieeAI.State.Ceremony, copy.state);
                Assert.Same(p1, Game.Get<PlayerAvatar>(copy, "victim"));
                Assert.True(MarieeAI.CeremonyActive);
                string log = g.Log.Substring(from);
                Assert.Contains("[ui] You touched the bouquet...", log);
                Assert.Contains("[ui] The Bride is walking you down the aisle...", log);
                // A state RPC from player 2, not the master, is ignored: she stays in the
                // ceremony.
                view.Receive("MarieeStateRPC", new Photon.Realtime.Player(2), (int)MarieeAI.State.Seek);
                Assert.Equal(MarieeAI.State.Ceremony, copy.state);
                Replay(inVows);
                Assert.Equal("Vows", Game.Get<object>(copy, "cer").ToString());

                Replay(sent.Count);
                Assert.Equal(MarieeAI.State.Leave, copy.state);
                Assert.False(MarieeAI.CeremonyActive);
                Assert.Null(Game.Get<PlayerAvatar>(copy, "victim"));
                // Replaying the end on the copy takes 40 from P1's health as read before the
                // replay, never below 1: 100 becomes 60, and 30 becomes 1.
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
            // After P2 caught it, the local player, P1, is no longer the holder and cannot throw.
            // P2's owner can.
            view.Receive("MarieeThrowRPC", PhotonNetwork.LocalPlayer, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Held, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
            view.Receive("MarieeThrowRPC", Game.Player("P2").photonView.Owner, Vector3.up, Vector3.forward);
            Assert.Equal(MarieeAI.Bq.Flying, Game.Get<MarieeAI.Bq>(Game.Bride, "bq"));
        }
    }
}
