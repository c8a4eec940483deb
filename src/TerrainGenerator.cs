/*
 * Builds a floating block island under this object from a seed. A random 2D land mask is shaped by
 * cellular-automaton smoothing and a circular cut. Per-cell height maps then turn each land cell
 * into a grass, dirt and rock column with Perlin-noise caves, plus an optional rock underside. A
 * sand rim, trees and grass foliage follow. Generation runs in a fixed order over shared state
 * (map, its size, randomGen, currentSeed, blockPositions, blockTypeMap, foliageObjects), and each
 * later step reads what earlier steps recorded. When it finishes, it notifies an NPCSpawner and
 * moves the player onto the island; ClearTerrain wipes the children and lookups before each
 * rebuild.
 */
using UnityEngine;
using System.Collections.Generic;

public class TerrainGenerator : MonoBehaviour
{
    [Header("Sky Island Settings")]
    [SerializeField] private float islandAltitude = 20f;
    [SerializeField] private bool generateBottomPeak = true;
    [SerializeField] private float bottomPeakHeight = 8f;
    /// <summary>
    /// In code this multiplies each column's bottom depth in GenerateBottomHeightMap, alongside
    /// bottomPeakHeight.
    /// </summary>
    [SerializeField] private float bottomPeakScale = 0.8f; // How wide the peak is compared to top
    
    [Header("Terrain Settings")]
    [SerializeField] private GameObject grassBlockPrefab;
    [SerializeField] private GameObject dirtBlockPrefab;
    [SerializeField] private GameObject rockBlockPrefab;
    [SerializeField] private GameObject sandBlockPrefab;
    /// <summary>
    /// World radius, converted to cells by dividing by gridSize; with 15 and a grid size of 1 the
    /// map is 31 by 31 cells.
    /// </summary>
    [SerializeField] private float radius = 15f;
    [SerializeField] private float gridSize = 1f;
    [SerializeField] private Vector3 centerPosition = Vector3.zero;
    [SerializeField] public bool generateOnStart = true;
    
    [Header("Seed Settings")]
    [SerializeField] private bool useCustomSeed = false;
    [SerializeField] private int seed = 12345;
    /// <summary>
    /// The seed actually in use. It seeds randomGen and also offsets every Perlin lookup (heights,
    /// caves, dirt patches, trees, foliage), so one value reproduces the whole island.
    /// </summary>
    public int currentSeed { get; set; }

    [Header("Cellular Automata Settings")]
    [SerializeField, Range(0f, 1f)] private float fillProbability = 0.45f;
    [SerializeField] private int smoothingIterations = 4;
    /// <summary>
    /// An empty cell becomes land only when more than this many of its 8 neighbours are land.
    /// </summary>
    [SerializeField, Range(0, 8)] private int birthLimit = 4;
    /// <summary>
    /// A land cell turns empty when fewer than this many of its 8 neighbours are land.
    /// </summary>
    [SerializeField, Range(0, 8)] private int deathLimit = 3;
    
    [Header("Height/Mountain Settings")]
    [SerializeField] private int maxHeight = 5;
    [SerializeField, Range(0f, 1f)] private float heightNoiseScale = 0.2f;
    [SerializeField] private float heightMultiplier = 1.5f;
    [SerializeField] private int heightSmoothingPasses = 2;
    
    [Header("Sand/Beach Settings")]
    [SerializeField] private bool generateSandBorder = true;
    [SerializeField] private float sandBorderWidth = 3f;
    [SerializeField] private int sandLayers = 2;
    
    [Header("Cave Generation")]
    [SerializeField] private bool generateCaves = true;
    /// <summary>
    /// A block is carved out when the average of the three noise samples in IsCaveAt exceeds this.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float caveThreshold = 0.5f;
    [SerializeField] private float caveNoiseScale = 0.15f;
    [SerializeField] private int minCaveHeight = 1;
    [SerializeField] private int maxCaveHeight = 4;

    [Header("Dirt Layer Settings")]
    [SerializeField, Range(1, 5)] private int dirtLayerDepth = 2;
    [SerializeField, Range(0f, 1f)] private float dirtPatchProbability = 0.15f;
    [SerializeField] private float dirtPatchNoiseScale = 0.3f;

    [Header("Tree Generation")]
    [SerializeField] private bool generateTrees = true;
    [SerializeField] private GameObject treeTrunkPrefab;
    [SerializeField] private GameObject treeLeavesPrefab;
    [SerializeField, Range(0f, 1f)] private float treeDensity = 0.1f;
    [SerializeField] private int minTreeHeight = 4;
    [SerializeField] private int maxTreeHeight = 7;
    /// <summary>
    /// Trunk layer at which leaves begin; it is clamped to one below the trunk height.
    /// </summary>
    [SerializeField] private int leavesStartHeight = 3;
    [SerializeField, Range(0f, 1f)] private float leafDensity = 0.7f;
    /// <summary>
    /// Half-width of each square leaf layer, with corners cut; the top layer uses one less, but
    /// never less than 1.
    /// </summary>
    [SerializeField] private int leafRadius = 2;
    [SerializeField] private float treeNoiseScale = 0.2f;

    [Header("Grass Foliage Settings")]
    [SerializeField] private bool generateGrassFoliage = true;
    [SerializeField] private List<GameObject> grassFoliagePrefabs = new List<GameObject>();
    [SerializeField, Range(0f, 1f)] private float grassFoliageDensity = 0.3f;

    [Header("Optimization")]
    [SerializeField] private bool hideInternalBlocks = true;
    [Header("Optional - Link to Block Placer")]
    [SerializeField] private BlockPlacer blockPlacer; // Optional: link to BlockPlacer for compatibility
    
    /// <summary>
    /// Land mask indexed [x, z]: 1 is land and 0 is empty. Every later pass iterates over it.
    /// </summary>
    private int[,] map;
    private int mapWidth;
    private int mapHeight;
    /// <summary>
    /// Grid-snapped positions of every logical block, including hidden ones, cave-free terrain,
    /// bottom peak, sand, trunks and leaves. It drives exposure checks, highest-block searches and
    /// overlap tests.
    /// </summary>
    private HashSet<Vector3> blockPositions = new HashSet<Vector3>();
    /// <summary>
    /// Foliage objects keyed by the grid position of the grass block they stand on, not by their
    /// own position.
    /// </summary>
    private Dictionary<Vector3, GameObject> foliageObjects = new Dictionary<Vector3, GameObject>();
    /// <summary>
    /// A single random stream shared by foliage choice, tree heights and leaf placement, so their
    /// order of use affects the result for a given seed.
    /// </summary>
    private System.Random randomGen;
    
    private void Start()
    {
        if (generateOnStart)
        {
            GenerateTerrain();
        }
    }
    
    /// <summary>
    /// Full rebuild. If the rock, grass or dirt prefab is missing, it logs an error and returns
    /// before clearing, so any existing island stays.
    /// </summary>
    [ContextMenu("Generate Terrain")]
    public void GenerateTerrain()
    {
        // Validate prefabs
        if (rockBlockPrefab == null || grassBlockPrefab == null || dirtBlockPrefab == null)
        {
            Debug.LogError("Required block prefabs not assigned!");
            return;
        }

        // Clear previous terrain
        ClearTerrain();
        
        // Set up random generator
        InitializeRandomGenerator();
        
        Debug.Log($"Generating sky island with seed: {currentSeed}");
        
        // Calculate map dimensions
        int blocksPerRadius = Mathf.CeilToInt(radius / gridSize);
        // The width is always odd, so there is a middle cell; a radius of 15.5 with grid size 1
        // gives ceil 16, so 33 cells.
        mapWidth = blocksPerRadius * 2 + 1;
        mapHeight = blocksPerRadius * 2 + 1;
        
        // A new array each run, so no land from a previous island carries over.
        map = new int[mapWidth, mapHeight];
        
        // Generate the island shape
        InitializeMap();
        // Smoothing runs before the circular mask. GetNeighborCount treats off-map cells as land,
        // which thickens the edges, and the mask then trims them.
        for (int i = 0; i < smoothingIterations; i++)
        {
            SmoothMap();
        }
        // The mask must run before heights and blocks, since all later passes only look at cells
        // still marked 1.
        ApplyCircularMask();
        
        // Build the 3D layered island
        GenerateSkyIslandBlocks();
        
        // Add beaches
        if (generateSandBorder && sandBlockPrefab != null)
        {
            // Sand runs after the terrain blocks because it reads blockPositions for exposure. It
            // only fills empty map cells, so it never changes the column tops that trees and
            // foliage look at.
            GenerateSandBorder();
        }
        
        // Add trees
        if (generateTrees && treeTrunkPrefab != null && treeLeavesPrefab != null)
        {
            // Trees run before foliage. Trunk and leaf cells then become the highest recorded
            // block in their columns, and since those cells are not grass, no foliage grows under
            // or inside a tree.
            GenerateTrees();
        }
        
        // Add grass foliage
        if (generateGrassFoliage && grassFoliagePrefabs.Count > 0)
        {
            GenerateGrassFoliage();
        }
        
        Debug.Log($"Sky island generated! Seed: {currentSeed}, Children: {transform.childCount}");
        
        // Notify NPCs that terrain is ready
        NotifyNPCSpawning();
        
        // Teleport player to island after generation
        TeleportPlayerToIsland();
    }

    /// <summary>
    /// A custom seed reproduces the same island. Otherwise UnityEngine.Random picks a six-digit
    /// seed (upper bound exclusive), and that seed is stored in currentSeed so it can be saved and
    /// reused.
    /// </summary>
    private void InitializeRandomGenerator()
    {
        if (useCustomSeed)
        {
            randomGen = new System.Random(seed);
            currentSeed = seed;
        }
        else
        {
            int randomSeed = Random.Range(100000, 999999);
            randomGen = new System.Random(randomSeed);
            currentSeed = randomSeed;
        }
    }
    
    /// <summary>
    /// Runs the same pipeline as GenerateTerrain with a given seed, but does not check the block
    /// prefabs and does not call InitializeRandomGenerator. Setting useCustomSeed here makes later
    /// GenerateTerrain calls reuse this seed.
    /// </summary>
    public void ForceGenerateTerrain(int seed)
    {
        Debug.Log($"FORCE GENERATING SKY ISLAND with seed: {seed}");
        
        // Clear previous terrain
        ClearTerrain();
        
        // Force use this specific seed
        useCustomSeed = true;
        // The parameter shadows the field, so this. is needed to store it.
        this.seed = seed;
        currentSeed = seed;
        
        // Set up random generator with forced seed
        randomGen = new System.Random(seed);
        
        // Calculate map dimensions
        int blocksPerRadius = Mathf.CeilToInt(radius / gridSize);
        mapWidth = blocksPerRadius * 2 + 1;
        mapHeight = blocksPerRadius * 2 + 1;
        
        map = new int[mapWidth, mapHeight];
        
        // Generate the island shape
        InitializeMap();
        for (int i = 0; i < smoothingIterations; i++)
        {
            SmoothMap();
        }
        ApplyCircularMask();
        
        // Build the 3D layered island
        GenerateSkyIslandBlocks();
        
        // Add beaches
        if (generateSandBorder && sandBlockPrefab != null)
        {
            GenerateSandBorder();
        }
        
        // Add trees
        if (generateTrees && treeTrunkPrefab != null && treeLeavesPrefab != null)
        {
            GenerateTrees();
        }
        
        // Add grass foliage
        if (generateGrassFoliage && grassFoliagePrefabs.Count > 0)
        {
            GenerateGrassFoliage();
        }
        
        Debug.Log($"FORCE GENERATED sky island with seed: {seed} - {transform.childCount} children created");
        
        // Notify NPCs that terrain is ready
        NotifyNPCSpawning();
        
        // Teleport player to island after generation
        TeleportPlayerToIsland();
    }
    
    /// <summary>
    /// Stores the seed and switches to custom seeding, then calls GenerateTerrain. That call clears
    /// again and, because useCustomSeed is now true, builds a new System.Random from the same seed,
    /// so the island matches ForceGenerateTerrain with that seed.
    /// </summary>
    public void GenerateTerrainWithSeed(int newSeed)
    {
        Debug.Log($"GenerateTerrainWithSeed called with seed: {newSeed}");
        ClearTerrain();
        useCustomSeed = true;
        seed = newSeed;
        currentSeed = newSeed;
        randomGen = new System.Random(newSeed);
        // GenerateTerrain notifies the NPCs and teleports the player itself.
        GenerateTerrain();
        
        Debug.Log($"Sky island generated with seed: {currentSeed} - {transform.childCount} children");
    }

    /// <summary>
    /// Fills the mask randomly, thinning toward the rim: probability = fillProbability × (1 − 0.7 ×
    /// distance / half-width). With 0.45 at half the radius this is 0.45 × 0.65 ≈ 0.29; at the rim
    /// it is 0.135; in far corners it is near zero.
    /// </summary>
    private void InitializeMap()
    {
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                // The center is (mapWidth/2f, mapHeight/2f), e.g. (15.5, 15.5) for 31 cells, half
                // a cell off the integer cell that block placement puts at centerPosition.
                Vector2 center = new Vector2(mapWidth / 2f, mapHeight / 2f);
                float distanceFromCenter = Vector2.Distance(new Vector2(x, y), center);
                float normalizedDistance = distanceFromCenter / (mapWidth / 2f);
                float probability = fillProbability * (1f - normalizedDistance * 0.7f);
                // One NextDouble per cell in fixed x-then-z order, so the same seed always yields
                // the same starting mask.
                map[x, y] = randomGen.NextDouble() < probability ? 1 : 0;
            }
        }
    }

    /// <summary>
    /// Writes into a separate array so every cell is judged on the previous generation; updating
    /// map in place would let already-changed cells skew their neighbours' counts.
    /// </summary>
    private void SmoothMap()
    {
        int[,] newMap = new int[mapWidth, mapHeight];
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                int neighborCount = GetNeighborCount(x, y);
                
                if (map[x, y] == 1)
                {
                    // With deathLimit 3, a land cell with 2 land neighbours dies, and one with 3
                    // survives.
                    newMap[x, y] = neighborCount < deathLimit ? 0 : 1;
                }
                else
                {
                    // With birthLimit 4, an empty cell needs 5 or more land neighbours to become
                    // land; exactly 4 leaves it empty.
                    newMap[x, y] = neighborCount > birthLimit ? 1 : 0;
                }
            }
        }
        
        map = newMap;
    }
    
    /// <summary>
    /// Counts land among the 8 surrounding cells; the cell itself is excluded.
    /// </summary>
    private int GetNeighborCount(int x, int y)
    {
        int count = 0;
        
        for (int neighborX = x - 1; neighborX <= x + 1; neighborX++)
        {
            for (int neighborY = y - 1; neighborY <= y + 1; neighborY++)
            {
                if (neighborX != x || neighborY != y)
                {
                    if (neighborX >= 0 && neighborX < mapWidth && neighborY >= 0 && neighborY < mapHeight)
                    {
                        count += map[neighborX, neighborY];
                    }
                    else
                    {
                        // Off-map neighbours count as land, so a corner cell already has 5 of its
                        // 8 neighbours counted.
                        count++;
                    }
                }
            }
        }
        
        return count;
    }

    /// <summary>
    /// Clears every cell farther than 0.9 of the half-width from the center; for 31 cells that is
    /// beyond 13.95 cells from (15.5, 15.5). This gives the island a round outline whatever the
    /// automaton produced.
    /// </summary>
    private void ApplyCircularMask()
    {
        Vector2 center = new Vector2(mapWidth / 2f, mapHeight / 2f);
        float maxRadius = mapWidth / 2f;
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (Vector2.Distance(new Vector2(x, y), center) > maxRadius * 0.9f)
                {
                    map[x, y] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Works in two passes over the mask. The first pass records every block position and its
    /// prefab, and sets cave cells aside. The second pass instantiates, because exposure can only
    /// be judged once all neighbours are known. Cave cells are never recorded, so blocks beside
    /// them count as exposed and are shown.
    /// </summary>
    private void GenerateSkyIslandBlocks()
    {
        blockPositions.Clear();
        blockTypeMap.Clear();
        
        // Generate height maps for terrain variation
        float[,] heightMap = GenerateHeightMap();
        // The bottom map is built only when the peak is enabled; later code checks for null before
        // reading it.
        float[,] bottomHeightMap = generateBottomPeak ? GenerateBottomHeightMap() : null;
        
        // First pass: Generate terrain and caves
        HashSet<Vector3> caveBlocks = new HashSet<Vector3>();
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    // Integer division puts cell 15 of 31 exactly at centerPosition.x, so x = 0
                    // lands 15 grid steps to the negative side. The second pass must use the same
                    // formula so its positions match the recorded keys.
                    float worldX = (x - mapWidth / 2) * gridSize + centerPosition.x;
                    float worldZ = (y - mapHeight / 2) * gridSize + centerPosition.z;
                    
                    // Each column holds terrainHeight + 1 blocks (offsets 0 to terrainHeight), so
                    // even a height of 0 gives a single block.
                    int terrainHeight = Mathf.RoundToInt(heightMap[x, y]);
                    
                    // Create main island from top surface down
                    for (int y_offset = 0; y_offset <= terrainHeight; y_offset++)
                    {
                        Vector3 blockPos = new Vector3(
                            worldX,
                            islandAltitude + (y_offset * gridSize),
                            worldZ
                        );
                        
                        // Snapping makes positions built in different passes compare equal as
                        // dictionary and set keys.
                        blockPos = GetGridPosition(blockPos);
                        bool isCave = false;
                        // Caves are only cut strictly below the top block, so the surface stays
                        // intact, and only between minCaveHeight and maxCaveHeight; with
                        // minCaveHeight 1 the base layer is never carved.
                        if (generateCaves && y_offset < terrainHeight && 
                            y_offset >= minCaveHeight && y_offset <= maxCaveHeight)
                        {
                            isCave = IsCaveAt(blockPos);
                        }
                        
                        if (isCave)
                        {
                            // Mark for later - need surrounding context
                            caveBlocks.Add(blockPos);
                        }
                        else
                        {
                            blockPositions.Add(blockPos);
                            // Arguments are map x, map z, layer offset and column height, matching
                            // GetBlockTypeForLayer's order.
                            GameObject blockToPlace = GetBlockTypeForLayer(x, y, y_offset, terrainHeight);
                            blockTypeMap[blockPos] = blockToPlace;
                        }
                    }
                    
                    // Create bottom peak if enabled
                    if (generateBottomPeak && bottomHeightMap != null)
                    {
                        // The loop starts at 1 so the underside never duplicates the offset-0 base
                        // block of the top column.
                        int bottomHeight = Mathf.RoundToInt(bottomHeightMap[x, y]);
                        for (int y_offset = 1; y_offset <= bottomHeight; y_offset++)
                        {
                            Vector3 blockPos = new Vector3(
                                worldX,
                                islandAltitude - (y_offset * gridSize),
                                worldZ
                            );
                            
                            blockPos = GetGridPosition(blockPos);
                            blockPositions.Add(blockPos);
                            // Underside blocks are always rock, whatever the column's surface
                            // type.
                            blockTypeMap[blockPos] = rockBlockPrefab;
                        }
                    }
                }
            }
        }
        
        // Second pass: Instantiate blocks with proper exposure checking
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    float worldX = (x - mapWidth / 2) * gridSize + centerPosition.x;
                    float worldZ = (y - mapHeight / 2) * gridSize + centerPosition.z;
                    
                    int terrainHeight = Mathf.RoundToInt(heightMap[x, y]);
                    // Recomputed from the same maps as in the first pass, so both passes visit
                    // identical positions.
                    int bottomHeight = generateBottomPeak && bottomHeightMap != null ? 
                        Mathf.RoundToInt(bottomHeightMap[x, y]) : 0;
                    
                    // Instantiate main terrain blocks
                    for (int y_offset = 0; y_offset <= terrainHeight; y_offset++)
                    {
                        Vector3 blockPos = new Vector3(
                            worldX,
                            islandAltitude + (y_offset * gridSize),
                            worldZ
                        );
                        blockPos = GetGridPosition(blockPos);
                        
                        // Carved cells get no object; they were never added to blockPositions or
                        // blockTypeMap.
                        if (!caveBlocks.Contains(blockPos))
                        {
                            // Check if block is exposed before instantiating
                            bool shouldInstantiate = true;
                            if (hideInternalBlocks)
                            {
                                shouldInstantiate = IsBlockExposedToAir(blockPos);
                            }
                            
                            // Only positions given a prefab in the first pass are instantiated.
                            if (shouldInstantiate && blockTypeMap.ContainsKey(blockPos))
                            {
                                GameObject block = Instantiate(blockTypeMap[blockPos], blockPos, Quaternion.identity);
                                // Unity requires this tag to exist in the project's tag list, or
                                // assigning it throws.
                                block.tag = "TerrainBlock"; // Tag for block detection
                                
                                // Ensure collider exists
                                if (block.GetComponent<Collider>() == null)
                                {
                                    // A box matching one grid cell is added only if the prefab has
                                    // no collider of its own, so placement checks and physics find
                                    // the block.
                                    BoxCollider col = block.AddComponent<BoxCollider>();
                                    col.size = Vector3.one * gridSize;
                                }
                                
                                // Parenting lets ClearTerrain find and destroy every generated
                                // object through this transform.
                                block.transform.parent = transform;
                                
                                // Register with BlockPlacer if linked
                                if (blockPlacer != null)
                                {
                                    // Hands the position and object to the linked BlockPlacer, if
                                    // any.
                                    blockPlacer.RegisterBlock(blockPos, block);
                                }
                            }
                        }
                    }
                    
                    // Instantiate bottom peak blocks
                    if (generateBottomPeak)
                    {
                        // Same exposure and registration rules as the top column, applied to the
                        // underside.
                        for (int y_offset = 1; y_offset <= bottomHeight; y_offset++)
                        {
                            Vector3 blockPos = new Vector3(
                                worldX,
                                islandAltitude - (y_offset * gridSize),
                                worldZ
                            );
                            blockPos = GetGridPosition(blockPos);
                            
                            bool shouldInstantiate = true;
                            if (hideInternalBlocks)
                            {
                                shouldInstantiate = IsBlockExposedToAir(blockPos);
                            }
                            
                            if (shouldInstantiate && blockTypeMap.ContainsKey(blockPos))
                            {
                                GameObject block = Instantiate(blockTypeMap[blockPos], blockPos, Quaternion.identity);
                                block.tag = "TerrainBlock";
                                
                                if (block.GetComponent<Collider>() == null)
                                {
                                    BoxCollider col = block.AddComponent<BoxCollider>();
                                    col.size = Vector3.one * gridSize;
                                }
                                
                                block.transform.parent = transform;
                                if (blockPlacer != null)
                                {
                                    blockPlacer.RegisterBlock(blockPos, block);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Generate grass foliage on top of grass blocks
    /// </summary>
    private void GenerateGrassFoliage()
    {
        // The noise offset follows the seed in use, custom or random, so the same seed gives the
        // same foliage.
        float offset = currentSeed * 0.1f;
        
        // Scatters foliage where fixed-scale (0.3) Perlin noise falls below grassFoliageDensity.
        // The column's highest recorded block must be grass, and the cell above it must be free of
        // blocks and of other foliage.
        for (int x = 0; x < mapWidth; x++)
        {
            for (int z = 0; z < mapHeight; z++)
            {
                if (map[x, z] == 1)
                {
                    // The noise scale is fixed here and not tied to treeNoiseScale, so foliage and
                    // trees sample the shared offset at different frequencies.
                    float foliagePlacement = Mathf.PerlinNoise(x * 0.3f + offset, z * 0.3f + offset);
                    
                    if (foliagePlacement < grassFoliageDensity)
                    {
                        float worldX = (x - mapWidth / 2) * gridSize + centerPosition.x;
                        float worldZ = (z - mapHeight / 2) * gridSize + centerPosition.z;
                        
                        // A linear scan over every recorded block. After GenerateTrees, this can
                        // return a trunk or leaf, and such columns then fail the grass test.
                        float highestY = FindHighestYAtPosition(worldX, worldZ);
                        
                        // Dirt-patch tops, trunks and leaves are not grass in blockTypeMap, so
                        // they get no foliage.
                        if (IsGrassBlockAt(worldX, highestY, worldZ))
                        {
                            Vector3 foliagePosition = new Vector3(worldX, highestY + gridSize, worldZ);
                            foliagePosition = GetGridPosition(foliagePosition);
                            
                            if (!blockPositions.Contains(foliagePosition) && 
                                !IsPositionOccupiedByFoliage(foliagePosition))
                            {
                                // The grass block's position, not the foliage's, becomes the
                                // dictionary key.
                                GenerateFoliageAtPosition(foliagePosition, new Vector3(worldX, highestY, worldZ));
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Picks a prefab, random yaw and a scale between 0.8 and 1.2 from randomGen. A null list entry
    /// returns after one draw, which still advances the shared stream.
    /// </summary>
    private void GenerateFoliageAtPosition(Vector3 foliagePosition, Vector3 parentBlockPosition)
    {
        if (grassFoliagePrefabs.Count == 0) return;
        
        int randomIndex = randomGen.Next(0, grassFoliagePrefabs.Count);
        GameObject selectedFoliage = grassFoliagePrefabs[randomIndex];
        
        if (selectedFoliage == null) return;
        
        GameObject foliageObject = Instantiate(selectedFoliage, foliagePosition, Quaternion.identity);
        
        // Random rotation
        float randomRotation = (float)randomGen.NextDouble() * 360f;
        foliageObject.transform.Rotate(0, randomRotation, 0);
        
        // Random scale
        float randomScale = 0.8f + (float)randomGen.NextDouble() * 0.4f;
        // Assigning transform.parent keeps the world transform, so this random value stays the
        // world scale regardless of this object's scale.
        foliageObject.transform.localScale = Vector3.one * randomScale;
        
        foliageObject.transform.parent = transform;
        
        foliageObjects[parentBlockPosition] = foliageObject;
    }
    
    /// <summary>
    /// A linear scan comparing each live foliage object's snapped position with the given one.
    /// </summary>
    private bool IsPositionOccupiedByFoliage(Vector3 position)
    {
        foreach (var foliage in foliageObjects.Values)
        {
            if (foliage != null && GetGridPosition(foliage.transform.position) == position)
            {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Takes a grass block's position. It destroys the foliage keyed there, then also removes any
    /// other entry whose object sits one cell above that block, whatever key it is stored under.
    /// </summary>
    public void RemoveFoliageAtPosition(Vector3 blockPosition)
    {
        Vector3 gridPos = GetGridPosition(blockPosition);
        
        if (foliageObjects.ContainsKey(gridPos))
        {
            GameObject foliage = foliageObjects[gridPos];
            if (foliage != null)
            {
                Destroy(foliage);
            }
            foliageObjects.Remove(gridPos);
        }
        
        Vector3 aboveFoliagePos = gridPos + Vector3.up * gridSize;
        Vector3 aboveBlockPos = Vector3.zero;
        foreach (var kvp in foliageObjects)
        {
            if (GetGridPosition(kvp.Value.transform.position) == aboveFoliagePos)
            {
                aboveBlockPos = kvp.Key;
                break;
            }
        }
        
        // Vector3.zero serves as the not-found value, so an entry keyed at the world origin is
        // never removed by this second step.
        if (aboveBlockPos != Vector3.zero && foliageObjects.ContainsKey(aboveBlockPos))
        {
            GameObject aboveFoliage = foliageObjects[aboveBlockPos];
            if (aboveFoliage != null)
            {
                Destroy(aboveFoliage);
            }
            foliageObjects.Remove(aboveBlockPos);
        }
    }
    
    /// <summary>
    /// Takes the position of a block being placed. The foliage stored under the block directly
    /// below occupies that cell, so it is destroyed; e.g. placing at (3, 21, 4) with grid size 1
    /// checks key (3, 20, 4).
    /// </summary>
    public void CheckFoliageRemoval(Vector3 placedBlockPosition)
    {
        Vector3 belowBlockPos = GetGridPosition(placedBlockPosition) + Vector3.down * gridSize;
        
        if (foliageObjects.ContainsKey(belowBlockPos))
        {
            GameObject foliage = foliageObjects[belowBlockPos];
            if (foliage != null)
            {
                Destroy(foliage);
            }
            foliageObjects.Remove(belowBlockPos);
        }
    }

    /// <summary>
    /// A tree is tried wherever Perlin noise is under treeDensity on a grass-topped, non-dirt-patch
    /// land cell. Neighbouring cells often pass together, but leaves recorded by an earlier tree
    /// can become a column's highest block, and that column then fails the grass test.
    /// </summary>
    private void GenerateTrees()
    {
        // Trees and foliage read the same noise field, offset by the seed in use.
        float treeOffset = currentSeed * 0.1f;
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    float treeNoise = Mathf.PerlinNoise(x * treeNoiseScale + treeOffset, y * treeNoiseScale + treeOffset);
                    if (treeNoise < treeDensity)
                    {
                        float worldX = (x - mapWidth / 2) * gridSize + centerPosition.x;
                        float worldZ = (y - mapHeight / 2) * gridSize + centerPosition.z;
                        
                        float highestY = FindHighestYAtPosition(worldX, worldZ);
                        
                        if (IsGrassBlockAt(worldX, highestY, worldZ) && !IsDirtPatchAt(x, y))
                        {
                            // The trunk starts one cell above the grass block.
                            GenerateTreeAtPosition(worldX, highestY + gridSize, worldZ);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The trunk height is drawn from min to max inclusive, since Next's upper bound is exclusive.
    /// Trunk blocks get colliders and parenting but no tag, no blockTypeMap entry and no
    /// BlockPlacer registration.
    /// </summary>
    private void GenerateTreeAtPosition(float x, float baseY, float z)
    {
        int trunkHeight = randomGen.Next(minTreeHeight, maxTreeHeight + 1);
        
        for (int y = 0; y < trunkHeight; y++)
        {
            Vector3 blockPosition = new Vector3(x, baseY + (y * gridSize), z);
            blockPosition = GetGridPosition(blockPosition);
            
            GameObject trunkBlock = Instantiate(treeTrunkPrefab, blockPosition, Quaternion.identity);
            if (trunkBlock.GetComponent<Collider>() == null)
            {
                BoxCollider col = trunkBlock.AddComponent<BoxCollider>();
                col.size = Vector3.one * gridSize;
            }
            trunkBlock.transform.parent = transform;
            // Trunk cells go into blockPositions, so no leaf or foliage is placed inside a trunk.
            blockPositions.Add(blockPosition);
        }
        
        // For example, leavesStartHeight 3 with a 4-tall trunk gives one leaf layer at layer 3; a
        // 2-tall trunk clamps the start to layer 1.
        int actualLeavesStartHeight = Mathf.Min(leavesStartHeight, trunkHeight - 1);
        
        // Leaf layers run alongside the trunk's upper blocks and stop at its last block, so the
        // trunk top is surrounded rather than capped; each layer's center is the trunk cell and
        // stays empty.
        for (int layer = actualLeavesStartHeight; layer < trunkHeight; layer++)
        {
            float leafY = baseY + (layer * gridSize);
            GenerateLeafLayer(x, leafY, z, layer - actualLeavesStartHeight, trunkHeight - actualLeavesStartHeight);
        }
    }

    /// <summary>
    /// Fills a square of side 2r+1 minus its four corners, keeping each cell with probability
    /// leafDensity. With radius 2 that is 21 candidates; the top layer uses radius 1, giving the
    /// 5-cell plus shape. The trunk center is always skipped.
    /// </summary>
    private void GenerateLeafLayer(float centerX, float centerY, float centerZ, int layerIndex, int totalLeafLayers)
    {
        int currentRadius = leafRadius;
        
        if (layerIndex == totalLeafLayers - 1)
        {
            currentRadius = Mathf.Max(1, leafRadius - 1);
        }
        
        for (int dx = -currentRadius; dx <= currentRadius; dx++)
        {
            for (int dz = -currentRadius; dz <= currentRadius; dz++)
            {
                if (Mathf.Abs(dx) == currentRadius && Mathf.Abs(dz) == currentRadius)
                    continue;
                
                // A random number is drawn for every non-corner cell, even those later rejected as
                // occupied, so leaf layout depends only on the seed and the tree's earlier draws.
                if (randomGen.NextDouble() > leafDensity)
                    continue;
                
                float leafX = centerX + (dx * gridSize);
                float leafZ = centerZ + (dz * gridSize);
                
                Vector3 leafPosition = new Vector3(leafX, centerY, leafZ);
                leafPosition = GetGridPosition(leafPosition);
                
                // Cells already taken, the trunk's among them, get no leaf.
                if (!blockPositions.Contains(leafPosition))
                {
                    GameObject leafBlock = Instantiate(treeLeavesPrefab, leafPosition, Quaternion.identity);
                    if (leafBlock.GetComponent<Collider>() == null)
                    {
                        BoxCollider col = leafBlock.AddComponent<BoxCollider>();
                        col.size = Vector3.one * gridSize;
                    }
                    leafBlock.transform.parent = transform;
                    // Recording each leaf prevents overlap with later leaves and trees, and it
                    // affects highest-block searches for foliage.
                    blockPositions.Add(leafPosition);
                }
            }
        }
    }

    /// <summary>
    /// Returns the greatest Y among recorded blocks whose x and z approximately match, or
    /// centerPosition.y if none do. For a column with blocks at 20, 21 and 22 and a leaf at 27, it
    /// returns 27.
    /// </summary>
    private float FindHighestYAtPosition(float x, float z)
    {
        float highestY = centerPosition.y;
        
        foreach (Vector3 pos in blockPositions)
        {
            if (Mathf.Approximately(pos.x, x) && Mathf.Approximately(pos.z, z))
            {
                highestY = Mathf.Max(highestY, pos.y);
            }
        }
        
        return highestY;
    }

    /// <summary>
    /// Only blocks from the terrain pass have blockTypeMap entries, and the prefab is compared by
    /// reference, so sand, trunks and leaves never count.
    /// </summary>
    private bool IsGrassBlockAt(float x, float y, float z)
    {
        Vector3 gridPos = GetGridPosition(new Vector3(x, y, z));
        return blockTypeMap.ContainsKey(gridPos) && blockTypeMap[gridPos] == grassBlockPrefab;
    }

    /// <summary>
    /// A block is exposed if any of its six face neighbours is missing from blockPositions. Only
    /// blocks recorded at the time of the call count, so sand, trunks and leaves added later do not
    /// hide terrain blocks.
    /// </summary>
    private bool IsBlockExposedToAir(Vector3 position)
    {
        Vector3[] directions = new Vector3[]
        {
            Vector3.up * gridSize,
            Vector3.down * gridSize,
            Vector3.left * gridSize,
            Vector3.right * gridSize,
            Vector3.forward * gridSize,
            Vector3.back * gridSize
        };
        
        foreach (Vector3 direction in directions)
        {
            Vector3 checkPos = position + direction;
            if (!blockPositions.Contains(checkPos))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Parameters are map x, map z, layer offset y and the column's top offset. With a height of 5
    /// and dirtLayerDepth 2, offset 5 is grass (or dirt in a patch), offsets 3–4 are dirt and
    /// offsets 0–2 are rock.
    /// </summary>
    private GameObject GetBlockTypeForLayer(int x, int z, int y, int totalHeight)
    {
        // Top layer is grass (unless it's a dirt patch)
        if (y == totalHeight)
        {
            if (IsDirtPatchAt(x, z))
            {
                return dirtBlockPrefab;
            }
            return grassBlockPrefab;
        }
        
        // Layers just below the top are dirt
        if (totalHeight - y <= dirtLayerDepth)
        {
            return dirtBlockPrefab;
        }
        
        // Deeper layers are rock
        return rockBlockPrefab;
    }

    /// <summary>
    /// The offset is the whole seed rather than a tenth as elsewhere, so patches sample a different
    /// region of the noise than heights, caves, trees and foliage.
    /// </summary>
    private bool IsDirtPatchAt(int x, int z)
    {
        float offset = currentSeed;
        
        float patchNoise = Mathf.PerlinNoise(
            x * dirtPatchNoiseScale + offset,
            z * dirtPatchNoiseScale + offset
        );
        
        return patchNoise < dirtPatchProbability;
    }

    /// <summary>
    /// Averages three 2D Perlin slices over the xy, yz and zx planes of the block's world position,
    /// approximating a 3D field. The pattern therefore also shifts with islandAltitude and
    /// centerPosition. Samples of 0.6, 0.5 and 0.55 average 0.55, which is a cave at the 0.5
    /// threshold.
    /// </summary>
    private bool IsCaveAt(Vector3 position)
    {
        float offset = currentSeed * 0.1f;
        
        float caveNoise1 = Mathf.PerlinNoise(
            position.x * caveNoiseScale + offset,
            position.y * caveNoiseScale + offset
        );
        
        float caveNoise2 = Mathf.PerlinNoise(
            position.y * caveNoiseScale + offset,
            position.z * caveNoiseScale + offset
        );
        
        float caveNoise3 = Mathf.PerlinNoise(
            position.z * caveNoiseScale + offset,
            position.x * caveNoiseScale + offset
        );
        
        float combinedNoise = (caveNoise1 + caveNoise2 + caveNoise3) / 3f;
        
        return combinedNoise > caveThreshold;
    }

    /// <summary>
    /// Height = noise × (1 − distance / half-width) × heightMultiplier × maxHeight, for land cells
    /// only; empty cells stay 0. With noise 0.6 at half the radius and the defaults, that is 0.6 ×
    /// 0.5 × 1.5 × 5 = 2.25 before smoothing.
    /// </summary>
    private float[,] GenerateHeightMap()
    {
        float[,] heightMap = new float[mapWidth, mapHeight];
        
        Vector2 center = new Vector2(mapWidth / 2f, mapHeight / 2f);
        float offset = currentSeed * 0.1f;
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    float noise = Mathf.PerlinNoise(
                        x * heightNoiseScale + offset,
                        y * heightNoiseScale + offset
                    );
                    
                    float distanceFromCenter = Vector2.Distance(new Vector2(x, y), center);
                    float heightFalloff = 1f - (distanceFromCenter / (mapWidth / 2f));
                    
                    float terrainHeight = noise * heightFalloff * heightMultiplier;
                    heightMap[x, y] = terrainHeight * maxHeight;
                }
            }
        }
        
        // Each pass averages neighbours again, further flattening steps between columns.
        for (int i = 0; i < heightSmoothingPasses; i++)
        {
            heightMap = SmoothHeightMap(heightMap);
        }
        
        return heightMap;
    }
    
    /// <summary>
    /// Generate height map for the bottom peak (stalactite)
    /// </summary>
    private float[,] GenerateBottomHeightMap()
    {
        // Depth = noise at 1.5× frequency × (distance / half-width) × heightMultiplier ×
        // bottomPeakScale × bottomPeakHeight, so it is zero at the center and grows outward. Noise
        // 0.5 at 0.8 of the half-width gives 0.5 × 0.8 × 1.5 × 0.8 × 8 = 3.84 before smoothing.
        float[,] bottomHeightMap = new float[mapWidth, mapHeight];
        
        Vector2 center = new Vector2(mapWidth / 2f, mapHeight / 2f);
        float offset = currentSeed * 0.1f;
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    // Use different noise for bottom peak variation
                    float noise = Mathf.PerlinNoise(
                        x * heightNoiseScale * 1.5f + offset,
                        y * heightNoiseScale * 1.5f + offset
                    );
                    
                    float distanceFromCenter = Vector2.Distance(new Vector2(x, y), center);
                    float heightFalloff = 1f - (distanceFromCenter / (mapWidth / 2f));
                    
                    float centerFactor = 1f - heightFalloff; // Invert for bottom
                    float terrainHeight = noise * centerFactor * heightMultiplier * bottomPeakScale;
                    
                    bottomHeightMap[x, y] = terrainHeight * bottomPeakHeight;
                }
            }
        }
        
        for (int i = 0; i < heightSmoothingPasses; i++)
        {
            bottomHeightMap = SmoothHeightMap(bottomHeightMap);
        }
        
        return bottomHeightMap;
    }

    /// <summary>
    /// Replaces each land cell's value with the mean of the land cells in its 3×3 block, itself
    /// included. Empty cells are left out so the coast is not dragged to zero, and they stay 0 in
    /// the result.
    /// </summary>
    private float[,] SmoothHeightMap(float[,] oldMap)
    {
        float[,] newMap = new float[mapWidth, mapHeight];
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                if (map[x, y] == 1)
                {
                    float sum = 0;
                    int count = 0;
                    
                    for (int nx = x - 1; nx <= x + 1; nx++)
                    {
                        for (int ny = y - 1; ny <= y + 1; ny++)
                        {
                            if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight && map[nx, ny] == 1)
                            {
                                sum += oldMap[nx, ny];
                                count++;
                            }
                        }
                    }
                    
                    newMap[x, y] = count > 0 ? sum / count : oldMap[x, y];
                }
            }
        }
        
        return newMap;
    }

    /// <summary>
    /// Lays sandLayers of sand, from islandAltitude upward, on empty cells within 0.95 of the
    /// half-width that lie within sandBorderWidth (in cells) of land. The 0.95 limit is wider than
    /// the mask's 0.9, so the rim can reach past the land; for 31 cells, land ends at 13.95 and
    /// sand at 14.725.
    /// </summary>
    private void GenerateSandBorder()
    {
        Vector2 center = new Vector2(mapWidth / 2f, mapHeight / 2f);
        float maxRadius = mapWidth / 2f;
        // The square search window spans this many cells each way; the Euclidean test below then
        // trims it to a circle.
        int sandBlocks = Mathf.CeilToInt(sandBorderWidth / gridSize);
        
        for (int x = 0; x < mapWidth; x++)
        {
            for (int y = 0; y < mapHeight; y++)
            {
                float distanceFromCenter = Vector2.Distance(new Vector2(x, y), center);
                if (map[x, y] == 0 && distanceFromCenter <= maxRadius * 0.95f)
                {
                    bool isNearGrass = false;
                    for (int checkX = x - sandBlocks; checkX <= x + sandBlocks; checkX++)
                    {
                        for (int checkY = y - sandBlocks; checkY <= y + sandBlocks; checkY++)
                        {
                            if (checkX >= 0 && checkX < mapWidth && checkY >= 0 && checkY < mapHeight)
                            {
                                if (map[checkX, checkY] == 1)
                                {
                                    if (Vector2.Distance(new Vector2(x, y), new Vector2(checkX, checkY)) <= sandBorderWidth / gridSize)
                                    {
                                        isNearGrass = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (isNearGrass) break;
                    }
                    
                    if (isNearGrass)
                    {
                        float worldX = (x - mapWidth / 2) * gridSize + centerPosition.x;
                        float worldZ = (y - mapHeight / 2) * gridSize + centerPosition.z;
                        
                        for (int y_offset = 0; y_offset < sandLayers; y_offset++)
                        {
                            Vector3 blockPos = new Vector3(
                                worldX,
                                islandAltitude + (y_offset * gridSize),
                                worldZ
                            );
                            blockPos = GetGridPosition(blockPos);
                            // Recorded before the exposure check, so even hidden sand blocks count
                            // as solid neighbours for later checks.
                            blockPositions.Add(blockPos);
                            
                            bool shouldInstantiate = true;
                            // The top sand layer is always instantiated. Lower layers appear only
                            // if a neighbour is missing from what has been recorded so far, and
                            // cells not yet visited count as air.
                            if (hideInternalBlocks && y_offset < sandLayers - 1)
                            {
                                shouldInstantiate = IsBlockExposedToAir(blockPos);
                            }
                            
                            if (shouldInstantiate)
                            {
                                // Sand gets no tag and no blockTypeMap entry, so grass tests and
                                // tree or foliage placement never treat it as grass.
                                GameObject sandBlock = Instantiate(sandBlockPrefab, blockPos, Quaternion.identity);
                                
                                // Ensure collider exists
                                if (sandBlock.GetComponent<Collider>() == null)
                                {
                                    BoxCollider col = sandBlock.AddComponent<BoxCollider>();
                                    col.size = Vector3.one * gridSize;
                                }
                                
                                sandBlock.transform.parent = transform;
                                
                                if (blockPlacer != null)
                                {
                                    blockPlacer.RegisterBlock(blockPos, sandBlock);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Notify NPCSpawner that terrain is ready
    /// </summary>
    private void NotifyNPCSpawning()
    {
        // Uses the first NPCSpawner found, if any, and tells it the terrain exists; nothing
        // happens if none is present.
        NPCSpawner spawner = FindObjectOfType<NPCSpawner>();
        if (spawner != null)
        {
            spawner.OnTerrainGenerated();
        }
    }
    
    /// <summary>
    /// Teleport player to the sky island after generation
    /// </summary>
    private void TeleportPlayerToIsland()
    {
        // Find player
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        // Falls back to the first object on a layer named Player, checked only if that layer
        // exists in the project.
        if (player == null)
        {
            // Try by layer
            int playerLayer = LayerMask.NameToLayer("Player");
            if (playerLayer != -1)
            {
                GameObject[] allObjects = GameObject.FindObjectsOfType<GameObject>();
                foreach (GameObject obj in allObjects)
                {
                    if (obj.layer == playerLayer)
                    {
                        player = obj;
                        break;
                    }
                }
            }
        }
        
        // The target is centerPosition plus islandAltitude + 3 upward, e.g. (0, 23, 0) with the
        // defaults. It is used only if a 0.5-radius sphere there touches no collider.
        if (player != null)
        {
            // Teleport to center of island, slightly above to avoid being stuck
            Vector3 teleportPosition = centerPosition + Vector3.up * (islandAltitude + 3f);
            
            // Ensure we're not teleporting into a block
            if (!Physics.CheckSphere(teleportPosition, 0.5f))
            {
                player.transform.position = teleportPosition;
                Debug.Log($"Teleported player to sky island at {teleportPosition}");
            }
            else
            {
                // If center is blocked, find a nearby free position
                for (int i = 1; i <= 5; i++)
                {
                    // Tries 1 to 5 units higher; if all are blocked, the player stays put and
                    // nothing is logged.
                    Vector3 altPosition = centerPosition + Vector3.up * (islandAltitude + 3f + i);
                    if (!Physics.CheckSphere(altPosition, 0.5f))
                    {
                        player.transform.position = altPosition;
                        Debug.Log($"Teleported player to alternative position at {altPosition}");
                        break;
                    }
                }
            }
        }
        else
        {
            Debug.LogWarning("Player not found - make sure player has 'Player' tag or is on Player layer");
        }
    }

    /// <summary>
    /// Destroys every child of this object, generated or not, and empties the position, type and
    /// foliage lookups. DestroyImmediate makes childCount drop each time, so the GetChild(0) loop
    /// ends, and it also works from the edit-mode context menu. BlockPlacer registrations are not
    /// touched here.
    /// </summary>
    [ContextMenu("Clear Terrain")]
    public void ClearTerrain()
    {
        while (transform.childCount > 0)
        {
            DestroyImmediate(transform.GetChild(0).gameObject);
        }
        
        foliageObjects.Clear();
        blockPositions.Clear();
        blockTypeMap.Clear();
        Debug.Log("Sky island cleared");
    }
    
    /// <summary>
    /// Rounds each axis to the nearest multiple of gridSize; with a grid size of 1, (3.4, 20.6,
    /// −2.7) becomes (3, 21, −3), and with 0.5, x = 1.3 becomes 1.5.
    /// </summary>
    private Vector3 GetGridPosition(Vector3 position)
    {
        float gridX = Mathf.Round(position.x / gridSize) * gridSize;
        float gridY = Mathf.Round(position.y / gridSize) * gridSize;
        float gridZ = Mathf.Round(position.z / gridSize) * gridSize;
        return new Vector3(gridX, gridY, gridZ);
    }
    
    /// <summary>
    /// Captures the seed and the island's placement values; LoadTerrainData rebuilds from the seed
    /// alone, so every other setting comes from the current inspector values.
    /// </summary>
    public TerrainData GetTerrainData()
    {
        return new TerrainData
        {
            seed = currentSeed,
            radius = radius,
            centerPosition = centerPosition,
            islandAltitude = islandAltitude
        };
    }
    
    public void LoadTerrainData(TerrainData data)
    {
        GenerateTerrainWithSeed(data.seed);
    }

    /// <summary>
    /// Prefab for each recorded terrain and underside block; only GenerateSkyIslandBlocks writes
    /// it, and grass tests read it.
    /// </summary>
    Dictionary<Vector3, GameObject> blockTypeMap = new Dictionary<Vector3, GameObject>();

    /// <summary>
    /// Editor-only guides drawn from settings, not from the generated map: the island radius at
    /// altitude, a center marker and, if enabled, a smaller sphere half the peak height below.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        // Island boundary
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(centerPosition + Vector3.up * islandAltitude, radius);
        
        // Center marker
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(centerPosition + Vector3.up * islandAltitude, 0.2f);
        
        // Bottom peak indicator
        if (generateBottomPeak)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(centerPosition + Vector3.up * (islandAltitude - bottomPeakHeight / 2f), radius * 0.7f);
        }
    }
}
