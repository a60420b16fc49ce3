using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mariee.Tests
{
    /// One game in the example host, in a working folder of its own, with the console captured.
    internal sealed class Game
    {
        private readonly StringWriter output = new StringWriter();
        internal readonly Host Host;

        internal Game(string cfg = null, string level = null, int seed = 1)
        {
            string dir = Path.Combine(Path.GetTempPath(), "mariee-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "modder.repo.mariee.cfg"), cfg);
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(output);
            // The language is worked out anew, not kept from the game before.
            typeof(Lang).GetField("codeAt", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, -99f);
            Host = new Host(level ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "level.txt")), seed);
        }

        /// Runs the commands; returns what they printed.
        internal string Run(params string[] lines)
        {
            int from = output.GetStringBuilder().Length;
            Host.Run(lines);
            return output.ToString().Substring(from);
        }

        internal string Log => output.ToString();
        internal static string Cfg => File.ReadAllText(Path.Combine("BepInEx", "config", "modder.repo.mariee.cfg"));

        /// The example level, P1 (this machine) in the hall, and her spawned by the debug key 4 m
        /// north of P1, facing P1 and still rising.
        internal static Game Hall(string cfg = "", bool online = false)
        {
            var g = new Game("[Debug]\nEnableSpawnKey = true\n[Spawn]\nPoolWeight = 0\n" + cfg);
            g.Run(online ? "online" : "#", "player P1 0 0 21", "level", "wait 1", "look P1 0 1 30", "key F3", "wait 0.1");
            return g;
        }

        /// Hall, once she has thrown her bouquet at P1 and P1 holds it.
        internal static Game Chosen(string cfg = "", bool online = false)
        {
            Game g = Hall(cfg, online);
            Assert.Contains("P1 touched the bouquet: chosen.", g.Run("wait 3"));
            return g;
        }

        /// Chosen, then caught: the ceremony has begun and the victim is in place.
        internal static Game Caught(string cfg = "", bool online = false)
        {
            Game g = Chosen(cfg, online);
            Assert.Contains("Takes P1 to her chapel", g.Run("wait 3"));
            Assert.True(Get<bool>(Bride, "victimPlaced"));
            return g;
        }

        internal static MarieeAI Bride => EnemyDirector.instance.enemiesSpawned
            .Select(ep => ep ? ep.GetComponentInChildren<MarieeAI>(true) : null).FirstOrDefault(a => a);

        internal static PlayerAvatar Player(string name) =>
            UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().First(p => p.playerName == name);

        /// The position printed right after the marker, the last time it was printed.
        internal static Vector3 At(string log, string marker)
        {
            string s = log.Substring(log.LastIndexOf(marker, StringComparison.Ordinal) + marker.Length);
            float[] v = s.Substring(1, s.IndexOf(')') - 1).Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// A private method of the mod, called as the tests need it.
        internal static T Call<T>(object o, string method, params object[] args) =>
            (T)o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        /// A private field of the mod, read as the tests need it.
        internal static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }
}
