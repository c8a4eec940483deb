using System.Collections.Generic;
using UnityEngine;

public class NPCSpawner : MonoBehaviour
{
    [Header("NPC Settings")]
    [SerializeField] private GameObject npcPrefab;
    [SerializeField] private int npcCount = 5;
    [SerializeField] private float spawnHeight = 30f;
    [SerializeField] private int maxAttemptsPerNPC = 10;

    private List<GameObject> spawnedNPCs = new List<GameObject>();

    /// <summary>
    /// Called by TerrainGenerator after each generation. The NPCs of the previous island go, and
    /// a new set is stood on the new one.
    /// </summary>
    public void OnTerrainGenerated()
    {
        foreach (GameObject npc in spawnedNPCs)
        {
            if (npc != null)
            {
                Destroy(npc);
            }
        }
        spawnedNPCs.Clear();

        TerrainGenerator terrainGenerator = FindObjectOfType<TerrainGenerator>();
        if (npcPrefab == null || terrainGenerator == null)
        {
            Debug.LogWarning("NPCSpawner needs an NPC prefab and a TerrainGenerator");
            return;
        }

        TerrainData terrain = terrainGenerator.GetTerrainData();
        Vector3 castOrigin = terrain.centerPosition + Vector3.up * (terrain.islandAltitude + spawnHeight);

        for (int attempt = 0; attempt < npcCount * maxAttemptsPerNPC && spawnedNPCs.Count < npcCount; attempt++)
        {
            // Casts straight down onto a random point within the island's radius. Only a hit on
            // the island's own blocks counts, so no NPC is left in the air over a gap.
            Vector3 origin = castOrigin + new Vector3(Random.Range(-terrain.radius, terrain.radius), 0f, Random.Range(-terrain.radius, terrain.radius));
            RaycastHit hit;
            if (Physics.Raycast(new Ray(origin, Vector3.down), out hit, spawnHeight * 2f) && hit.collider.transform.IsChildOf(terrainGenerator.transform))
            {
                spawnedNPCs.Add(Instantiate(npcPrefab, hit.point, Quaternion.identity));
            }
        }

        Debug.Log($"Spawned {spawnedNPCs.Count} NPCs on the sky island");
    }
}
