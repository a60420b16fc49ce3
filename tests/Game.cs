using System;
using System.IO;
using System.Reflection;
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

        /// A private field of the mod, read as the tests need it.
        internal static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }
}
