// Drives the plug-in through the example's world and frame loop, reading what it prints.
using System;
using System.IO;
using Flattenheim.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flattenheim.Tests
{
    /// <summary>
    /// Tests share one cfg path and the process-wide Console, which is why parallel test runs are
    /// disabled for the assembly.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private const string ConfigPath = "BepInEx/config/Flattenheim.Valheim.cfg";
        // With the pickaxe, walks 5 m east onto the slope and flattens there.
        protected static readonly string[] FlattenAtFive = { "equip PickaxeAntler", "walk 1 0 20", "hold Mouse1", "frames 3", "release Mouse1" };
        private readonly TextWriter m_console = Console.Out;
        private readonly StringWriter m_output = new StringWriter();

        // Starts the world and the plug-in, with this cfg file text, or none.
        protected string Start(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Removing any earlier file stops one test's settings leaking into the next. With no
            // config, the plug-in starts on its defaults.
            File.Delete(ConfigPath);
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }
            // Output is redirected before Host.Start, so the load messages are part of what Start
            // returns.
            Console.SetOut(m_output);
            Host.Start();
            return Output();
        }

        protected string Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Host.Run(line);
            }
            return Output();
        }

        protected static float Height(float x, float z)
        {
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
        }

        protected static Color Paint(float x, float z)
        {
            Vector3 point = new Vector3(x, 0f, z);
            return Host.PaintAt(Heightmap.FindHeightmap(point), point);
        }

        public void Dispose()
        {
            Host.Quit();
            // Quit runs while output is still captured, so nothing it prints reaches the real
            // console.
            Console.SetOut(m_console);
            // Deleting the file here keeps a saved setting out of the next test.
            File.Delete(ConfigPath);
        }

        private string Output()
        {
            string text = m_output.ToString();
            // Clearing after each read makes every call return only text printed since the
            // previous call.
            m_output.GetStringBuilder().Clear();
            return text;
        }
    }
}
