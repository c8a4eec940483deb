using UnityEngine;

public class Door : MonoBehaviour
{
    private bool isPlaced = false;
    private Quaternion currentRotation = Quaternion.identity;

    /// <summary>
    /// Called by BlockPlacer when a door block has been placed in the world.
    /// </summary>
    public void OnPlaced()
    {
        isPlaced = true;
        currentRotation = transform.rotation;
        Debug.Log($"Door placed at {transform.position}");
    }

    /// <summary>
    /// Called by BlockPlacer after the door block has been turned.
    /// </summary>
    public void UpdateRotation(Quaternion rotation)
    {
        currentRotation = rotation;
        Debug.Log($"Door turned to {currentRotation.eulerAngles}");
    }
}
