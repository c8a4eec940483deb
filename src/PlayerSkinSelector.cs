using UnityEngine;

public class PlayerSkinSelector : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private GameObject skinInventoryPanel;

    /// <summary>
    /// Starts false to match the panel that Start hides, so the first press opens it.
    /// </summary>
    private bool isInventoryOpen = false;

    private void Start()
    {
        if (skinInventoryPanel != null)
        {
            skinInventoryPanel.SetActive(false);
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.I))
        {
            ToggleInventory();
        }
    }

    private void ToggleInventory()
    {
        isInventoryOpen = !isInventoryOpen;

        if (skinInventoryPanel != null)
        {
            skinInventoryPanel.SetActive(isInventoryOpen);
        }

        // The cursor is freed while the inventory is open and locked again when it closes.
        Cursor.lockState = isInventoryOpen ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = isInventoryOpen;

        Debug.Log(isInventoryOpen ? "Skin inventory opened" : "Skin inventory closed");
    }

    public bool IsInventoryOpen()
    {
        return isInventoryOpen;
    }
}
