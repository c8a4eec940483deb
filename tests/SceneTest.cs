using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine's state is global, as the engine's own is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts on a freshly loaded outdoor scene (seed 7: an island with trees and grass
/// foliage), with the console captured and a save folder of its own.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected const int Seed = 7;
    protected OutdoorsScene scene;
    protected readonly StringWriter log = new StringWriter();
    protected readonly string saveFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly TextWriter console = Console.Out;

    protected SceneTest()
    {
        Host.PersistentDataPath = saveFolder;
        Console.SetOut(log);
        scene = OutdoorsScene.Load(Seed);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(saveFolder, true);
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Host.Frame();
    }

    /// <summary>Holds a mouse button for one frame, then lets the animations run out.</summary>
    protected static void Click(int button)
    {
        Host.Hold(button);
        Frames(40);
    }

    protected static void Press(KeyCode key)
    {
        Host.Press(key);
        Frames(40);
    }

    /// <summary>Stands the player at the eye position, facing +z, and tilts the view through the
    /// controller (sensitivity 2) to the pitch: 90 looks straight down.</summary>
    protected void Look(Vector3 eye, float pitch)
    {
        scene.player.transform.position = eye;
        scene.player.transform.rotation = Quaternion.identity;
        float current = scene.playerCamera.localRotation.eulerAngles.x;
        Host.Axis("Mouse Y", ((current > 180f ? current - 360f : current) - pitch) / 2f);
        Host.Frame();
    }

    protected static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, was {actual}");
    }

    protected List<GameObject> Terrain()
    {
        return Enumerable.Range(0, scene.terrain.transform.childCount).Select(i => scene.terrain.transform.GetChild(i).gameObject).ToList();
    }

    protected static List<GameObject> Instances(string prefabName)
    {
        return UnityEngine.Object.FindObjectsOfType<GameObject>().Where(go => go.name == prefabName + "(Clone)").ToList();
    }

    protected HashSet<string> Layout()
    {
        return Terrain().Select(go => go.name + go.transform.position).ToHashSet();
    }

    /// <summary>The top sand block at the island's -z rim: nothing stands beside or above it.</summary>
    protected GameObject EdgeSand()
    {
        return Instances("SandBlock").Where(b => b.transform.position.y == 21f)
            .OrderBy(b => b.transform.position.z).ThenBy(b => Math.Abs(b.transform.position.x)).First();
    }

    /// <summary>Shoots the selected block onto the top of the given block; returns the new cell.</summary>
    protected Vector3 PlaceOn(GameObject block)
    {
        Vector3 cell = block.transform.position + Vector3.up;
        Look(cell + Vector3.up * 2f, 90f);
        Click(1);
        return cell;
    }

    /// <summary>Places a stone block on the rim sand, turns it, breaks the sand under it from
    /// beyond the rim and saves with F5; returns the block's cell.</summary>
    protected Vector3 PlaceTurnBreakAndSave()
    {
        Vector3 cell = PlaceOn(EdgeSand());
        Press(KeyCode.R);
        Look(cell + Vector3.back * 3f + Vector3.down, 0f);
        Click(0);
        Press(KeyCode.F5);
        return cell;
    }

    /// <summary>Opens the block panel and clicks its Door button.</summary>
    protected static void SelectDoor()
    {
        Press(KeyCode.Tab);
        UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.GetComponentInChildren<TextMeshProUGUI>().text == "Door").onClick.Invoke();
    }

    protected void AssertStandsOnIsland(GameObject npc)
    {
        Assert.True(Physics.Raycast(new Ray(npc.transform.position + Vector3.up * 0.1f, Vector3.down), out RaycastHit hit, 0.2f)
            && hit.collider.transform.IsChildOf(scene.terrain.transform));
    }

    protected List<GameObject> PlayerBlocks()
    {
        GameObject root = UnityEngine.Object.FindObjectsOfType<GameObject>().Single(go => go.name == "PlayerPlacedBlocks");
        return Enumerable.Range(0, root.transform.childCount).Select(i => root.transform.GetChild(i).gameObject).ToList();
    }
}
