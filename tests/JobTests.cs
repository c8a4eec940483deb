/*
 * Runs the outdoor island scene on the stubbed engine and checks the game's scripts end to end:
 * island generation and its seed, looking and walking, choosing a block by wheel, panel and
 * buttons, placing, breaking and turning blocks, F5 saving and F9 loading, and scene changes. The
 * tests all work on the scene that the SceneTest base provides, feed input through Host.Axis,
 * Host.Press and helpers such as Press, Click, Look and PlaceOn, move time on with Host.Frame, and
 * then read the scene's objects, the BlockPlacer's records, the save file or the log text. The
 * stub's == treats a destroyed object as null, so asserting that a kept reference equals null
 * proves the game destroyed that object.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class JobTests : SceneTest
{
    [Fact]
    public void SceneStartGeneratesTheIslandWithNPCsAndThePlayerAboveIt()
    {
        // Stripping "(Clone)" turns instance names back into prefab names, and the set must equal
        // these seven kinds exactly, so a missing kind or an extra one both fail.
        var kinds = Terrain().Select(go => go.name.Replace("(Clone)", "")).ToHashSet();
        Assert.Equal(new[] { "GrassBlock", "DirtBlock", "RockBlock", "SandBlock", "TreeTrunk", "TreeLeaves", "GrassFoliage" }.ToHashSet(), kinds);
        // Only the three ground kinds must carry the TerrainBlock tag; sand, trunks, leaves and
        // foliage are not checked here.
        Assert.All(Terrain().Where(go => go.name is "GrassBlock(Clone)" or "DirtBlock(Clone)" or "RockBlock(Clone)"), go => Assert.Equal("TerrainBlock", go.tag));
        // The bottom peak, below the island's base layer, is rock.
        Assert.Contains(Terrain(), go => go.transform.position.y < 20f);
        // Assert.All passes on an empty sequence, so the Contains check just above is what proves
        // the low peak exists at all.
        Assert.All(Terrain().Where(go => go.transform.position.y < 20f), go => Assert.Equal("RockBlock(Clone)", go.name));

        var npcs = Instances("NPC");
        // Five NPCs exactly, and each must stand on the island, not merely exist.
        Assert.Equal(5, npcs.Count);
        Assert.All(npcs, AssertStandsOnIsland);

        Vector3 player = scene.player.transform.position;
        Assert.Equal((0f, 0f), (player.x, player.z));
        Assert.InRange(player.y, 23f, 28f);

        // With no sand prefab the island is still generated in full, only without its beach.
        OutdoorsScene.Set(scene.terrain, "sandBlockPrefab", null);
        // The island is regenerated in the same scene, so the checks below see only the new run;
        // foliage still being there shows generation went on past the missing prefab.
        scene.terrain.GenerateTerrain();
        Assert.DoesNotContain(Terrain(), go => go.name == "SandBlock(Clone)");
        Assert.Contains(Terrain(), go => go.name == "GrassFoliage(Clone)");
    }

    [Fact]
    public void TheSameSeedGivesTheSameIsland()
    {
        // The scene was loaded with Seed, so this layout is the reference every regeneration below
        // is compared with.
        var atStart = Layout();
        scene.terrain.ForceGenerateTerrain(Seed);
        Assert.Equal(atStart, Layout());
        scene.terrain.GenerateTerrainWithSeed(Seed);
        Assert.Equal(atStart, Layout());
        // A different seed must give a different layout, which also shows Layout is not the same
        // for every island.
        scene.terrain.GenerateTerrainWithSeed(Seed + 1);
        Assert.NotEqual(atStart, Layout());
    }

    [Fact]
    public void ContextMenuClearsAndGeneratesTheTerrain()
    {
        var atStart = Layout();
        // GetMethods without flags returns public methods only, and Single throws unless exactly
        // one carries a ContextMenu with this item name, so a renamed, private or duplicated menu
        // entry fails the test.
        MethodInfo Menu(string item) => typeof(TerrainGenerator).GetMethods().Single(m => m.GetCustomAttribute<ContextMenu>()?.menuItem == item);

        Menu("Clear Terrain").Invoke(scene.terrain, null);
        // The stub's Destroy waits for the end of a frame and no frame runs here, so a child count
        // of zero means clearing takes the children away at once.
        Assert.Equal(0, scene.terrain.transform.childCount);
        Menu("Generate Terrain").Invoke(scene.terrain, null);
        Assert.Equal(atStart, Layout());
    }

    [Fact]
    public void ControllerLooksAndWalksUntilTheBlockPanelOpens()
    {
        Vector3 start = scene.player.transform.position;
        // One frame with Mouse X 45 must turn the body 90°, which is 2° per unit; Mouse Y -60
        // would pitch the camera 120° down, so 90° shows the pitch is clamped.
        Host.Axis("Mouse X", 45f);
        Host.Axis("Mouse Y", -60f);
        Host.Frame();
        Assert.Equal(90f, scene.player.transform.rotation.eulerAngles.y, 3);
        Assert.Equal(90f, scene.playerCamera.localRotation.eulerAngles.x, 3); // clamped at straight down
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // Sixty frames of full forward input must bring the player about 5 units along the body's
        // facing, which after the 90° yaw is world +x.
        for (int i = 0; i < 60; i++)
        {
            Host.Axis("Vertical", 1f);
            Host.Frame();
        }
        Near(start + Vector3.right * 5f, scene.player.transform.position);

        // With the block panel open, look and walk input given in the same frame must leave both
        // the yaw and the position as they were.
        Press(KeyCode.Tab);
        Host.Axis("Mouse X", 45f);
        Host.Axis("Horizontal", 1f);
        Host.Frame();
        Assert.Equal(90f, scene.player.transform.rotation.eulerAngles.y, 3);
        Near(start + Vector3.right * 5f, scene.player.transform.position);
    }

    [Fact]
    public void MouseWheelCyclesTheBlockBothWays()
    {
        // The preview is the display's first child; the childCount of 1 below shows the old
        // preview is replaced, not stacked.
        string Preview() => scene.blockSelectionDisplay.GetChild(0).gameObject.name;
        void Scroll(float amount)
        {
            Host.Axis("Mouse ScrollWheel", amount);
            Host.Frame();
        }

        // Traced: Stone, +0.1 gives Wood, -0.1 back to Stone, -0.1 wraps to the last entry Door,
        // and +0.1 wraps from Door to the first entry Stone.
        Assert.Equal("Stone", scene.currentBlockText.text);
        Scroll(0.1f);
        Assert.Equal("Wood", scene.currentBlockText.text);
        Assert.Equal(1, scene.blockSelectionDisplay.childCount);
        Assert.Equal("WoodBlockPrefab(Clone)", Preview());
        Scroll(-0.1f);
        Scroll(-0.1f);
        Assert.Equal("Door", scene.currentBlockText.text);
        Assert.Equal("DoorBlockPrefab(Clone)", Preview());
        Scroll(0.1f);
        Assert.Equal("Stone", scene.currentBlockText.text);
    }

    [Fact]
    public void TabOpensThePanelAndAButtonSelectsItsBlock()
    {
        Press(KeyCode.Tab);
        Assert.True(scene.blockSelectionPanel.activeSelf);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Assert.False(scene.player.GetComponent<FirstPersonController>().enabled);
        var buttons = Object.FindObjectsOfType<Button>();
        // The stub's FindObjectsOfType lists objects in the order they were created, so this order
        // is also the index order used below: buttons[2] is Glass.
        Assert.Equal(new[] { "Stone", "Wood", "Glass", "Door" }, buttons.Select(b => b.GetComponentInChildren<TextMeshProUGUI>().text));

        buttons[2].onClick.Invoke();
        Host.Frame();
        Assert.Equal("Glass", scene.currentBlockText.text);
        Assert.False(scene.blockSelectionPanel.activeSelf);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Assert.True(scene.player.GetComponent<FirstPersonController>().enabled);
    }

    [Fact]
    public void RightButtonShootsTheBlockInFrontOfTheFaceAndClearsFoliageThere()
    {
        Vector3 cell = PlaceOn(EdgeSand());
        GameObject placed = Assert.Single(PlayerBlocks());
        // One tuple checks name, exact cell and unit scale together, so any of the three being off
        // fails the same assert.
        Assert.Equal(("StoneBlockPrefab(Clone)", cell, Vector3.one), (placed.name, placed.transform.position, placed.transform.localScale));
        Assert.Equal("StoneBlockPrefab", Assert.Single(scene.blockPlacer.GetAllPlacedBlocks()).blockType);

        GameObject foliage = Instances("GrassFoliage").First();
        // The block one cell under a foliage object is chosen so that the new block lands in the
        // foliage's own cell, which must remove the foliage.
        PlaceOn(Terrain().Single(go => go.transform.position == foliage.transform.position + Vector3.down && go.name != foliage.name));
        Assert.True(foliage == null);
        Assert.Equal(2, PlayerBlocks().Count);

        // In another scene there is no root for the player's blocks: placing works all the same.
        scene = OutdoorsScene.Load(Seed, "CaveScene");
        // The second block goes onto a face of the first, so its cell differs from first, and
        // exactly one stone block must sit there.
        Vector3 first = PlaceOn(EdgeSand());
        Vector3 second = PlaceOn(Instances("StoneBlockPrefab").Single(b => b.transform.position == first));
        Assert.Single(Instances("StoneBlockPrefab"), b => b.transform.position == second);
    }

    [Fact]
    public void LeftButtonRemovesPlayerBlocksAndBreaksTerrainWithItsFoliage()
    {
        Vector3 cell = PlaceOn(EdgeSand());
        // The view is still on the block just placed; removing a player block must leave no broken
        // cell behind.
        Click(0);
        Assert.Empty(PlayerBlocks());
        Assert.Empty(scene.blockPlacer.GetAllPlacedBlocks());
        Assert.Empty(scene.blockPlacer.GetBrokenBlocks());

        GameObject foliage = Instances("GrassFoliage").First();
        Vector3 grassCell = foliage.transform.position + Vector3.down;
        GameObject grass = Terrain().Single(go => go.transform.position == grassCell && go.name != foliage.name);
        // Looking from three cells above the grass with a pitch of 90° aims straight down at it.
        Look(grassCell + Vector3.up * 3f, 90f);
        Click(0);
        Assert.True(grass == null);
        Assert.True(foliage == null);
        // The broken cell recorded is the grass cell, not the foliage's cell above it.
        Assert.Equal(grassCell, Assert.Single(scene.blockPlacer.GetBrokenBlocks()));
    }

    [Fact]
    public void RTurnsTheLookedAtBlockAQuarterTurn()
    {
        PlaceOn(EdgeSand());
        Press(KeyCode.R);
        Assert.Equal(90f, Assert.Single(PlayerBlocks()).transform.rotation.eulerAngles.y, 3);
        // The saved record's rotation must match the object's, after conversion back to a
        // quaternion.
        Assert.Equal(90f, Assert.Single(scene.blockPlacer.GetAllPlacedBlocks()).rotation.ToQuaternion().eulerAngles.y, 3);
        Press(KeyCode.R);
        Assert.Equal(180f, Assert.Single(PlayerBlocks()).transform.rotation.eulerAngles.y, 3);

        // A block removed while it turns leaves its cell free and R working.
        Host.Press(KeyCode.R);
        // One frame after the press starts the turn, and the click below removes the block before
        // the turn ends; a fresh block in the same cell must then start again from 0°, giving 90°.
        Host.Frame();
        Click(0);
        PlaceOn(EdgeSand());
        Press(KeyCode.R);
        Assert.Equal(90f, Assert.Single(PlayerBlocks()).transform.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void DoorsGetASlabAreToldOfPlacingAndTurningAndCanBeRemoved()
    {
        SelectDoor();
        Vector3 cell = PlaceOn(EdgeSand());
        GameObject door = Assert.Single(PlayerBlocks());
        // The door's collider is a slab 1 wide, 2 high and 0.1 thick along z.
        Assert.Equal(new Vector3(1f, 2f, 0.1f), door.GetComponent<BoxCollider>().size);
        Assert.Contains($"Door placed at {cell}", log.ToString());

        // Looked at from beyond the island's rim, across its thin side.
        Look(cell + Vector3.back * 3f, 0f);
        // The log prints the door's Euler angles with two decimals.
        Press(KeyCode.R);
        Assert.Contains("Door turned to (0.00, 90.00, 0.00)", log.ToString());
        Click(0);
        Assert.True(door == null);
        Assert.Empty(scene.blockPlacer.GetAllPlacedBlocks());
    }

    [Fact]
    public void AnOpenSkinInventoryStopsTheMouseAndR()
    {
        Vector3 cell = PlaceOn(EdgeSand());
        Press(KeyCode.I);
        Assert.True(scene.skinInventoryPanel.activeSelf);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // With the skin inventory open, both clicks, R and the wheel must all be ignored: one
        // block stays, unturned, and the selection stays Stone.
        Click(1);
        Click(0);
        Press(KeyCode.R);
        Host.Axis("Mouse ScrollWheel", 0.1f);
        Host.Frame();
        GameObject block = Assert.Single(PlayerBlocks());
        Assert.Equal(0f, block.transform.rotation.eulerAngles.y);
        Assert.Equal("Stone", scene.currentBlockText.text);

        Press(KeyCode.I);
        Assert.False(scene.skinInventoryPanel.activeSelf);
        // Once the inventory closes, the same left click removes the block again.
        Click(0);
        Assert.Empty(PlayerBlocks());
    }

    [Fact]
    public void F5SavesSeedPlayerBlocksAndBrokenCells()
    {
        Vector3 cell = PlaceTurnBreakAndSave();

        using var save = JsonDocument.Parse(File.ReadAllText(Path.Combine(saveFolder, "skyisland_save.json")));
        JsonElement root = save.RootElement;
        Assert.Equal(Seed, root.GetProperty("terrainData").GetProperty("seed").GetInt32());
        JsonElement block = Assert.Single(root.GetProperty("placedBlocks").EnumerateArray());
        Assert.Equal(("StoneBlockPrefab", cell.z), (block.GetProperty("blockType").GetString(), block.GetProperty("positionZ").GetSingle()));
        // A 90° turn about y is the quaternion (0, sin 45°, 0, cos 45°), so its y component is
        // about 0.7071.
        Assert.Equal(0.7071f, block.GetProperty("rotation").GetProperty("y").GetSingle(), 3);
        JsonElement broken = Assert.Single(root.GetProperty("brokenBlocks").EnumerateArray());
        // The broken cell sits one below the placed block, that is the sand it was placed on.
        Assert.Equal(cell.y - 1f, broken.GetProperty("y").GetSingle());
    }

    [Fact]
    public void F9RebuildsTheIslandRemovesBrokenCellsAndBringsBackPlayerBlocks()
    {
        GameObject sand = EdgeSand();
        // Layout entries are compared as strings of name and position, so this key names the sand
        // cell that gets broken.
        string sandKey = sand.name + sand.transform.position;
        Vector3 cell = PlaceTurnBreakAndSave();
        var saved = Layout();

        // Clearing and regenerating from another seed makes sure F9 has to bring back the seed,
        // the blocks and the broken cell itself.
        scene.blockPlacer.ClearAllBlocks();
        scene.terrain.ForceGenerateTerrain(Seed + 1);
        Press(KeyCode.F9);
        Assert.Equal(Seed, scene.terrain.GetTerrainData().seed);
        // The saved layout was taken after the break, so the broken sand must stay missing after
        // loading.
        Assert.Equal(saved, Layout());
        Assert.DoesNotContain(sandKey, Layout());
        Assert.Equal(cell + Vector3.down, Assert.Single(scene.blockPlacer.GetBrokenBlocks()));
        GameObject block = Assert.Single(PlayerBlocks());
        Assert.Equal(cell, block.transform.position);
        Assert.Equal(90f, block.transform.rotation.eulerAngles.y, 3);

        // An island from a random seed comes back the same as well.
        scene.blockPlacer.ClearAllBlocks();
        // With useCustomSeed off the island comes from a random seed; loading it back after
        // regenerating from Seed shows the save keeps the seed actually used.
        OutdoorsScene.Set(scene.terrain, "useCustomSeed", false);
        scene.terrain.GenerateTerrain();
        var randomIsland = Layout();
        Press(KeyCode.F5);
        scene.terrain.ForceGenerateTerrain(Seed);
        Press(KeyCode.F9);
        Assert.Equal(randomIsland, Layout());
    }

    [Fact]
    public void F9WithoutASaveFileSaysSoAndChangesNothing()
    {
        PlaceOn(EdgeSand());
        var before = Layout();
        Press(KeyCode.F9);
        // Loading without a save file must only log and leave the island and the player's block
        // alone.
        Assert.Contains("No save file", log.ToString());
        Assert.Equal(before, Layout());
        Assert.Single(PlayerBlocks());
    }

    [Fact]
    public void PublicCallsAddClearRegisterAndReloadTerrain()
    {
        var layout = Layout();
        var button = new GameObject("LavaButton").AddComponent<Button>();
        var label = new GameObject("Text");
        label.transform.parent = button.transform;
        label.AddComponent<TextMeshProUGUI>();
        // A prefab named LavaBlockPrefab gives the label Lava, as StoneBlockPrefab gives Stone.
        scene.blockPlacer.AddNewBlock(Host.MakePrefab(new GameObject("LavaBlockPrefab")), button);
        Assert.Equal("Lava", button.GetComponentInChildren<TextMeshProUGUI>().text);
        Press(KeyCode.Tab);
        button.onClick.Invoke();
        Host.Frame();
        Assert.Equal("Lava", scene.currentBlockText.text);

        PlaceOn(EdgeSand());
        // Looked at from beyond the rim, the ray reaches the sand before the lava block, so the
        // click breaks terrain and leaves the lava block.
        Look(EdgeSand().transform.position + Vector3.back * 3f, 0f);
        Click(0);
        Assert.Equal("LavaBlockPrefab(Clone)", Assert.Single(PlayerBlocks()).name);
        Assert.Single(scene.blockPlacer.GetBrokenBlocks());
        scene.blockPlacer.ClearAllBlocks();
        Assert.Empty(PlayerBlocks());
        Assert.Empty(scene.blockPlacer.GetBrokenBlocks());

        // Loading the terrain's own data must rebuild the same layout it started with.
        scene.terrain.LoadTerrainData(scene.terrain.GetTerrainData());
        Assert.Equal(layout, Layout());

        // Terrain linked to the BlockPlacer is registered cell by cell, so the left button takes
        // it away as a registered block and no broken cell is tracked.
        OutdoorsScene.Set(scene.terrain, "blockPlacer", scene.blockPlacer);
        scene.terrain.GenerateTerrain();
        GameObject sand = EdgeSand();
        Look(sand.transform.position + Vector3.back * 3f, 0f);
        Click(0);
        Assert.True(sand == null);
        Assert.Empty(scene.blockPlacer.GetBrokenBlocks());
    }

    [Fact]
    public void ThePlacedBlocksRootOutlivesSceneChangesButTheMainMenu()
    {
        PlaceOn(EdgeSand());
        SceneManager.LoadScene("CaveScene");
        Host.Frame();
        // The player's block must outlive the change to CaveScene, while the BlockPlacer does not.
        Assert.Single(PlayerBlocks());
        Assert.Empty(Object.FindObjectsOfType<BlockPlacer>());

        OutdoorsScene.Load(Seed);
        SceneManager.LoadScene("MainMenu");
        Host.Frame();
        // Loading the main menu must take the root of the player's blocks away as well.
        Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), go => go.name == "PlayerPlacedBlocks");
    }
}
