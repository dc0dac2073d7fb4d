/*
 * Checks load and unload, the example console's input loop, and the cases that must not flatten.
 * Start returns the log printed while loading. Harmony.GetPatchInfo then shows which patches are
 * present and whether any owner remains after Host.Quit.
 */
using System;
using System.IO;
using System.Reflection;
using Flattenheim.Example;
using HarmonyLib;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class LoadTests : HostTest
    {
        [Fact]
        public void LoadsHooksAndRegistersPiecesThenUnloadsCleanly()
        {
            string started = Start();
            Assert.Contains("[Info   :Flattenheim] Flattenheim grid movement hooked to 1 Player.SetControls method(s).", started);
            Assert.Contains("[Info   :Flattenheim] Flattenheim Hoe/Cultivator radius hooked to Player.TryPlacePiece.", started);
            Assert.Contains("[Info   :Flattenheim] Flattenheim Ramp placement hook initialized.", started);
            Assert.Contains("[Info   :Flattenheim] Flattenheim 1.0.0 loaded.", started);
            MethodBase tryPlacePiece = AccessTools.Method(typeof(Player), "TryPlacePiece");
            // While loaded, TryPlacePiece carries exactly two prefixes.
            Assert.Equal(2, Harmony.GetPatchInfo(tryPlacePiece).Prefixes.Count);
            // The hoe's piece list gains Ramp and Revert Original Terrain while the plug-in is
            // loaded.
            Assert.Contains("pieces: Level ground, Ramp, Revert Original Terrain, Raise ground", Run("equip Hoe", "pieces"));

            Host.Quit();

            // After Quit the hoe table lists only its two base pieces, and no patch owner stays on
            // either patched method.
            Assert.Contains("Hoe table: Level ground, Raise ground", Run());
            Assert.Empty(Harmony.GetPatchInfo(tryPlacePiece).Owners);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "SetControls")).Owners);
        }

        [Fact]
        public void ExampleSkipsAMistypedActionAndGoesOn()
        {
            Start();
            // Host.Main reads lines until quit. An unknown key name and a walk without a frame
            // count are each reported and skipped, and later lines still run.
            Console.SetIn(new StringReader("hold RightMouse\nwalk 1 0\nequip Hoe\npieces\nquit\n"));
            Host.Main();

            string shown = Run();
            Assert.Contains("can't read: hold RightMouse", shown);
            Assert.Contains("can't read: walk 1 0", shown);
            Assert.Contains("pieces: Level ground, Ramp, Revert Original Terrain, Raise ground", shown);
        }

        [Theory]
        [InlineData("[General]\nEnabled = false", "PickaxeAntler")]
        [InlineData(null, "Hoe")]
        public void DisabledOrWithoutPickaxeDrawsAndFlattensNothing(string config, string tool)
        {
            Start(config);
            string shown = Run("equip " + tool, "walk 1 0 20", "hold Mouse1", "frames 3", "release Mouse1", "lines");

            // No preview points are printed, and the ground 3 m past the walk end keeps its
            // height.
            Assert.DoesNotContain("points", shown);
            Assert.Equal(Host.Ground(8f, 0f), Height(8f, 0f), 3);
        }
    }
}
