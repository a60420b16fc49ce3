using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Mariee
{
    /// Small shared helpers: who runs the logic, the players, physics queries that ignore
    /// triggers, and smoothing.
    internal static class U
    {
        /// In a multiplayer room.
        internal static bool MP => PhotonNetwork.InRoom;

        /// The master client, or single player: the one that runs her logic.
        internal static bool Master => SemiFunc.IsMasterClientOrSingleplayer();

        internal static List<PlayerAvatar> Players() => SemiFunc.PlayerGetList();

        /// An enabled, living player.
        internal static bool Valid(PlayerAvatar p) => p && p.isActiveAndEnabled && !p.isDisabled;

        /// The middle of the player's body: the tumble body while tumbling.
        internal static Vector3 Body(PlayerAvatar p)
        {
            if (p.tumble && p.tumble.isTumbling) return p.tumble.transform.position;
            return p.transform.position + Vector3.up * 0.9f;
        }

        /// The player's view id, -1 for none.
        internal static int Id(PlayerAvatar p) => p && p.photonView ? p.photonView.ViewID : -1;

        internal static PlayerAvatar Find(int id)
        {
            if (id < 0) return null;
            foreach (PlayerAvatar p in Players())
                if (Id(p) == id) return p;
            return null;
        }

        internal static void Hurt(PlayerAvatar p, int damage, Enemy enemy)
        {
            if (damage > 0 && Valid(p) && p.playerHealth)
                p.playerHealth.HurtOther(damage, Body(p), false, SemiFunc.EnemyGetIndex(enemy));
        }

        /// Inside the truck's or an extraction point's room volume.
        internal static bool InSafeRoom(Vector3 point)
        {
            int n = Physics.OverlapBoxNonAlloc(point, Vector3.one * 0.05f, rooms, Quaternion.identity,
                LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                RoomVolume v = rooms[i].GetComponentInParent<RoomVolume>();
                if (v && (v.Truck || v.Extraction)) return true;
            }
            return false;
        }

        /// The truck's path point, or the origin when the level has none.
        internal static Vector3 TruckPos()
        {
            if (LevelGenerator.Instance)
                foreach (LevelPoint lp in LevelGenerator.Instance.LevelPathPoints)
                    if (lp && lp.Truck) return lp.transform.position;
            return Vector3.zero;
        }

        internal static bool Raycast(Vector3 origin, Vector3 dir, float dist, int mask, out RaycastHit hit) =>
            Physics.Raycast(origin, dir, out hit, dist, mask, QueryTriggerInteraction.Ignore);

        internal static bool Linecast(Vector3 a, Vector3 b, int mask, out RaycastHit hit) =>
            Physics.Linecast(a, b, out hit, mask, QueryTriggerInteraction.Ignore);

        /// Something on the mask lies between the two points.
        internal static bool Blocked(Vector3 a, Vector3 b, int mask) =>
            Physics.Linecast(a, b, mask, QueryTriggerInteraction.Ignore);

        /// Every player holding the object lets go.
        internal static void BreakGrabs(PhysGrabObject obj)
        {
            if (!obj) return;
            foreach (PhysGrabber g in obj.playerGrabbing.ToArray())
                if (g) g.ReleaseObject();
        }

        internal static void Shake(Vector3 pos, float strength, float time, float minDist, float maxDist) =>
            SemiFunc.CameraShakeImpactDistance(pos, strength, time, minDist, maxDist);

        /// Frame-rate independent approach of `target`.
        internal static float Damp(float cur, float target, float speed, float dt) =>
            Mathf.Lerp(cur, target, 1f - Mathf.Exp(-speed * dt));

        /// 0 before a, 1 after b, eased in between.
        internal static float Smooth(float a, float b, float x)
        {
            float k = Mathf.Clamp01((x - a) / (b - a));
            return k * k * (3f - 2f * k);
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        private static readonly Collider[] rooms = new Collider[16];
    }
}
