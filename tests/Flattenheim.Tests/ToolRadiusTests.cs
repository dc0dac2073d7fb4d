/*
 * Checks PageUp and PageDown on the hoe and cultivator radius. Both start at 2 m and step by 1 m.
 * The value stays within 2 to 20 m, is kept per tool, and survives a restart. Three presses from 2
 * m give the 5 m checked here.
 */
using Flattenheim.Example;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class ToolRadiusTests : HostTest
    {
        [Fact]
        public void HoeRadiusScalesThePreviewAndOnePlacement()
        {
            Start();
            Assert.Contains("[Center] Hoe Radius: 5 m", Run("equip Hoe", "select Level ground", "aim 10 4", "press PageUp", "press PageUp", "press PageUp"));
            // The preview starts at x 15, 5 m from the aim point at x 10.
            Assert.Contains("Flattenheim_ToolRadius_Preview: 65 points (15.00,", Run("lines"));
            float ghostHeight = Height(10f, 4f);

            Assert.Contains("[TopLeft] Placement radius: 5 m | ops: 1 | mods: 0", Run("place"));

            // Points 4 m from the aim point are levelled to the ghost's height, while (16, 4), 6 m
            // away, keeps its ground.
            Assert.Equal(ghostHeight, Height(14f, 4f), 3);
            Assert.Equal(ghostHeight, Height(10f, 0f), 3);
            Assert.Equal(Host.Ground(16f, 4f), Height(16f, 4f), 3);
            // The prefab's own TerrainOp still holds 2 m after placing, so the larger radius acted
            // only on that one placement.
            TerrainOp.Settings own = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces[0].GetComponent<TerrainOp>().m_settings;
            Assert.Equal(2f, own.m_levelRadius);
            Assert.Equal(2f, own.m_paintRadius);
        }

        [Theory]
        [InlineData("2", "PageDown", "[Center] Hoe Radius: 2 m")]
        [InlineData("20", "PageUp", "[Center] Hoe Radius: 20 m")]
        public void RadiusStaysWithinTwoToTwentyMetres(string radius, string key, string message)
        {
            Start("[Hoe & Cultivator Radius]\nHoe Radius (m) = " + radius);
            Assert.Contains(message, Run("equip Hoe", "select Level ground", "press " + key));
        }

        [Fact]
        public void EachToolKeepsItsOwnRadius()
        {
            Start();
            Run("equip Hoe", "select Level ground", "press PageUp", "press PageUp");

            // Two hoe presses make 4 m, yet the cultivator starts from 2 m and shows 3 m.
            Assert.Contains("[Center] Cultivator Radius: 3 m", Run("equip Cultivator", "select Cultivate", "press PageUp"));
        }

        [Fact]
        public void RadiusIsSavedForTheNextStart()
        {
            Start();
            Run("equip Hoe", "select Level ground", "press PageUp", "press PageUp");
            Host.Quit();
            Host.Start();

            // The 4 m from before the restart plus one press gives 5 m.
            Assert.Contains("[Center] Hoe Radius: 5 m", Run("equip Hoe", "select Level ground", "press PageUp"));
        }

        [Theory]
        [InlineData("equip PickaxeAntler")]
        [InlineData("select Ramp")]
        public void RadiusKeysDoNothingWithoutATerrainPiece(string action)
        {
            Start();
            string shown = Run("equip Hoe", action, "aim 10 4", "press PageUp", "lines");

            Assert.DoesNotContain("Radius", shown);
            Assert.DoesNotContain("ToolRadius_Preview", shown);
        }
    }
}
