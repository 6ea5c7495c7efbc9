using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kitbag.Tests
{
    /// <summary>The host example's world in a fresh game folder, with a character of its own.</summary>
    public sealed class Play
    {
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kitbag-tests", Guid.NewGuid().ToString("N"));
        public readonly string Character = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public Host.World World;

        public Play() => Start();

        /// <summary>Starts the game again in the same folder, as after quitting.</summary>
        public string Start()
        {
            World = new Host.World(Folder, Character);
            return World.Started;
        }

        public string Do(params string[] lines) => string.Concat(lines.Select(World.Do));

        public string Path(string name) => System.IO.Path.Combine(Folder, "BepInEx", "config", name);

        public string LoadoutFile => Path($"Kitbag/{Character}.txt");

        public string Journal => File.ReadAllText(Path($"Kitbag/{Character}.journal.txt"));

        /// <summary>What a chest holds, as show prints it.</summary>
        public string Holds(string chest) => Do("show").Split('\n').First(l => l.StartsWith(chest + ":")).Trim();

        /// <summary>What the inventory has in a cell (from 1), as show prints it.</summary>
        public string Cell(int x, int y) => Do("show").Split('\n').FirstOrDefault(l => l.StartsWith($"  {x},{y}  "))?.Substring($"  {x},{y}  ".Length).Trim();
    }
}
