/*
 * Checks the hoe's Ramp piece. It sits at index 1 of the build list with a drawn icon. Aiming 12 m
 * north shows an outline and a centre line, and placing it reshapes the ground into a straight
 * slope from the feet to the aim point.
 */
using Flattenheim.Example;
using Xunit;

namespace Flattenheim.Tests
{
    public sealed class RampTests : HostTest
    {
        [Fact]
        public void RampShapesAnEvenSlopeFromTheFeetToTheGhost()
        {
            Start();
            Run("equip Hoe");
            Piece ramp = Player.m_localPlayer.GetCurrentWeapon().m_shared.m_buildPieces.m_pieces[1].GetComponent<Piece>();
            Assert.Equal("Ramp", ramp.m_name);
            Assert.Equal(1f, ramp.m_icon.texture.GetPixel(30, 10).a);
            string shown = Run("select Ramp", "aim 0 12", "lines");
            Assert.Contains("RampOutline: 5 points (-2.00,", shown);
            Assert.Contains("RampCenter: 2 points", shown);
            float start = Height(0f, 0f);
            float end = Height(0f, 12f);

            // The rise is printed with its sign and one decimal, and a zero rise shows without a
            // sign.
            Assert.Contains("[Center] Ramp: 12.0 m | rise " + (end - start).ToString("+0.0;-0.0;0.0") + " m", Run("place"));

            foreach (float z in new[] { 3f, 6f, 9f })
            {
                // Each height follows the straight line, e.g. z 6 lands halfway between start and
                // end; x 1 is on the ramp, x 3 is past its edge.
                Assert.Equal(start + (end - start) * z / 12f, Height(0f, z), 2);
                Assert.Equal(start + (end - start) * z / 12f, Height(1f, z), 2);
                Assert.Equal(Host.Ground(3f, z), Height(3f, z), 3);
            }
        }

        [Fact]
        public void RampAimedAtTheFeetIsRefused()
        {
            Start();
            // Aiming at the feet gives a zero-length ramp, which is refused, and the ground stays
            // unchanged.
            Assert.Contains("[Center] Ramp: no valid trajectory.", Run("equip Hoe", "select Ramp", "aim 0 0", "place"));
            Assert.Equal(Host.Ground(0f, 3f), Height(0f, 3f), 3);
        }
    }
}
