using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class BlockItem
{
    public GameObject blockPrefab;
    public Button selectButton;
}

[System.Serializable]
public class BlockData
{
    public float positionX;
    public float positionY;
    public float positionZ;
    public string blockType;
    public BlockRotationData rotation;
}

[System.Serializable]
public class BlockRotationData
{
    public float x;
    public float y;
    public float z;
    public float w;

    // Used when a save is read back.
    public BlockRotationData()
    {
    }

    public BlockRotationData(Quaternion rotation)
    {
        x = rotation.x;
        y = rotation.y;
        z = rotation.z;
        w = rotation.w;
    }

    public Quaternion ToQuaternion()
    {
        return new Quaternion(x, y, z, w);
    }
}

[System.Serializable]
public class TerrainData
{
    public int seed;
    public float radius;
    public Vector3 centerPosition;
    public float islandAltitude;
}

/// <summary>
/// Everything a save file holds: the island's seed and layout, the player's blocks and the
/// terrain cells that were broken.
/// </summary>
[System.Serializable]
public class SaveData
{
    public TerrainData terrainData;
    public List<BlockData> placedBlocks = new List<BlockData>();
    public List<Vector3> brokenBlocks = new List<Vector3>();
}
