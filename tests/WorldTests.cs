/*
 * Checks that leaving a world empties the carcass registries, tied objects and bird flocks, and
 * that a world started afterwards tracks new kills again.
 */
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class WorldTests
    {
        [Fact]
        public void LeavingTheWorldResetsEverySubsystem_AndANewWorldWorks()
        {
            Host.NewWorld();
            GameWorld.Spawn("Boar");
            GameWorld.KillNearest();
            GameWorld.Wait(2f);
            // The client registry and the server index are checked separately, so a carcass
            // missing from either one fails here.
            Assert.Equal(1, CarcassRegistry.Count);
            Assert.Equal(1, ServerCarcassIndex.Count);
            Assert.True(DeadRemainApi.TieToCarcass(new GameObject("tied"), GameWorld.LocalPlayer.transform.position, 10f));
            Assert.StartsWith("flocks 1 ", BirdFlocks.StatusLine());

            // Leaving must also drop the object tied through the API.
            GameWorld.Leave();
            Assert.Equal(0, CarcassRegistry.Count);
            Assert.Equal(0, ServerCarcassIndex.Count);
            Assert.Equal(0, TiedObjects.Count);
            Assert.StartsWith("flocks 0 ", BirdFlocks.StatusLine());

            // A second kill after restarting must count from zero again.
            GameWorld.Start();
            GameWorld.Spawn("Deer");
            GameWorld.KillNearest();
            GameWorld.Wait(1f);
            Assert.Equal(1, CarcassRegistry.Count);
            Assert.Contains("Deer  Fresh", string.Join("\n", GameWorld.RunConsole("tdr_list")));
        }
    }
}
