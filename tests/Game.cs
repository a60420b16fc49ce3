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

        /// A private field of the mod, read as the tests need it.
        internal static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }
}
