/*
 * Builds the outdoor scene from code on a freshly reset engine. It first makes prefab templates
 * kept out of the scene, then the terrain generator, the player with its camera and block preview,
 * and a canvas with one selection button per placeable block. Last come the NPC spawner and the
 * save manager. Serialized fields of each component are wired through Set by reflection, and
 * everything is wired before Load runs its single frame, so each behaviour's Start already sees
 * its fields filled. Callers reach the built objects through the public fields and the prefabs
 * dictionary.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The outdoor scene, built in code as its scene file would hold it, with blank placeholder art.
/// Serialized private fields are set by reflection, the way the engine's scene loader sets them.
/// </summary>
public class OutdoorsScene
{
    public GameObject player;
    public Transform playerCamera;
    public BlockPlacer blockPlacer;
    public TerrainGenerator terrain;
    public GameObject blockSelectionPanel;
    public Transform blockSelectionDisplay;
    public TextMeshProUGUI currentBlockText;
    public GameObject skinInventoryPanel;
    /// <summary>
    /// Keyed by the template's object name, such as "GrassBlock" or "DoorBlockPrefab"; Load fills
    /// it with twelve templates.
    /// </summary>
    public readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    /// <summary>
    /// Also fixes the order of the selection buttons and blockItems entries; each button is named
    /// by swapping "Prefab" for "Button", so "StoneBlockPrefab" gives "StoneBlockButton".
    /// </summary>
    private static readonly string[] blockPrefabNames = { "StoneBlockPrefab", "WoodBlockPrefab", "GlassBlockPrefab", "DoorBlockPrefab" };

    /// <summary>
    /// Loads the scene on an empty engine and runs its first frame. A seed is set as the terrain's
    /// custom seed, as the inspector would; another scene name loads the same objects under it.
    /// </summary>
    public static OutdoorsScene Load(int? seed = null, string sceneName = "OutdoorsScene")
    {
        // Reset comes first so objects, coroutines and input from an earlier Load do not carry
        // over into this one.
        Host.Reset();
        SceneManager.LoadScene(sceneName);
        var scene = new OutdoorsScene();

        foreach (string name in new[] { "GrassBlock", "DirtBlock", "RockBlock", "SandBlock", "TreeTrunk", "TreeLeaves", "GrassFoliage", "NPC" })
        {
            // MakePrefab takes each template out of the scene, so only the copies Instantiate
            // makes from it take part in frames.
            scene.prefabs[name] = Host.MakePrefab(new GameObject(name));
        }
        foreach (string name in blockPrefabNames)
        {
            scene.prefabs[name] = Host.MakePrefab(new GameObject(name));
        }
        // Set on the template so that every copy made from it carries the tag and the Door
        // component.
        scene.prefabs["GrassFoliage"].tag = "Foliage";
        scene.prefabs["DoorBlockPrefab"].AddComponent<Door>();

        scene.terrain = new GameObject("SkyIslandGenerator").AddComponent<TerrainGenerator>();
        Set(scene.terrain, "grassBlockPrefab", scene.prefabs["GrassBlock"]);
        Set(scene.terrain, "dirtBlockPrefab", scene.prefabs["DirtBlock"]);
        Set(scene.terrain, "rockBlockPrefab", scene.prefabs["RockBlock"]);
        Set(scene.terrain, "sandBlockPrefab", scene.prefabs["SandBlock"]);
        Set(scene.terrain, "treeTrunkPrefab", scene.prefabs["TreeTrunk"]);
        Set(scene.terrain, "treeLeavesPrefab", scene.prefabs["TreeLeaves"]);
        Set(scene.terrain, "grassFoliagePrefabs", new List<GameObject> { scene.prefabs["GrassFoliage"] });
        // Without a seed, useCustomSeed and seed keep the values TerrainGenerator declares.
        if (seed != null)
        {
            Set(scene.terrain, "useCustomSeed", true);
            Set(scene.terrain, "seed", seed.Value);
        }

        scene.player = new GameObject("Player") { tag = "Player" };
        GameObject cameraObject = Child(scene.player, "PlayerCamera");
        // MainCamera is the tag Unity's Camera.main looks for.
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
        scene.playerCamera = cameraObject.transform;
        scene.blockSelectionDisplay = Child(cameraObject, "BlockSelectionDisplay").transform;
        // In the camera's local space: 0.4 right, 0.3 down and 0.8 ahead, so the preview moves
        // with the view.
        scene.blockSelectionDisplay.localPosition = new Vector3(0.4f, -0.3f, 0.8f);

        GameObject canvas = new GameObject("Canvas");
        scene.blockSelectionPanel = Child(canvas, "BlockSelectionPanel");
        var blockItems = new List<BlockItem>();
        foreach (string name in blockPrefabNames)
        {
            // The click command in Program finds a button by the text of the child label made on
            // the next line.
            GameObject buttonObject = Child(scene.blockSelectionPanel, name.Replace("Prefab", "Button"));
            Child(buttonObject, "Text").AddComponent<TextMeshProUGUI>();
            blockItems.Add(new BlockItem { blockPrefab = scene.prefabs[name], selectButton = buttonObject.AddComponent<Button>() });
        }
        scene.currentBlockText = Child(canvas, "CurrentBlockText").AddComponent<TextMeshProUGUI>();
        scene.skinInventoryPanel = Child(canvas, "SkinInventoryPanel");

        // The controller gets only its camera Transform; its look and walk settings keep their
        // declared defaults.
        Set(scene.player.AddComponent<FirstPersonController>(), "playerCamera", scene.playerCamera);
        scene.blockPlacer = scene.player.AddComponent<BlockPlacer>();
        Set(scene.blockPlacer, "blockItems", blockItems);
        // BlockPlacer takes the Camera component itself, not the Transform given to the
        // controller.
        Set(scene.blockPlacer, "playerCamera", cameraObject.GetComponent<Camera>());
        Set(scene.blockPlacer, "blockSelectionDisplay", scene.blockSelectionDisplay);
        Set(scene.blockPlacer, "currentBlockText", scene.currentBlockText);
        Set(scene.blockPlacer, "blockSelectionPanel", scene.blockSelectionPanel);
        Set(scene.player.AddComponent<PlayerSkinSelector>(), "skinInventoryPanel", scene.skinInventoryPanel);

        Set(new GameObject("NPCSpawner").AddComponent<NPCSpawner>(), "npcPrefab", scene.prefabs["NPC"]);
        // Not kept in a field; SaveLoadManager finds BlockPlacer and TerrainGenerator itself in
        // Start, which runs in the frame below.
        new GameObject("SaveLoadManager").AddComponent<SaveLoadManager>();

        // One frame runs Start on each behaviour and then its first Update, with no input set.
        Host.Frame();
        return scene;
    }

    /// <summary>Sets a serialized field, as the engine's scene loader does.</summary>
    public static void Set(object target, string field, object value)
    {
        // Only instance fields of the object's runtime type are searched, so a private field
        // declared in a base class is not found; an unknown name makes GetField return null and
        // SetValue throw NullReferenceException, and a value of the wrong type makes SetValue
        // throw ArgumentException.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// Makes a named object under the parent; used for every nested object in the scene.
    /// </summary>
    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}
