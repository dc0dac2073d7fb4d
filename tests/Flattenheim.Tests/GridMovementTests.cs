/*
 * Checks the grid snapping applied while flattening. The player faces 20 degrees east of north and
 * walks 30 frames (7.5 m). Snapped movement stays on x 0. Unsnapped movement drifts 7.5 × sin 20°
 * ≈ 2.57 m east.
 */
using UnityEngine;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class GridMovementTests : HostTest
    {
        /// <summary>
        /// 0.342 and 0.940 are sin and cos of 20 degrees, as x and z.
        /// </summary>
        private const string FaceTwentyDegreesEastOfNorth = "face 0.342 0.940";

        [Fact]
        public void FlatteningSnapsWalkingToTheWorldGrid()
        {
            Start();
            Run("equip PickaxeAntler", FaceTwentyDegreesEastOfNorth, "hold Mouse1", "walk 0 1 30");

            Vector3 position = Player.m_localPlayer.transform.position;
            Assert.Equal(0f, position.x, 3);
            Assert.Equal(7.5f, position.z, 3);
        }

        /// <summary>
        /// Released mouse, grid option off, or the hoe instead of the pickaxe must each leave the
        /// diagonal walk alone.
        /// </summary>
        [Theory]
        [InlineData(null, "PickaxeAntler", "release Mouse1")]
        [InlineData("[Movement]\n8 Direction Grid Movement = false", "PickaxeAntler", "hold Mouse1")]
        [InlineData(null, "Hoe", "hold Mouse1")]
        public void MovementIsLeftAloneOtherwise(string config, string tool, string mouse)
        {
            Start(config);
            Run("equip " + tool, FaceTwentyDegreesEastOfNorth, mouse, "walk 0 1 30");

            Assert.InRange(Player.m_localPlayer.transform.position.x, 2.5f, 2.6f);
        }
    }
}
