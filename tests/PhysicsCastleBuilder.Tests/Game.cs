using System;
using System.IO;
using System.Linq;
using PhysicsCastleBuilderHost;
using Xunit;

// The engine stand-in holds static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhysicsCastleBuilder.Tests
{
    /// <summary>
    /// Starts the host example in a game folder of its own and runs commands as a person types
    /// them, keeping what it prints.
    /// </summary>
    public sealed class Game : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter originalOutput = Console.Out;
        private readonly string originalDirectory = Directory.GetCurrentDirectory();
        private readonly Host host;

        public Game(string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("castle").FullName;
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(output);
            host = new Host();
        }

        public string Folder { get; }
        public string Log { get { return output.ToString(); } }
        public string ConfigPath { get { return Path.Combine(Folder, "BepInEx", "config"); } }
        public string SavePath { get { return Path.Combine(ConfigPath, "PhysicsCastleBuilder", "structures.json"); } }

        /// <summary>Runs the lines and returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines) host.Execute(line);
            return output.ToString().Substring(start);
        }

        /// <summary>The look lines of the structures, one per structure.</summary>
        public string[] Structures()
        {
            return Do("look").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("PhysicsCastle_")).ToArray();
        }

        public void Dispose()
        {
            host.Dispose();
            Console.SetOut(originalOutput);
            Directory.SetCurrentDirectory(originalDirectory);
        }
    }
}
