/*
 * Lets a first-person player place, remove and rotate grid-aligned blocks aimed at from the screen
 * centre, and keeps a record of them that can be saved and restored. Each frame, Update reads the
 * input. Right mouse flies a scaled copy from the held-item display to the target cell, and then
 * PlaceFinalBlock creates the real block there. Left mouse removes a player block or a terrain
 * block, and R turns a player block 90 degrees. The placedBlocks dictionary, keyed by snapped grid
 * position, is shared by placement, removal, rotation and the public save/load methods, while
 * brokenBlocks records the cells of removed terrain blocks. Start must have filled availableBlocks
 * from blockItems and resolved the camera before input is handled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class BlockPlacer : MonoBehaviour
{
    [Header("Block System")]
    [SerializeField] private List<BlockItem> blockItems = new List<BlockItem>();
    /// <summary>
    /// Scale of the held preview, and the scale the shot copy starts from before it grows to 1.
    /// </summary>
    [SerializeField] private float selectionDisplayScale = 0.3f;

    [Header("References")]
    [SerializeField] private Camera playerCamera;
    [Header("UI Display")]
    [SerializeField] private Transform blockSelectionDisplay;
    [SerializeField] private TextMeshProUGUI currentBlockText;

    [Header("Block Selection Panel")]
    [SerializeField] private GameObject blockSelectionPanel;

    [Header("Block Shooting Animation")]
    [SerializeField] private float shootSpeed = 20f;
    [SerializeField] private float shootAnimationDuration = 0.3f;
    /// <summary>
    /// Maps normalized flight time (0 to 1) to the lerp factor between the display position and the
    /// target cell.
    /// </summary>
    [SerializeField] private AnimationCurve shootTrajectoryCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("Block Rotation Settings")]
    [SerializeField] private float rotationAnimationDuration = 0.5f;
    [SerializeField] private AnimationCurve rotationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("Settings")]
    [SerializeField] private float maxPlacementDistance = 10f;
    /// <summary>
    /// Edge length of one cell. GetGridPosition snaps to multiples of it, and it also sets the
    /// half-cell offsets along hit normals, the foliage sphere radius and added collider sizes.
    /// </summary>
    [SerializeField] private float gridSize = 1f;
    /// <summary>
    /// Used both for the grow-in of placed blocks and for the shrink-out of removed ones.
    /// </summary>
    [SerializeField] private float spawnAnimationDuration = 0.1f;
    /// <summary>
    /// Minimum seconds between placement attempts and between removal attempts while a mouse button
    /// is held. At 0.15 that is about 6 or 7 per second.
    /// </summary>
    [SerializeField] private float placeRate = 0.15f;
    /// <summary>
    /// -1 sets every bit, so by default the raycasts hit all layers.
    /// </summary>
    [SerializeField] private LayerMask placementLayerMask = -1;

    [Header("Sound Effects")]
    [SerializeField] private AudioClip placeSound;
    [SerializeField] private AudioClip destroySound;
    [SerializeField] private AudioClip rotateSound;
    [SerializeField] private float soundVolume = 0.7f;

    /// <summary>
    /// Root for player blocks. Being a child of it is what marks a block as player-placed for
    /// saving and clearing.
    /// </summary>
    private GameObject playerBlocksParent;
    private bool isInGameScene;
    
    /// <summary>
    /// Keys are snapped positions compared by exact float equality, so every key must come from
    /// GetGridPosition or from a saved key.
    /// </summary>
    private Dictionary<Vector3, BlockInfo> placedBlocks = new Dictionary<Vector3, BlockInfo>();
    /// <summary>
    /// Cells whose terrain block was removed. Placing a block in such a cell removes its entry
    /// again.
    /// </summary>
    private HashSet<Vector3> brokenBlocks = new HashSet<Vector3>();
    
    private float nextPlaceTime;
    private float nextRemoveTime;
    private float nextRotateTime;

    private GameObject currentBlockPrefab;
    private GameObject currentSelectionDisplay;
    private List<GameObject> availableBlocks = new List<GameObject>();
    private int currentBlockIndex = 0;

    /// <summary>
    /// Allows only one flight at a time; Update starts no new shot while it is set.
    /// </summary>
    private bool isShootingBlock = false;
    private GameObject currentShootingBlock;
    private bool isRotatingBlock = false;

    private FirstPersonController playerController;
    private AudioSource audioSource;
    
    private bool isUIOpen = false;
    
    private SaveLoadManager saveLoadManager;
    private TerrainGenerator terrainGenerator;
    
    private PlayerSkinSelector skinSelector;
    private bool isSkinInventoryOpen = false;
    
    /// <summary>
    /// A class rather than a struct, so changing an instance taken from placedBlocks changes the
    /// stored entry.
    /// </summary>
    private class BlockInfo
    {
        public GameObject gameObject;
        public GameObject prefab;
        public Quaternion rotation;
    }

    private void Start()
    {
        // Only the scene with this exact name gets the persistent block root.
        isInGameScene = SceneManager.GetActiveScene().name == "OutdoorsScene";
        skinSelector = GetComponent<PlayerSkinSelector>();
        if (skinSelector == null)
        {
            skinSelector = FindObjectOfType<PlayerSkinSelector>();
        }
        
        if (isInGameScene)
        {
            // Player blocks are grouped under one persistent root, created only in the outdoor
            // scene. In any other scene it stays null, and placed blocks stay at the top level.
            playerBlocksParent = new GameObject("PlayerPlacedBlocks");
            // Keeps the root and its blocks across scene loads. OnDestroy removes it only when
            // leaving to the main menu.
            DontDestroyOnLoad(playerBlocksParent);
        }

        if (playerCamera == null)
        {
            playerCamera = Camera.main;
            if (playerCamera == null)
            {
                Debug.LogError("No camera assigned or found!");
            }
        }

        playerController = GetComponent<FirstPersonController>();
        if (playerController == null)
        {
            playerController = FindObjectOfType<FirstPersonController>();
        }

        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            // Only an AudioSource added here gets the partial spatial blend and volume; an
            // existing one keeps its own settings.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 0.7f;
            audioSource.volume = soundVolume;
        }

        saveLoadManager = FindObjectOfType<SaveLoadManager>();
        terrainGenerator = FindObjectOfType<TerrainGenerator>();
        
        if (terrainGenerator == null)
        {
            Debug.LogWarning("TerrainGenerator not found - terrain blocks won't be removable");
        }

        // availableBlocks must be filled before the buttons are wired and before the first
        // selection below picks index 0.
        InitializeAvailableBlocks();
        SetupBlockButtons();

        if (blockSelectionPanel != null)
        {
            // Hidden at start so the panel matches isUIOpen being false.
            blockSelectionPanel.SetActive(false);
        }

        if (availableBlocks.Count > 0)
        {
            currentBlockPrefab = availableBlocks[currentBlockIndex];
            UpdateSelectionDisplay();
            UpdateBlockText();
        }
        else
        {
            Debug.LogError("No block prefabs assigned!");
        }
    }

    private void InitializeAvailableBlocks()
    {
        // Cleared first so a repeat call does not add duplicates.
        availableBlocks.Clear();
        foreach (var blockItem in blockItems)
        {
            if (blockItem != null && blockItem.blockPrefab != null)
            {
                availableBlocks.Add(blockItem.blockPrefab);
            }
        }
    }

    private void SetupBlockButtons()
    {
        foreach (var blockItem in blockItems)
        {
            if (blockItem != null && blockItem.selectButton != null && blockItem.blockPrefab != null)
            {
                // A local copy per iteration, so each button's lambda selects its own prefab.
                GameObject blockPrefab = blockItem.blockPrefab;
                
                // Clears old handlers so repeated wiring does not stack several selections on one
                // click.
                blockItem.selectButton.onClick.RemoveAllListeners();
                
                blockItem.selectButton.onClick.AddListener(() => SelectBlockByPrefab(blockPrefab));
                
                var buttonText = blockItem.selectButton.GetComponentInChildren<TextMeshProUGUI>();
                if (buttonText != null)
                {
                    buttonText.text = GetBlockName(blockPrefab);
                }
            }
        }
    }

    private void Update()
    {
        if (skinSelector != null)
        {
            // Polled every frame so block input stops while the skin inventory is open.
            isSkinInventoryOpen = skinSelector.IsInventoryOpen();
        }

        // Checked outside the UI guard below so Tab can also close the panel.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            ToggleBlockSelectionUI();
        }

        if (!isUIOpen && !isSkinInventoryOpen)
        {
            HandleMouseWheelSelection();

            // GetMouseButton is true while held, so holding repeats at placeRate. The cooldown is
            // set even when the raycast misses.
            if (Input.GetMouseButton(1) && !isShootingBlock && Time.time >= nextPlaceTime)
            {
                StartBlockShooting();
                nextPlaceTime = Time.time + placeRate;
            }

            if (Input.GetMouseButton(0) && Time.time >= nextRemoveTime)
            {
                RemoveBlock();
                nextRemoveTime = Time.time + placeRate;
            }

            // GetKeyDown needs a fresh press. A turn in progress and a 0.2 second cooldown both
            // block a new one.
            if (Input.GetKeyDown(KeyCode.R) && !isRotatingBlock && Time.time >= nextRotateTime)
            {
                RotateBlock();
                nextRotateTime = Time.time + 0.2f;
            }
        }
    }

    private void ToggleBlockSelectionUI()
    {
        // While open, the cursor is free and the movement controller is disabled. Closing locks
        // and hides the cursor again.
        isUIOpen = !isUIOpen;
        
        if (blockSelectionPanel != null)
        {
            blockSelectionPanel.SetActive(isUIOpen);
        }

        if (isUIOpen)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (playerController != null)
            {
                playerController.enabled = false;
            }
        }
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            if (playerController != null)
            {
                playerController.enabled = true;
            }
        }
    }

    private void HandleMouseWheelSelection()
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel");

        // Any scroll delta moves one step, whatever its size.
        if (scroll != 0f && availableBlocks.Count > 0)
        {
            if (scroll > 0f)
            {
                // Wraps both ways: with 3 blocks, scrolling up from index 2 gives 0, and scrolling
                // down from 0 gives 2.
                currentBlockIndex = (currentBlockIndex + 1) % availableBlocks.Count;
            }
            else
            {
                currentBlockIndex--;
                if (currentBlockIndex < 0)
                    currentBlockIndex = availableBlocks.Count - 1;
            }

            currentBlockPrefab = availableBlocks[currentBlockIndex];
            UpdateSelectionDisplay();
            UpdateBlockText();
        }
    }

    private void SelectBlockByPrefab(GameObject blockPrefab)
    {
        // Ignores prefabs not in availableBlocks. IndexOf finds the first copy if a prefab was
        // added twice.
        if (blockPrefab != null && availableBlocks.Contains(blockPrefab))
        {
            currentBlockPrefab = blockPrefab;
            currentBlockIndex = availableBlocks.IndexOf(blockPrefab);
            UpdateSelectionDisplay();
            UpdateBlockText();
            // Toggles the panel, which closes it when the choice came from the open panel.
            ToggleBlockSelectionUI();
        }
    }

    private void UpdateSelectionDisplay()
    {
        if (currentSelectionDisplay != null)
        {
            // The old preview is removed before a new one is made, so only one is shown.
            Destroy(currentSelectionDisplay);
        }

        if (blockSelectionDisplay != null && currentBlockPrefab != null)
        {
            currentSelectionDisplay = Instantiate(currentBlockPrefab, blockSelectionDisplay);
            currentSelectionDisplay.transform.localPosition = Vector3.zero;
            currentSelectionDisplay.transform.localRotation = Quaternion.identity;
            currentSelectionDisplay.transform.localScale = Vector3.one * selectionDisplayScale;

            // The preview's colliders are removed so it takes no part in physics.
            var colliders = currentSelectionDisplay.GetComponents<Collider>();
            foreach (var col in colliders)
            {
                Destroy(col);
            }

            currentSelectionDisplay.layer = LayerMask.NameToLayer("UI");
        }
    }

    private void UpdateBlockText()
    {
        if (currentBlockText != null && currentBlockPrefab != null)
        {
            currentBlockText.text = GetBlockName(currentBlockPrefab);
        }
    }

    private string GetBlockName(GameObject blockPrefab)
    {
        if (blockPrefab == null) return "Unknown";
        
        // Strips every "Prefab" and "Block" from the name and trims it, so "StoneBlockPrefab"
        // shows as "Stone".
        return blockPrefab.name.Replace("Prefab", "").Replace("Block", "").Trim();
    }

    private void StartBlockShooting()
    {
        RaycastHit hit;
        // Viewport point (0.5, 0.5) is the screen centre, so the ray follows the crosshair.
        Ray ray = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));

        if (Physics.Raycast(ray, out hit, maxPlacementDistance, placementLayerMask))
        {
            Vector3 hitPoint = hit.point;
            Vector3 hitNormal = hit.normal;

            // Steps half a cell out along the normal into the neighbouring cell. With gridSize 1,
            // a hit at (0.2, 0.5, 0.1) on the top face of the block at the origin gives (0.2, 1.0,
            // 0.1), which snaps to (0, 1, 0).
            Vector3 targetPosition = hitPoint + hitNormal * (gridSize / 2f);
            targetPosition = GetGridPosition(targetPosition);

            // Only player blocks are checked here; terrain at the target cell is not looked up.
            if (!placedBlocks.ContainsKey(targetPosition))
            {
                StartCoroutine(ShootBlockToPosition(targetPosition, hitNormal));
            }
            else
            {
                Debug.Log($"Position already occupied by a player block at {targetPosition}");
            }
        }
    }

    private IEnumerator ShootBlockToPosition(Vector3 targetPosition, Vector3 hitNormal)
    {
        isShootingBlock = true;
        // The block fired is the one placed, even if the selection changes during the flight.
        GameObject blockPrefab = currentBlockPrefab;

        // Only a visual copy: its colliders are stripped and a kinematic body is added, so it
        // cannot hit anything on the way.
        currentShootingBlock = Instantiate(blockPrefab);
        currentShootingBlock.transform.localScale = Vector3.one * selectionDisplayScale;

        var colliders = currentShootingBlock.GetComponents<Collider>();
        foreach (var col in colliders)
        {
            Destroy(col);
        }

        var rb = currentShootingBlock.AddComponent<Rigidbody>();
        // Without gravity and kinematic, physics leaves it alone and the loop below drives the
        // transform.
        rb.useGravity = false;
        rb.isKinematic = true;

        // The flight starts from the held preview's place and facing.
        Vector3 startPosition = blockSelectionDisplay.position;
        currentShootingBlock.transform.position = startPosition;
        currentShootingBlock.transform.rotation = blockSelectionDisplay.rotation;

        float elapsedTime = 0f;

        while (elapsedTime < shootAnimationDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = elapsedTime / shootAnimationDuration;

            float curveT = shootTrajectoryCurve.Evaluate(t);
            currentShootingBlock.transform.position = Vector3.Lerp(startPosition, targetPosition, curveT);

            // Spins 360 degrees per second around world up during the flight.
            currentShootingBlock.transform.Rotate(Vector3.up, 360f * Time.deltaTime);

            // Reaches full size halfway through the flight. At t = 0.25, the factor is 0.5 and the
            // scale is 0.65 with the default 0.3.
            float scale = Mathf.Clamp01(t * 2f);
            currentShootingBlock.transform.localScale = Vector3.one * Mathf.Lerp(selectionDisplayScale, 1f, scale);

            yield return null;
        }

        // Snaps to the exact end, since the last frame may overshoot or stop short.
        currentShootingBlock.transform.position = targetPosition;
        currentShootingBlock.transform.localScale = Vector3.one;

        // The copy is discarded and a separate real block takes its place.
        Destroy(currentShootingBlock);

        PlaceFinalBlock(targetPosition, hitNormal, blockPrefab);

        isShootingBlock = false;
    }

    private void PlaceFinalBlock(Vector3 position, Vector3 normal, GameObject blockPrefab)
    {
        // Checked again because the cell may have been filled, by a load or registration, during
        // the flight.
        if (placedBlocks.ContainsKey(position))
        {
            Debug.Log($"Cannot place block - position {position} already occupied!");
            return;
        }

        GameObject newBlock = Instantiate(blockPrefab, position, Quaternion.identity);
        // Starts at zero scale; AnimateBlockSpawn grows it to 1.
        newBlock.transform.localScale = Vector3.zero;
        if (playerBlocksParent != null)
        {
            newBlock.transform.parent = playerBlocksParent.transform;
        }

        Door door = newBlock.GetComponent<Door>();
        if (door != null)
        {
            // Doors are told they were placed. A missing collider becomes a thin slab one cell
            // wide, two tall and 0.1 deep instead of a cube.
            door.OnPlaced();

            if (newBlock.GetComponent<Collider>() == null)
            {
                BoxCollider collider = newBlock.AddComponent<BoxCollider>();
                collider.size = new Vector3(gridSize, gridSize * 2, 0.1f);
            }
        }
        else
        {
            if (newBlock.GetComponent<Collider>() == null)
            {
                BoxCollider collider = newBlock.AddComponent<BoxCollider>();
                collider.size = Vector3.one * gridSize;
            }
        }

        // Building in a cell where terrain was removed takes that cell off the broken list.
        brokenBlocks.Remove(position);

        placedBlocks.Add(position, new BlockInfo
        {
            gameObject = newBlock,
            prefab = blockPrefab,
            rotation = Quaternion.identity
        });

        PlayPlaceSound();
        StartCoroutine(AnimateBlockSpawn(newBlock));
        // Clears foliage overlapping the new cell.
        RemoveFoliageOnBlockPlacement(position);

        Debug.Log($"Placed player block at {position}");
    }

    private void RemoveBlock()
    {
        RaycastHit hit;
        Ray ray = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));

        if (Physics.Raycast(ray, out hit, maxPlacementDistance, placementLayerMask))
        {
            Vector3 hitPoint = hit.point;
            Vector3 hitNormal = hit.normal;

            // Steps half a cell into the surface to find the hit block's own cell. A hit at (0.2,
            // 0.5, 0.1) with normal up gives (0.2, 0, 0.1), which snaps to (0, 0, 0).
            Vector3 worldPosition = hitPoint - hitNormal * (gridSize / 2f);
            Vector3 gridPosition = GetGridPosition(worldPosition);

            GameObject hitObject = hit.collider.gameObject;
            
            Door door = hitObject.GetComponent<Door>();
            if (door != null)
            {
                // A door's slab collider spans two cells, so the hit-point cell may belong to its
                // other half. The door block itself, which carries Door, gives the key.
                hitObject = door.gameObject;
                gridPosition = GetGridPosition(hitObject.transform.position);
            }

            // Player blocks are looked up first; terrain is only tried when the cell holds no
            // player block.
            if (placedBlocks.ContainsKey(gridPosition))
            {
                GameObject blockToRemove = placedBlocks[gridPosition].gameObject;
                
                // The entry goes at once, so the cell can be built in again while the block is
                // still shrinking.
                placedBlocks.Remove(gridPosition);
                
                PlayDestroySound();
                RemoveFoliageOnBlockRemoval(gridPosition);
                StartCoroutine(AnimateBlockDestroy(blockToRemove));

                Debug.Log($"Removed player-placed block at {gridPosition}");
            }
            else if (IsTerrainGeneratedBlock(hitObject))
            {
                RemoveTerrainBlock(hitObject, gridPosition);
            }
        }
    }

    private void RotateBlock()
    {
        RaycastHit hit;
        Ray ray = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));

        if (Physics.Raycast(ray, out hit, maxPlacementDistance, placementLayerMask))
        {
            Vector3 hitPoint = hit.point;
            Vector3 hitNormal = hit.normal;

            Vector3 worldPosition = hitPoint - hitNormal * (gridSize / 2f);
            Vector3 gridPosition = GetGridPosition(worldPosition);

            // Only player-placed blocks can be turned.
            if (placedBlocks.ContainsKey(gridPosition))
            {
                BlockInfo blockInfo = placedBlocks[gridPosition];
                GameObject blockToRotate = blockInfo.gameObject;

                if (blockToRotate != null)
                {
                    StartCoroutine(RotateBlockAnimation(blockToRotate, gridPosition, blockInfo));
                }
            }
        }
    }

    private IEnumerator RotateBlockAnimation(GameObject block, Vector3 position, BlockInfo blockInfo)
    {
        isRotatingBlock = true;

        Quaternion startRotation = block.transform.rotation;
        // Adds 90 degrees of yaw, then keeps only yaw rounded to a multiple of 90, which drops
        // pitch and roll. A start of 89.7 gives 179.7, and 179.7 / 90 rounds to 2, so the target
        // is 180.
        Quaternion targetRotation = startRotation * Quaternion.Euler(0f, 90f, 0f);
        targetRotation = Quaternion.Euler(0, Mathf.Round(targetRotation.eulerAngles.y / 90f) * 90f, 0);

        float elapsedTime = 0f;

        PlayRotateSound();

        while (elapsedTime < rotationAnimationDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = elapsedTime / rotationAnimationDuration;
            float curveT = rotationCurve.Evaluate(t);

            block.transform.rotation = Quaternion.Slerp(startRotation, targetRotation, curveT);

            // Waits a frame and then checks, because the block may be destroyed during the wait.
            yield return null;

            // Stops if the block was removed while it turned, so its cell stays free and R works
            // again.
            if (block == null)
            {
                isRotatingBlock = false;
                yield break;
            }
        }

        // Snaps to the exact target after the timed slerp.
        block.transform.rotation = targetRotation;

        Door door = block.GetComponent<Door>();
        if (door != null)
        {
            // Doors get the final rotation after the turn ends.
            door.UpdateRotation(targetRotation);
        }

        // Stores the new rotation so saving writes it. blockInfo is the same instance as the
        // dictionary entry.
        blockInfo.rotation = targetRotation;
        placedBlocks[position] = blockInfo;

        isRotatingBlock = false;
        Debug.Log($"Rotated block at {position} to {targetRotation.eulerAngles}");
    }

    private bool IsTerrainGeneratedBlock(GameObject blockObject)
    {
        // A block counts as terrain if it sits under the terrain generator's transform or carries
        // the TerrainBlock tag.
        if (blockObject == null) return false;

        if (terrainGenerator != null)
        {
            if (blockObject.transform.IsChildOf(terrainGenerator.transform))
            {
                return true;
            }
        }

        if (blockObject.CompareTag("TerrainBlock"))
        {
            return true;
        }

        return false;
    }

    private void RemoveTerrainBlock(GameObject blockObject, Vector3 blockPosition)
    {
        if (blockObject == null) return;

        Debug.Log($"Removing terrain block at {blockPosition}: {blockObject.name}");

        // Terrain removals live only in brokenBlocks, never in placedBlocks.
        brokenBlocks.Add(blockPosition);

        PlayDestroySound();
        RemoveFoliageOnBlockRemoval(blockPosition);

        if (terrainGenerator != null)
        {
            terrainGenerator.RemoveFoliageAtPosition(blockPosition);
        }

        StartCoroutine(AnimateBlockDestroy(blockObject));

        Debug.Log($"Terrain block removed and tracked at {blockPosition}");
    }

    private void PlayPlaceSound()
    {
        if (placeSound != null && audioSource != null)
        {
            // PlayOneShot lets the sounds overlap, scaled by soundVolume.
            audioSource.PlayOneShot(placeSound, soundVolume);
        }
    }

    private void PlayDestroySound()
    {
        if (destroySound != null && audioSource != null)
        {
            audioSource.PlayOneShot(destroySound, soundVolume);
        }
    }

    private void PlayRotateSound()
    {
        if (rotateSound != null && audioSource != null)
        {
            audioSource.PlayOneShot(rotateSound, soundVolume);
        }
    }

    private IEnumerator AnimateBlockSpawn(GameObject block)
    {
        float elapsedTime = 0f;
        // Always grows to unit scale, whatever scale the prefab had.
        Vector3 originalScale = Vector3.one;

        while (elapsedTime < spawnAnimationDuration)
        {
            // t is computed before elapsed time grows, so the first frame shows zero scale.
            float t = elapsedTime / spawnAnimationDuration;
            block.transform.localScale = Vector3.Lerp(Vector3.zero, originalScale, t);
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        block.transform.localScale = originalScale;
    }

    private IEnumerator AnimateBlockDestroy(GameObject block)
    {
        float elapsedTime = 0f;
        // Shrinks from the current scale, whatever it is.
        Vector3 originalScale = block.transform.localScale;
        // The cell is taken before shrinking, from the block's position.
        Vector3 blockPosition = GetGridPosition(block.transform.position);

        while (elapsedTime < spawnAnimationDuration)
        {
            // Stops early if the block was destroyed elsewhere, for example by ClearAllBlocks.
            if (block == null)
                yield break;

            float t = elapsedTime / spawnAnimationDuration;
            block.transform.localScale = Vector3.Lerp(originalScale, Vector3.zero, t);
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Drops the entry only if it still points to this block, so a new block placed in the cell
        // during the shrink keeps its entry.
        if (placedBlocks.ContainsKey(blockPosition) && placedBlocks[blockPosition].gameObject == block)
        {
            placedBlocks.Remove(blockPosition);
        }
        
        if (block != null)
        {
            Destroy(block);
        }
    }

    private void RemoveFoliageOnBlockPlacement(Vector3 position)
    {
        // A sphere of half a cell around the cell centre. Every collider tagged Foliage inside it
        // is destroyed.
        Collider[] nearbyColliders = Physics.OverlapSphere(position, gridSize * 0.5f);
        foreach (Collider col in nearbyColliders)
        {
            if (col.CompareTag("Foliage"))
            {
                Destroy(col.gameObject);
            }
        }

        if (terrainGenerator != null)
        {
            // Also lets the terrain generator handle foliage at this cell.
            terrainGenerator.CheckFoliageRemoval(position);
        }
    }

    private void RemoveFoliageOnBlockRemoval(Vector3 position)
    {
        Collider[] nearbyColliders = Physics.OverlapSphere(position, gridSize * 0.5f);
        foreach (Collider col in nearbyColliders)
        {
            if (col.CompareTag("Foliage"))
            {
                Destroy(col.gameObject);
            }
        }

        if (terrainGenerator != null)
        {
            terrainGenerator.RemoveFoliageAtPosition(position);
        }
    }

    private Vector3 GetGridPosition(Vector3 worldPosition)
    {
        // Rounds each axis to the nearest multiple of gridSize. With gridSize 0.5, x = 1.3 gives
        // 2.6, which rounds to 3, so x becomes 1.5. Mathf.Round sends exact halves to the even
        // integer, so 2.5 gives 2.
        return new Vector3(
            Mathf.Round(worldPosition.x / gridSize) * gridSize,
            Mathf.Round(worldPosition.y / gridSize) * gridSize,
            Mathf.Round(worldPosition.z / gridSize) * gridSize
        );
    }

    /// <summary>
    /// Adds a block not made by this class. Cells already in the dictionary are left unchanged.
    /// Such a block is not under playerBlocksParent, so it is not saved or cleared by the methods
    /// below.
    /// </summary>
    public void RegisterBlock(Vector3 position, GameObject block)
    {
        Vector3 gridPosition = GetGridPosition(position);
        if (!placedBlocks.ContainsKey(gridPosition))
        {
            GameObject prefabFound = DeterminePrefabType(block);
            placedBlocks.Add(gridPosition, new BlockInfo
            {
                gameObject = block,
                prefab = prefabFound,
                rotation = block.transform.rotation
            });
        }
    }

    private GameObject DeterminePrefabType(GameObject block)
    {
        // Case-insensitive substring match, where the first blockItems entry whose prefab name is
        // contained wins. "Stone(Clone)" matches a prefab named "Stone". Otherwise it falls back
        // to the first available prefab.
        string blockName = block.name.ToLower();

        foreach (var blockItem in blockItems)
        {
            if (blockItem.blockPrefab != null && blockName.Contains(blockItem.blockPrefab.name.ToLower()))
            {
                return blockItem.blockPrefab;
            }
        }

        if (availableBlocks.Count > 0)
            return availableBlocks[0];

        return null;
    }

    /// <summary>
    /// Writes only live blocks under the player root, using the dictionary key as position.
    /// Registered blocks are skipped.
    /// </summary>
    public List<BlockData> GetAllPlacedBlocks()
    {
        List<BlockData> blocks = new List<BlockData>();
        List<Vector3> toRemove = new List<Vector3>();

        foreach (var kvp in placedBlocks)
        {
            if (kvp.Value.gameObject != null)
            {
                if (playerBlocksParent != null && kvp.Value.gameObject.transform.parent == playerBlocksParent.transform)
                {
                    blocks.Add(new BlockData
                    {
                        positionX = kvp.Key.x,
                        positionY = kvp.Key.y,
                        positionZ = kvp.Key.z,
                        blockType = GetBlockTypeFromPrefab(kvp.Value.prefab),
                        rotation = new BlockRotationData(kvp.Value.rotation)
                    });
                }
            }
            else
            {
                // Entries whose object was destroyed are pruned after the loop, since the
                // dictionary cannot change while it is being enumerated.
                toRemove.Add(kvp.Key);
            }
        }

        foreach (var key in toRemove)
        {
            placedBlocks.Remove(key);
        }

        Debug.Log($"Collected {blocks.Count} PLAYER-PLACED blocks for saving");
        return blocks;
    }

    public List<Vector3> GetBrokenBlocks()
    {
        List<Vector3> brokenList = new List<Vector3>(brokenBlocks);
        Debug.Log($"Collected {brokenList.Count} broken blocks for saving");
        return brokenList;
    }

    public void LoadPlacedBlocks(List<BlockData> blocks)
    {
        Debug.Log($"[LOAD] Loading {blocks.Count} player-placed blocks");

        // Current player blocks are destroyed before loading. Entries with destroyed objects are
        // left in place here.
        List<Vector3> toRemove = new List<Vector3>();
        foreach (var kvp in placedBlocks)
        {
            if (kvp.Value.gameObject != null && playerBlocksParent != null && kvp.Value.gameObject.transform.parent == playerBlocksParent.transform)
            {
                Destroy(kvp.Value.gameObject);
                toRemove.Add(kvp.Key);
            }
        }

        foreach (var key in toRemove)
        {
            placedBlocks.Remove(key);
        }

        foreach (var blockData in blocks)
        {
            // An unknown type falls back to the first available prefab. A block is skipped only
            // when availableBlocks is empty.
            GameObject prefab = GetPrefabByType(blockData.blockType);

            if (prefab != null)
            {
                Vector3 pos = new Vector3(blockData.positionX, blockData.positionY, blockData.positionZ);
                // A missing rotation loads as identity.
                Quaternion rot = blockData.rotation?.ToQuaternion() ?? Quaternion.identity;

                GameObject block = Instantiate(prefab, pos, rot);
                if (playerBlocksParent != null)
                {
                    block.transform.parent = playerBlocksParent.transform;
                }

                // A missing collider is always a gridSize cube here, doors included. There is no
                // spawn animation and no OnPlaced call.
                if (block.GetComponent<Collider>() == null)
                {
                    BoxCollider collider = block.AddComponent<BoxCollider>();
                    collider.size = Vector3.one * gridSize;
                }

                // The indexer overwrites, so for duplicate saved positions the last one wins.
                placedBlocks[pos] = new BlockInfo
                {
                    gameObject = block,
                    prefab = prefab,
                    rotation = rot
                };
            }
        }

        Debug.Log($"[LOAD] Loaded {blocks.Count} player-placed blocks");
    }

    public void ClearAllBlocks()
    {
        Debug.Log("[CLEAR] Clearing all player-placed blocks (preserving terrain)");

        List<Vector3> toRemove = new List<Vector3>();
        // Player blocks are destroyed and dead entries are dropped. Registered blocks stay.
        foreach (var kvp in placedBlocks)
        {
            if (kvp.Value.gameObject != null)
            {
                if (playerBlocksParent != null && kvp.Value.gameObject.transform.parent == playerBlocksParent.transform)
                {
                    Destroy(kvp.Value.gameObject);
                    toRemove.Add(kvp.Key);
                }
            }
            else
            {
                toRemove.Add(kvp.Key);
            }
        }

        foreach (var key in toRemove)
        {
            placedBlocks.Remove(key);
        }

        // Broken terrain cells are forgotten too.
        brokenBlocks.Clear();

        Debug.Log($"[CLEAR] Cleared {toRemove.Count} player-placed blocks. Terrain preserved.");
        
        if (playerBlocksParent != null)
        {
            // DestroyImmediate removes each child at once, so childCount falls and the loop ends.
            // Destroy is deferred, so the count would not drop and the loop would never end. This
            // also clears children that had no dictionary entry.
            while (playerBlocksParent.transform.childCount > 0)
            {
                DestroyImmediate(playerBlocksParent.transform.GetChild(0).gameObject);
            }
        }
    }

    public void LoadBrokenBlocks(List<Vector3> brokenBlocksList)
    {
        Debug.Log($"[LOAD] Loading {brokenBlocksList.Count} broken blocks");
        // Replaces the set; duplicate positions in the list become one entry.
        brokenBlocks.Clear();
        
        foreach (var block in brokenBlocksList)
        {
            // A set, so duplicate positions in the list collapse into one entry.
            brokenBlocks.Add(block);
        }
        
        Debug.Log($"[LOAD] Stored {brokenBlocks.Count} broken blocks");
    }

    private string GetBlockTypeFromPrefab(GameObject prefab)
    {
        if (prefab == null) return "Unknown";
        // The saved type is the prefab's name, which GetPrefabByType matches exactly on load.
        return prefab.name;
    }

    private GameObject GetPrefabByType(string blockType)
    {
        foreach (var blockItem in blockItems)
        {
            if (blockItem.blockPrefab != null && blockItem.blockPrefab.name == blockType)
            {
                return blockItem.blockPrefab;
            }
        }

        return availableBlocks.Count > 0 ? availableBlocks[0] : null;
    }

    /// <summary>
    /// Appends to both lists without checking for duplicates. A prefab added twice appears twice in
    /// the scroll cycle.
    /// </summary>
    public void AddNewBlock(GameObject blockPrefab, Button selectButton)
    {
        var newBlockItem = new BlockItem
        {
            blockPrefab = blockPrefab,
            selectButton = selectButton
        };

        blockItems.Add(newBlockItem);
        availableBlocks.Add(blockPrefab);

        if (selectButton != null)
        {
            selectButton.onClick.RemoveAllListeners();
            selectButton.onClick.AddListener(() => SelectBlockByPrefab(blockPrefab));
            
            var buttonText = selectButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                buttonText.text = GetBlockName(blockPrefab);
            }
        }

        Debug.Log($"Added new block: {blockPrefab.name}");
    }

    private void OnDestroy()
    {
        // The root survives scene changes unless the active scene at destruction is the main menu.
        Scene currentScene = SceneManager.GetActiveScene();
        if (playerBlocksParent != null && currentScene.name == "MainMenu")
        {
            Destroy(playerBlocksParent);
        }
    }
}
