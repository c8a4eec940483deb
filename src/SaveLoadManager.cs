/*
 * Saves the game to a JSON file on F5 and restores it on F9. Saving gathers the terrain's data and
 * the block placer's placed and broken lists into one SaveData. Loading rebuilds the island from
 * the saved terrain data, destroys terrain blocks again at each broken cell, and only then
 * recreates the placed blocks. Both depend on the lookups made in Start.
 */
using System.IO;
using UnityEngine;

public class SaveLoadManager : MonoBehaviour
{
    [Header("Save Settings")]
    [SerializeField] private string saveFileName = "skyisland_save.json";

    private BlockPlacer blockPlacer;
    private TerrainGenerator terrainGenerator;

    /// <summary>
    /// Changing saveFileName in the inspector gives a separate file in the same data folder.
    /// </summary>
    private string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

    private void Start()
    {
        blockPlacer = FindObjectOfType<BlockPlacer>();
        terrainGenerator = FindObjectOfType<TerrainGenerator>();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            SaveGame();
        }

        if (Input.GetKeyDown(KeyCode.F9))
        {
            LoadGame();
        }
    }

    public void SaveGame()
    {
        SaveData data = new SaveData
        {
            terrainData = terrainGenerator.GetTerrainData(),
            placedBlocks = blockPlacer.GetAllPlacedBlocks(),
            brokenBlocks = blockPlacer.GetBrokenBlocks()
        };

        File.WriteAllText(SavePath, JsonUtility.ToJson(data));
        Debug.Log($"[SAVE] Saved seed {data.terrainData.seed}, {data.placedBlocks.Count} placed and {data.brokenBlocks.Count} broken blocks to {SavePath}");
    }

    public void LoadGame()
    {
        if (!File.Exists(SavePath))
        {
            Debug.LogWarning($"[LOAD] No save file at {SavePath} - nothing loaded");
            return;
        }

        SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));

        // The island is rebuilt from its seed, so the terrain blocks broken before the save stand
        // again. They are removed once more, with the foliage on them.
        terrainGenerator.LoadTerrainData(data.terrainData);
        blockPlacer.LoadBrokenBlocks(data.brokenBlocks);
        foreach (Vector3 cell in data.brokenBlocks)
        {
            // Only colliders within 0.1 of the cell's point that sit under the terrain generator
            // are destroyed.
            foreach (Collider col in Physics.OverlapSphere(cell, 0.1f))
            {
                if (col.transform.IsChildOf(terrainGenerator.transform))
                {
                    Destroy(col.gameObject);
                }
            }
            terrainGenerator.RemoveFoliageAtPosition(cell);
        }

        // Placed after the purge above, so a placed block standing in a broken cell is not
        // destroyed by it.
        blockPlacer.LoadPlacedBlocks(data.placedBlocks);
        Debug.Log($"[LOAD] Loaded seed {data.terrainData.seed}, {data.placedBlocks.Count} placed and {data.brokenBlocks.Count} broken blocks from {SavePath}");
    }
}
