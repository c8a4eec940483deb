/*
 * Checks world rules on the seeded island: plants stand on grass, regeneration replaces NPCs, and
 * placement refuses occupied cells and stops tracking a refilled broken cell. Each test acts
 * through the base class's look and click helpers, then inspects the scene's objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests : SceneTest
{
    [Fact]
    public void TreesAndFoliageStandOnlyOnGrass()
    {
        // Foliage is left out so each cell should hold one block, letting the check below catch
        // cells with none or several.
        var blocks = Terrain().Where(go => !go.name.StartsWith("GrassFoliage")).ToLookup(go => go.transform.position);
        var trunks = Instances("TreeTrunk");
        // Only the lowest trunk of each stack, with no trunk beneath it, must stand on grass.
        var standing = Instances("GrassFoliage").Concat(trunks.Where(t => !trunks.Any(o => o.transform.position == t.transform.position + Vector3.down)));
        Assert.NotEmpty(trunks);
        Assert.All(standing, go => Assert.Equal("GrassBlock(Clone)", Assert.Single(blocks[go.transform.position + Vector3.down]).name));
    }

    [Fact]
    public void NPCsAreReplacedByEachNewGeneration()
    {
        var before = Instances("NPC");
        scene.terrain.ForceGenerateTerrain(Seed + 1);
        Host.Frame();
        // Unity's overloaded == reports destroyed objects as null, so every old NPC must be gone.
        Assert.All(before, npc => Assert.True(npc == null));
        var after = Instances("NPC");
        Assert.Equal(5, after.Count);
        Assert.All(after, AssertStandsOnIsland);
    }

    [Fact]
    public void AnOccupiedCellIsRefused()
    {
        SelectDoor();
        Vector3 cell = PlaceOn(EdgeSand());

        // Beside the door's thin slab the ray reaches the sand, and the cell in front is the door's.
        Look(cell + Vector3.up * 2f + Vector3.forward * 0.3f, 90f);
        Click(1);
        Assert.Contains($"Position already occupied by a player block at {cell}", log.ToString());
        Assert.Single(PlayerBlocks());
    }

    [Fact]
    public void PlacingIntoABrokenCellNoLongerTracksItAsBroken()
    {
        GameObject sand = EdgeSand();
        Vector3 sandCell = sand.transform.position;
        Look(sandCell + Vector3.back * 3f, 0f);
        Click(0);
        Assert.Equal(sandCell, Assert.Single(scene.blockPlacer.GetBrokenBlocks()));

        // Aiming at the block under the broken sand puts the new block into the sand's emptied
        // cell.
        PlaceOn(Terrain().Single(go => go.transform.position == sandCell + Vector3.down));
        Assert.Equal(sandCell, Assert.Single(PlayerBlocks()).transform.position);
        Assert.Empty(scene.blockPlacer.GetBrokenBlocks());
    }
}
