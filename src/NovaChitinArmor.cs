/*
 * Harmony patches on VisEquipment send armor item hashes to ArmorVisuals in place of the game's
 * attach methods. They refresh custom attachments when the base model changes, and after every
 * visuals update they mask the body, fit the legs and set utility visibility. ChitinCosts keeps
 * per-quality ingredient amounts for individual Piece.Requirement objects, and a postfix on
 * GetAmount returns them instead of the game's value. CrimsonCape clones the deer hide cape into a
 * new item and swaps in a skinned mesh, cloth flags, texture and icon loaded from embedded
 * resources. It also rewires the MagicaCloth data to the new mesh and adds a recipe, caching the
 * loaded assets in static fields shared by all calls.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using MagicaCloth2;
namespace NovaChitinArmor;

[HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
internal static class ArmorAttachmentPatch
{
    /// <summary>
    /// Returning false skips the game's method for armor hashes, and the result is an empty list
    /// rather than null when Attach gives nothing back. Other hashes return true and run the
    /// original.
    /// </summary>
    private static bool Prefix(VisEquipment __instance, int itemHash, ref List<GameObject> __result)
    {
        if (!ArmorVisuals.IsArmor(itemHash)) return true;
        GameObject obj = ArmorVisuals.Attach(__instance, itemHash);
        __result = obj == null ? new List<GameObject>() : new List<GameObject> { obj };
        return false;
    }
}

[HarmonyPatch(typeof(VisEquipment), "AttachItem")]
internal static class HelmetAttachmentPatch
{
    /// <summary>
    /// Same routing for single attachments; here the result may be null when ArmorVisuals.Attach
    /// returns null.
    /// </summary>
    private static bool Prefix(VisEquipment __instance, int itemHash, ref GameObject __result)
    {
        if (!ArmorVisuals.IsArmor(itemHash)) return true;
        __result = ArmorVisuals.Attach(__instance, itemHash);
        return false;
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateBaseModel")]
internal static class NovaBaseModelPatch
{
    /// <summary>
    /// __state records the model index before the original runs. The original is skipped only when
    /// models exist, the current index already equals GetModelIndex, and ArmorVisuals.HasBodyMask
    /// holds for it; in every other case it runs.
    /// </summary>
    private static bool Prefix(VisEquipment __instance, int ___m_currentModelIndex, out int __state)
    {
        __state = ___m_currentModelIndex;
        return __instance.m_models == null || __instance.m_models.Length == 0 ||
            ___m_currentModelIndex != __instance.GetModelIndex() || !ArmorVisuals.HasBodyMask(__instance, ___m_currentModelIndex);
    }

    private static void Postfix(VisEquipment __instance, int ___m_currentModelIndex, int __state)
    {
        // Only a model switch made by the original changes the index, so a skipped original never
        // triggers a refresh.
        if (___m_currentModelIndex != __state) ArmorVisuals.RefreshCustomAttachments(__instance);
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
internal static class ArmorBodyMaskPatch
{
    private static void Postfix(VisEquipment __instance)
    {
        // Runs after every UpdateVisuals call, in this order: body mask, then leg fit, then
        // utility visibility.
        ArmorVisuals.MaskBody(__instance);
        ArmorVisuals.UpdateLegFit(__instance);
        ArmorVisuals.UpdateUtilityVisibility(__instance);
    }
}

internal static class ChitinCosts
{
    /// <summary>
    /// Keys are requirement instances, so an entry lives only as long as its requirement and never
    /// keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Piece.Requirement, int[]> Amounts = new();
    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so removing first makes Set a replace.
    /// </summary>
    internal static void Set(Piece.Requirement requirement, int[] amounts) { Amounts.Remove(requirement); Amounts.Add(requirement, amounts); }
    internal static bool TryGet(Piece.Requirement req, int quality, out int amount)
    {
        // Quality maps to an index clamped to 0..3: quality 1 reads index 0, quality 4 reads 3,
        // quality 0 reads 0 and quality 7 reads 3. The array therefore needs at least four
        // entries.
        if (Amounts.TryGetValue(req, out int[] values)) { amount = values[Math.Max(0, Math.Min(3, quality - 1))]; return true; }
        amount = 0; return false;
    }
}

[HarmonyPatch]
internal static class ChitinRequirementPatch
{
    /// <summary>
    /// Selects the GetAmount overload that takes a single int.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.Method(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount), new[] { typeof(int) });
    /// <summary>
    /// __0 is the quality argument. When the requirement has no stored amounts, the game's result
    /// is left as it was.
    /// </summary>
    private static void Postfix(Piece.Requirement __instance, int __0, ref int __result)
    { if (ChitinCosts.TryGet(__instance, __0, out int cost)) __result = cost; }
}

internal static class CrimsonCape
{
    /// <summary>
    /// Used as the prefab name, the database lookup key and the config key passed to
    /// ArmorConfig.Apply.
    /// </summary>
    internal const string ItemName = "ChitinCape";
    /// <summary>
    /// Tint applied to the copied materials of the dropped-item mesh renderers in Prepare.
    /// </summary>
    private static readonly Color CapeColor = new(0.65f, 0.40f, 0.455f);
    private static Mesh capeMesh, femaleCapeMesh;
    /// <summary>
    /// One byte per vertex. Both mesh loads overwrite it, so it holds the flags read by whichever
    /// load ran last.
    /// </summary>
    private static byte[] clothFlags;
    private static Material capeMaterial;
    private static Texture2D capeTexture;
    private static Sprite icon;

    /// <summary>
    /// Resource names carry the "NCA." prefix. A missing resource throws FileNotFoundException
    /// naming it.
    /// </summary>
    private static Stream Resource(string name) => typeof(CrimsonCape).Assembly.GetManifestResourceStream("NCA." + name) ?? throw new FileNotFoundException(name);

    private static Texture2D LoadTexture()
    {
        if (capeTexture != null) return capeTexture;
        using Stream stream = Resource("cape_texture.png");
        using MemoryStream file = new();
        stream.CopyTo(file);
        // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG. The
        // result is cached after the first call.
        capeTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        capeTexture.LoadImage(file.ToArray());
        capeTexture.filterMode = FilterMode.Bilinear;
        capeTexture.wrapMode = TextureWrapMode.Clamp;
        capeTexture.anisoLevel = 2;
        return capeTexture;
    }

    internal static Mesh LoadMesh(bool female = false)
    {
        // Unity's bool conversion treats a destroyed mesh like null, so a destroyed cache is
        // rebuilt.
        if (female ? femaleCapeMesh : capeMesh) return female ? femaleCapeMesh : capeMesh;
        using BinaryReader r = new(Resource(female ? "cape_f.bin" : "cape.bin"));
        // A wrong leading value rejects the file before anything else is read.
        if (r.ReadInt32() != 1346587715) throw new InvalidDataException("Cape data");
        Matrix4x4[] bindposes = new Matrix4x4[r.ReadInt32()];
        // Bindposes are stored as 16 floats each, row by row. Each vertex then has 3 position
        // floats, 2 UV floats and four bone index and weight pairs.
        for (int b = 0; b < bindposes.Length; b++)
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) bindposes[b][i, j] = r.ReadSingle();
        int vertices = r.ReadInt32();
        var positions = new Vector3[vertices];
        var uvs = new Vector2[vertices];
        var weights = new BoneWeight[vertices];
        for (int v = 0; v < vertices; v++)
        {
            positions[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
            weights[v] = new BoneWeight
            {
                boneIndex0 = r.ReadInt32(), weight0 = r.ReadSingle(),
                boneIndex1 = r.ReadInt32(), weight1 = r.ReadSingle(),
                boneIndex2 = r.ReadInt32(), weight2 = r.ReadSingle(),
                boneIndex3 = r.ReadInt32(), weight3 = r.ReadSingle()
            };
        }
        int[] triangles = new int[r.ReadInt32()];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = r.ReadInt32();

        // The initializer assigns vertices before triangles, so the indices are checked against a
        // mesh that already has its vertices.
        Mesh mesh = new Mesh { name = female ? "Chitin_CrimsonCape_Female" : "Chitin_CrimsonCape", vertices = positions, uv = uvs, boneWeights = weights, bindposes = bindposes, triangles = triangles };
        // The file carries no normals or tangents, so they are computed from the geometry.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        // The mesh is cached before the flags are read, so a failed flag read still leaves it
        // cached.
        if (female) femaleCapeMesh = mesh; else capeMesh = mesh;
        using Stream flagsReader = Resource("cape_cloth.bin");
        clothFlags = new byte[vertices];
        // Fewer bytes than vertices throws; one flag byte is expected per vertex.
        if (flagsReader.Read(clothFlags, 0, vertices) != vertices) throw new InvalidDataException("Cape cloth flags");
        return female ? femaleCapeMesh : capeMesh;
    }

    private static Sprite LoadIcon()
    {
        if (icon != null) return icon;
        using Stream stream = Resource("icon_Cape.png");
        using MemoryStream file = new();
        stream.CopyTo(file);
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        texture.LoadImage(file.ToArray());
        texture.filterMode = FilterMode.Bilinear;
        // Pivot at the centre, full texture rect. The sprite is built once and cached.
        icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
        icon.name = "Chitin_CrimsonCape_Icon";
        return icon;
    }

    private static void Prepare(GameObject item, ObjectDB db)
    {
        // First throws when no skinned renderer has a mesh.
        SkinnedMeshRenderer renderer = item.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.sharedMesh != null);
        if (renderer.GetComponent<NovaCapeSimulation>() == null) renderer.gameObject.AddComponent<NovaCapeSimulation>();
        Mesh mesh = LoadMesh();
        // The new mesh's bindposes must line up one to one with the deer cape's bones.
        if (renderer.bones.Length != mesh.bindposes.Length) throw new InvalidDataException("Deer cape skeleton mismatch");
        renderer.sharedMesh = mesh;
        // Pads the mesh bounds by .006 in size so the renderer is not culled at the edges.
        renderer.localBounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * .006f);

        MagicaCloth cloth = renderer.GetComponent<MagicaCloth>();
        if (cloth == null) throw new InvalidDataException("Missing native deer cape cloth");
        ClothSerializeData2 data = cloth.GetSerializeData2();
        // The deer cape's cloth init data is required. Its setup entries are repointed at the new
        // mesh and its vertex count.
        if (data.initData == null || !data.initData.HasData()) throw new InvalidDataException("Missing native deer cape rest pose");
        foreach (RenderSetupSerializeData setup in data.initData.clothSetupDataList) { setup.originalMesh = mesh; setup.vertexCount = mesh.vertexCount; }
        data.preBuildData = new PreBuildSerializeData { enabled = false };
        Vector3[] positions = mesh.vertices;
        SelectionData selection = new(positions.Length);
        // Each vertex gets its position and the VertexAttribute built from its byte in clothFlags,
        // indexed by the same vertex number.
        for (int i = 0; i < positions.Length; i++) { selection.positions[i] = new float3(positions[i].x, positions[i].y, positions[i].z); selection.attributes[i] = new VertexAttribute(clothFlags[i]); }
        selection.maxConnectionDistance = .002921007f;
        selection.userEdit = true;
        data.selectionData = selection;
        data.vertexAttributeList = new List<VertexAttribute[]> { selection.attributes };

        // Built only once and shared by all capes. The base is CapeLox's material when found,
        // otherwise the deer cape's own.
        if (capeMaterial == null)
        {
            GameObject lox = db.m_items.Find(p => p != null && p.name == "CapeLox");
            SkinnedMeshRenderer loxRenderer = lox == null ? null : lox.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial != null);
            capeMaterial = new Material(loxRenderer != null ? loxRenderer.sharedMaterial : renderer.sharedMaterial) { name = "Chitin_ShortCrimsonCape", color = Color.white };
            string[] colorMaps = { "_MainTex", "_BaseMap" }, rainProperties = { "_AddRain", "_Glossiness", "_Metallic", "_MetalGloss", "_UseGlossmap" };
            // The cape texture goes into whichever colour map the shader has, tiled 2.5 times
            // across.
            foreach (string property in colorMaps) if (capeMaterial.HasProperty(property)) { capeMaterial.SetTexture(property, LoadTexture()); capeMaterial.SetTextureScale(property, new Vector2(2.5f, 1f)); capeMaterial.SetTextureOffset(property, Vector2.zero); }
            foreach (string property in new[] { "_BumpMap", "_NormalMap" }) if (capeMaterial.HasProperty(property)) capeMaterial.SetTexture(property, null);
            capeMaterial.DisableKeyword("_NORMALMAP");
            foreach (string property in rainProperties) if (capeMaterial.HasProperty(property)) capeMaterial.SetFloat(property, 0f);
            capeMaterial.DisableKeyword("_ADDRAIN_ON");
            capeMaterial.DisableKeyword("_METALLICGLOSSMAP");
            if (capeMaterial.HasProperty("_Cutoff")) capeMaterial.SetFloat("_Cutoff", .5f);
            if (capeMaterial.HasProperty("_Mode")) capeMaterial.SetFloat("_Mode", 1f);
            // A _Cull of 0 turns culling off, so both sides of the cape draw.
            if (capeMaterial.HasProperty("_Cull")) capeMaterial.SetFloat("_Cull", 0f);
            capeMaterial.EnableKeyword("_ALPHATEST_ON");
            capeMaterial.DisableKeyword("_ALPHABLEND_ON");
            capeMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            capeMaterial.SetOverrideTag("RenderType", "TransparentCutout");
            // Alpha-tested cutout at queue 2450, Unity's AlphaTest queue.
            capeMaterial.renderQueue = 2450;
        }
        // Every material slot on the skinned renderer is replaced by the one shared cape material.
        renderer.sharedMaterials = renderer.sharedMaterials.Select(_ => capeMaterial).ToArray();
        // Renderers with a MeshFilter get their own tinted copies of their materials, so the deer
        // cape's materials stay untouched.
        foreach (MeshRenderer meshRenderer in item.GetComponentsInChildren<MeshRenderer>(true))
            if (meshRenderer.GetComponent<MeshFilter>() != null)
                meshRenderer.sharedMaterials = meshRenderer.sharedMaterials
                    .Select(m => new Material(m) { name = "Chitin_CrimsonCape_Dropped", color = CapeColor })
                    .ToArray();
    }

    /// <summary>
    /// Returns true when the item or its recipe was added or changed. Returns false when the deer
    /// cape is missing or building the clone throws.
    /// </summary>
    internal static bool Register(ObjectDB db, Transform root, CraftingStation preferredStation = null)
    {
        GameObject item = db.m_items.Find(p => p != null && p.name == ItemName);
        bool addedItem = false;
        if (item == null)
        {
            GameObject deer = db.m_items.Find(p => p != null && p.name == "CapeDeerHide");
            if (deer == null) return false;
            item = UnityEngine.Object.Instantiate(deer, root);
            item.name = ItemName;
            item.SetActive(true);
            try
            {
                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                ItemDrop source = deer.GetComponent<ItemDrop>();
                // The item data is cloned and m_shared replaced before editing, so the name,
                // quality and effect edits apply to the new item rather than the deer cape's data.
                itemDrop.m_itemData = source.m_itemData.Clone();
                itemDrop.m_itemData.m_shared = Plugin.CopySharedData(source.m_itemData.m_shared);
                itemDrop.m_itemData.m_shared.m_name = "$nca_cape";
                itemDrop.m_itemData.m_shared.m_description = "$nca_cape_desc";
                itemDrop.m_itemData.m_shared.m_maxQuality = 4;
                // The cold-protection setting is read only when the item is first built.
                itemDrop.m_itemData.m_shared.m_equipStatusEffect = ArmorConfig.ColdProtection.Value ? WeatherProtection.CapeEffect() : null;
                itemDrop.m_itemData.m_dropPrefab = item;
                // Mesh, cloth and icon work runs only when Plugin.HasGraphics is true.
                if (Plugin.HasGraphics) { Prepare(item, db); itemDrop.m_itemData.m_shared.m_icons = new[] { LoadIcon() }; }
                db.m_items.Add(item);
                addedItem = true;
            }
            catch (Exception e)
            {
                // On any failure the half-built clone is destroyed and nothing is added to the
                // database.
                UnityEngine.Object.Destroy(item);
                BepInEx.Logging.Logger.CreateLogSource("NovaChitinArmor").LogError("Crimson cape: " + e);
                return false;
            }
        }

        // Runs for both new and already present items.
        Plugin.RegisterNetworkPrefab(item);
        Recipe recipe = db.m_recipes?.Find(r => r != null && r.name == "Recipe_ChitinCape");
        bool addedRecipe = recipe == null;
        if (addedRecipe)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_ChitinCape";
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = false;
        }
        // The single | makes Apply run even when the item was just added.
        bool changed = addedItem | ArmorConfig.Apply(db, recipe, ItemName, preferredStation);
        // The new recipe starts disabled and is added to the database only if Apply enabled it;
        // otherwise it is destroyed.
        if (addedRecipe && recipe.m_enabled) { db.m_recipes.Add(recipe); changed = true; }
        else if (addedRecipe) UnityEngine.Object.Destroy(recipe);
        return changed;
    }
}
