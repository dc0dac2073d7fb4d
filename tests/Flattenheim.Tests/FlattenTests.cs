/*
 * Checks pickaxe flattening through HostTest. Each test starts the host with optional cfg text and
 * drives it with scripted actions. It then reads ground height with Height and paint with Paint.
 * Walking 20 frames east covers 5 m (0.25 m per frame), so the flatten lands around x 5. There the
 * level height is 11, and Host.Ground gives the expected height of points the edit should not
 * reach.
 */
using Flattenheim.Example;
using UnityEngine;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class FlattenTests : HostTest
    {
        [Fact]
        public void FlattensTheSquareUnderThePlayerToItsGroundHeight()
        {
            Start();
            // The preview corners run from x 0 to 10 and z -5 to 5, a 10 m square centred on the
            // player at (5, 0).
            Assert.Contains("FlattenheimPreview: 5 points (0.00, 11.08, -5.00) (0.00, 11.08, 5.00) (10.00, 11.08, 5.00)", Run("equip PickaxeAntler", "walk 1 0 20", "lines"));

            // Holding Mouse1 over a few frames and then releasing applies the flatten; the preview
            // alone changes nothing.
            Run("hold Mouse1", "frames 3", "release Mouse1");

            foreach (Vector2 point in new[] { new Vector2(5f, 0f), new Vector2(2f, -3f), new Vector2(9f, 4f) })
            {
                Assert.Equal(11f, Height(point.x, point.y), 3);
                Assert.Equal(Heightmap.m_paintMaskDirt, Paint(point.x, point.y));
            }
            // (12, 0) lies past x 10 and (5, 8) past z 5, so both sit outside the square and keep
            // their ground height and lack of paint.
            Assert.Equal(Host.Ground(12f, 0f), Height(12f, 0f), 3);
            Assert.Equal(Host.Ground(5f, 8f), Height(5f, 8f), 3);
            Assert.Equal(Heightmap.m_paintMaskNothing, Paint(12f, 0f));
        }

        /// <summary>
        /// (9, 4) is sqrt(16 + 16) ≈ 5.66 m from the centre, so it is inside the square's corner
        /// but outside a 5 m circle; Round still acts like Square here.
        /// </summary>
        [Theory]
        [InlineData("Square", "FlattenheimPreview: 5 points", true)]
        [InlineData("Circle", "FlattenheimPreview: 49 points", false)]
        [InlineData("Round", "FlattenheimPreview: 5 points", true)]
        public void ShapeDecidesOutlineAndCorners(string shape, string outline, bool cornerFlattened)
        {
            Start("[Flattening]\nShape = " + shape);
            Run(FlattenAtFive);

            Assert.Contains(outline, Run("lines"));
            Assert.Equal(cornerFlattened ? 11f : Host.Ground(9f, 4f), Height(9f, 4f), 3);
        }

        [Fact]
        public void HardnessWidensTheEdgeBlend()
        {
            Start("[Flattening]\nHardness / Smoothness = 0");
            Run(FlattenAtFive);
            // (9, 0) is 4 m from the centre, near the edge, where the blend shows.
            float hardEdge = Height(9f, 0f);
            Start("[Flattening]\nHardness / Smoothness = 100");
            Run(FlattenAtFive);

            Assert.Equal(11f, hardEdge, 3);
            // At full smoothness the edge point ends strictly between the flat height and its
            // ground height, with at least 0.1 m on each side.
            Assert.InRange(Height(9f, 0f), 11.1f, Host.Ground(9f, 0f) - 0.1f);
        }

        [Fact]
        public void KeepExistingFlattensWithoutPainting()
        {
            Start("[Flattening]\nGround Texture = KeepExisting");
            Run(FlattenAtFive);

            Assert.Equal(11f, Height(8f, 0f), 3);
            Assert.Equal(Heightmap.m_paintMaskNothing, Paint(8f, 0f));
        }

        [Fact]
        public void ReappliesOnlyAfterMovingToAnotherSpot()
        {
            Start("[Flattening]\nHardness / Smoothness = 100");
            Run("equip PickaxeAntler", "walk 1 0 20", "hold Mouse1");
            // The first held frame already applies once, since nothing else runs before this
            // reading.
            float blended = Height(9f, 0f);

            Run("frames 10");
            // Standing still while holding must not reapply; exact equality shows the blend is not
            // stacked again.
            Assert.Equal(blended, Height(9f, 0f));

            Run("walk 1 0 3");
            // Three more frames move the player 0.75 m, a new spot, so the blend is applied again
            // and the edge height changes.
            Assert.NotEqual(blended, Height(9f, 0f), 3);
        }

        [Theory]
        [InlineData("", 128, 35f)]
        [InlineData("Size (m) = 6\nHardness / Smoothness = 0", 120, 33f)]
        public void FlattensAcrossTheBorderOfTwoHeightmaps(string flattening, int walkFrames, float pastTheBorder)
        {
            Start("[Flattening]\n" + flattening);
            // 128 frames put the player near x 32; with the 6 m hard-edged square, 120 frames put
            // them near x 30, so 33 is still on the flat.
            Run("equip PickaxeAntler", "walk 1 0 " + walkFrames, "hold Mouse1", "frames 2");

            // Points on both sides of the player must share one level, showing the edit reached
            // both heightmaps.
            Assert.Equal(Height(32f, 0f), Height(29f, 0f), 3);
            Assert.Equal(Height(32f, 0f), Height(pastTheBorder, 0f), 3);
        }
    }
}
