// Stand-in for the game's helpers (SemiFunc), its Sound and its AudioManager.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }

    /// <summary>An RPC that only the master may send: true offline, or when the master sent it.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info)
    {
        return !PhotonNetwork.InRoom || (info.Sender != null && info.Sender.ActorNumber == PhotonNetwork.MasterClient.ActorNumber);
    }

    public static bool RunIsLevel() { return LevelGenerator.Instance && LevelGenerator.Instance.Generated; }
    public static List<PlayerAvatar> PlayerGetList() { return new List<PlayerAvatar>(UnityEngine.Object.FindObjectsOfType<PlayerAvatar>()); }
    public static bool NoTextInputsActive() { return true; }

    public static int EnemyGetIndex(Enemy enemy)
    {
        return EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;
    }

    /// <summary>The game's own spawn: a level point away from the truck.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.FindAll(p => p && !p.Truck) : null;
        if (points == null || points.Count == 0) return false;
        enemy.EnemyTeleported(points[UnityEngine.Random.Range(0, points.Count)].transform.position);
        return true;
    }

    public static void UIFocusText(string message, Color color, Color flashColor, float time = 3f) { Console.WriteLine("[ui] " + message); }

    /// <summary>The velocity change that brings a body towards a target, damping what it has.</summary>
    public static Vector3 PhysFollowPosition(Vector3 current, Vector3 target, Vector3 velocity, float speed)
    {
        return (target - current) * speed - velocity;
    }

    public static LayerMask LayerMaskGetVisionObstruct()
    {
        return LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Player", "Enemy");
    }

    /// <summary>Camera shake: nothing to shake here.</summary>
    public static void CameraShakeImpactDistance(Vector3 position, float strength, float time, float minDistance, float maxDistance) { }
}

/// <summary>A game sound: clips picked at random for one-shots, or looped on a source.</summary>
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f, Pitch = 1f, PitchRandom;
    public AudioSource Source;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float pitchMultiplier = 1f)
    {
        if (Sounds.Length > 0) AudioSource.PlayClipAtPoint(Sounds[UnityEngine.Random.Range(0, Sounds.Length)], position, Volume * volumeMultiplier);
    }

    /// <summary>Called every frame: fades the loop in while playing, out and stopped otherwise.</summary>
    public void PlayLoop(bool playing, float fadeIn, float fadeOut, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
    {
        if (!Source || Sounds.Length == 0) return;
        if (playing && !Source.isPlaying)
        {
            Source.clip = Sounds[0];
            Source.loop = true;
            Source.volume = 0f;
            Source.Play();
        }
        Source.pitch = Pitch * pitchMultiplier;
        Source.volume = Mathf.MoveTowards(Source.volume, playing ? Volume * volumeMultiplier : 0f, (playing ? fadeIn : fadeOut) * Time.deltaTime);
        if (!playing && Source.volume <= 0f) Source.Stop();
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    }
}
