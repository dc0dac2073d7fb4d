/*
 * Checks Revert Original Terrain. It flattens at 5 m, walks back, and reverts a circle aimed at
 * (5, 0). Inside the circle, height and paint return to the ground. A point just outside keeps the
 * edit.
 */
using System.Text.RegularExpressions;
using Flattenheim.Example;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class RevertTests : HostTest
    {
        [Fact]
        public void RevertRestoresHeightAndPaintInsideItsCircleOnly()
        {
            Start();
            Run(FlattenAtFive);
            Run("walk -1 0 20");
            float editedOutside = Height(1f, -4f);
            // The preview starts at x 10, 5 m from the aim point, so its radius is 5; (1, -4) is
            // about 5.66 m away, outside it.
            Assert.Contains("Flattenheim_Revert_Preview: 65 points (10.00,", Run("equip Hoe", "select Revert Original Terrain", "aim 5 0", "lines"));

            Match reverted = Regex.Match(Run("place"), @"\[Center\] Reverted terrain: (\d+) vertices");

            Assert.True(reverted.Success && int.Parse(reverted.Groups[1].Value) > 0);
            Assert.Equal(Host.Ground(8f, 0f), Height(8f, 0f), 3);
            Assert.Equal(Heightmap.m_paintMaskNothing, Paint(8f, 0f));
            // Confirms the outside point really was edited, so the unchanged height after the
            // revert proves something.
            Assert.NotEqual(Host.Ground(1f, -4f), editedOutside, 3);
            Assert.Equal(editedOutside, Height(1f, -4f), 3);
            Assert.Equal(Heightmap.m_paintMaskDirt, Paint(1f, -4f));
        }

        [Fact]
        public void RevertWithNoTerrainInSightIsRefused()
        {
            Start();
            // Aiming far off the map finds no terrain and is refused.
            Assert.Contains("[Center] Revert: no valid target.", Run("equip Hoe", "select Revert Original Terrain", "aim -500 0", "place"));
        }
    }
}
