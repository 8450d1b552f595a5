/*
 * Adds three chitin armor items and their recipes to the game's item database by cloning leather
 * templates, and keeps them registered as the database and network scene are rebuilt. Awake binds
 * config, loads localization and meshes, then applies the Harmony patches. Patches on ObjectDB,
 * ZNetScene and GetAvailableRecipes call Register and EnsureStationRecipes. These clone items
 * under a hidden holder, set stats, build recipes through ArmorConfig and publish prefabs to
 * ZNetScene. Other patches swap in a cape mesh during cloth setup and drop leg colliders from the
 * cape's simulation.
 */
global using Harmony = HarmonyLib.Harmony;
global using Log = BepInEx.Logging.Logger;
namespace NovaChitinArmor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Caches the embedded CSV as one TextAsset and feeds it to the game's Localization, falling back
/// to English when the requested language fails to load.
/// </summary>
internal static class ModLocalization
{
    private static TextAsset? text;

    internal static void Install(Localization? localization, string? language = null)
    {
        if (localization == null) return;
        if (text == null)
        {
            // Throws if the embedded resource is absent.
            using var stream = typeof(ModLocalization).Assembly.GetManifestResourceStream("NCA.localization.csv")
                               ?? throw new FileNotFoundException("NCA.localization.csv");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            text = new TextAsset(reader.ReadToEnd());
            text.name = "NovaChitinArmor_Localization";
        }
        if (!localization.LoadCSV(text, language ?? localization.GetSelectedLanguage()))
            localization.LoadCSV(text, "English");
    }
}

/// <summary>
/// Re-adds the mod's strings after each language setup, using the language the game just set up.
/// </summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class NovaLanguagePatch { private static void Postfix(Localization __instance, string language) => ModLocalization.Install(__instance, language); }

[BepInEx.BepInIncompatibility("perfect.chitinlight")]
[BepInEx.BepInPlugin(PluginId, "NovaChitinArmor", ModVersion)]
public sealed class Plugin : BepInEx.BaseUnityPlugin
{
    internal const string ModVersion = "0.3.21";
    private const string PluginId = "nova.chitinarmor";

    /// <summary>
    /// Name is the prefab and item name, Source the existing item cloned as template, DisplayName
    /// the localization token, and Armor the base armor value.
    /// </summary>
    private sealed class ArmorDefinition(string name, string source, string displayName, int armor)
    {
        internal readonly string Name = name;
        internal readonly string Source = source;
        internal readonly string DisplayName = displayName;
        internal readonly int Armor = armor;
    }

    private static readonly ArmorDefinition[] Armor =
    [
        new("ChitinHelmet", "HelmetLeather", "$nca_helmet", 8),
        new("ChitinChest", "ArmorLeatherChest", "$nca_chest", 8),
        new("ChitinLegs", "ArmorLeatherLegs", "$nca_legs", 8)
    ];
    /// <summary>
    /// Instance IDs of ObjectDBs whose recipe state was already logged, so each database is
    /// reported once.
    /// </summary>
    private static readonly HashSet<int> ReportedForgeDBs = [];
    private Harmony? harmony;
    private static Transform? prefabRoot;
    /// <summary>
    /// Read once in Awake; the config range limits it to 0–0.3, with 0.04 as the default.
    /// </summary>
    internal static float HelmetLiftMeters;
    /// <summary>
    /// A Null graphics device means a headless process, where meshes and materials are skipped.
    /// </summary>
    internal static bool HasGraphics => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    private void Awake()
    {
        ArmorConfig.Bind(Config);
        ModLocalization.Install(Localization.instance);
        HelmetLiftMeters = Config.Bind<float>("Appearance", "HelmetLiftMetersV2", .04f,
            new ConfigDescription(Localization.instance.Localize("$nca_config"), new AcceptableValueRange<float>(0, .3f))).Value;
        Config.Save();

        // Clones parented under this inactive holder stay inactive in the hierarchy even after
        // SetActive(true); DontDestroyOnLoad keeps them across scene loads.
        var holder = new GameObject("NovaChitinArmor_Prefabs");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        prefabRoot = holder.transform;

        try
        {
            if (HasGraphics)
            {
                ArmorVisuals.Load("m");
                ArmorVisuals.Load("f");
                Logger.LogInfo("Converted chitin armor meshes loaded (male/female).");
            }
            else Logger.LogInfo("Headless mode: registering equipment without graphics.");
        }
        catch (Exception ex)
        {
            // On failure Harmony is never applied, so Register and the other hooks never run.
            Logger.LogError("Failed to load converted armor assets: " + ex);
            Destroy(holder);
            return;
        }

        harmony = new Harmony(PluginId);
        harmony.PatchAll();
    }

    private void OnDestroy() => harmony?.UnpatchSelf();

    internal static void Register(ObjectDB? db)
    {
        if (db == null || db.m_items == null || db.m_items.Count == 0 || prefabRoot == null) return;
        bool changed = false;

        foreach (ArmorDefinition definition in Armor)
        {
            var item = FindItem(db, definition.Name);
            if (item == null)
            {
                // A missing template skips this piece for this call only; the next Register call
                // tries again.
                var template = FindItem(db, definition.Source); if (template == null) continue;
                item = UnityEngine.Object.Instantiate(template, prefabRoot);
                item.name = definition.Name;
                item.SetActive(true);
                var sourceDrop = template.GetComponent<ItemDrop>(); var drop = item.GetComponent<ItemDrop>();
                if (sourceDrop == null || drop == null) { Destroy(item); continue; }

                // SharedData is rebuilt by a field-by-field copy, so the edits below do not change
                // the template's shared data object.
                drop.m_itemData = sourceDrop.m_itemData.Clone();
                drop.m_itemData.m_shared = CopySharedData(sourceDrop.m_itemData.m_shared);
                drop.m_itemData.m_shared.m_name = definition.DisplayName;
                drop.m_itemData.m_shared.m_description = definition.Name == "ChitinHelmet" ? "$nca_helmet_desc"
                    : definition.Name == "ChitinChest" ? "$nca_chest_desc" : "$nca_legs_desc";
                drop.m_itemData.m_shared.m_armor = definition.Armor;
                drop.m_itemData.m_shared.m_armorPerLevel = 2f;
                drop.m_itemData.m_shared.m_movementModifier = 0f;
                // Makes the item data refer back to the clone rather than the template.
                drop.m_itemData.m_dropPrefab = item;
                drop.m_itemData.m_shared.m_maxQuality = 4;
                if (definition.Name.EndsWith("Helmet"))
                {
                    drop.m_itemData.m_shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                    drop.m_itemData.m_shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
                }
                try
                {
                    if (HasGraphics) ArmorVisuals.PrepareItem(item, definition.Name.Replace("Chitin", ""), template);
                    else drop.m_itemData.m_shared.m_armorMaterial = null;
                }
                catch (Exception ex)
                {
                    // A failed visual setup leaves the piece out of the database entirely.
                    Destroy(item);
                    Log.CreateLogSource("NovaChitinArmor").LogError("Could not prepare " + definition.Name + ": " + ex);
                    continue;
                }
                db.m_items.Add(item);
                changed = true;
            }
            // Stats are reapplied on every call, so an item already present ends up with the same
            // values as a fresh clone.
            var itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop != null) { itemDrop.m_itemData.m_shared.m_armor = definition.Armor; itemDrop.m_itemData.m_shared.m_armorPerLevel = 2f;
                itemDrop.m_itemData.m_shared.m_movementModifier = 0f; itemDrop.m_itemData.m_shared.m_maxQuality = 4; }
            if (EnsureRecipe(db, item, definition)) changed = true;
            RegisterNetworkPrefab(item);
        }
        if (CrimsonCape.Register(db, prefabRoot!)) changed = true;
        PearlBonus.Register(db);

        // UpdateRegisters is reached by reflection and only when something was added or changed;
        // if the method is not found, the call is skipped.
        if (changed) HarmonyLib.AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
    }

    private static GameObject? FindItem(ObjectDB db, string name)
        => db.m_items.Find(item => item != null && item.name == name);

    /// <summary>
    /// Copies every instance field, public and private, as-is, so lists and other reference fields
    /// are shared with the source.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData CopySharedData(ItemDrop.ItemData.SharedData source)
    {
        var result = new ItemDrop.ItemData.SharedData();
        foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            field.SetValue(result, field.GetValue(source));
        return result;
    }

    private static bool EnsureRecipe(ObjectDB db, GameObject item, ArmorDefinition definition, CraftingStation? preferredStation = null)
    {
        string recipeName = "Recipe_" + definition.Name;
        if (db.m_recipes == null) return false;
        // Recipes are matched by name, so repeated calls reuse the same Recipe rather than adding
        // copies.
        Recipe? recipe = db.m_recipes.Find(r => r != null && r.name == recipeName);
        bool createdRecipe = recipe == null;
        if (createdRecipe)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
        }
        recipe!.m_item = item.GetComponent<ItemDrop>(); recipe.m_amount = 1;
        // A new recipe starts disabled and is added only if it is enabled once Apply returns;
        // otherwise it is destroyed.
        if (createdRecipe) recipe.m_enabled = false;
        bool requirementsChanged = ArmorConfig.Apply(db, recipe, definition.Name, preferredStation);
        // An existing recipe that Apply leaves disabled stays in the list but is reported as
        // unchanged.
        if (!recipe.m_enabled) { if (createdRecipe) Destroy(recipe); return false; }
        if (createdRecipe) db.m_recipes.Add(recipe);
        // True tells the caller to refresh registrations or the player's known recipes.
        return requirementsChanged || createdRecipe;
    }

    /// <summary>
    /// Runs before every GetAvailableRecipes call. The current station is passed as the preferred
    /// station.
    /// </summary>
    internal static void EnsureStationRecipes(Player? player)
    {
        if (player == null || ObjectDB.instance == null || prefabRoot == null) return;
        CraftingStation? preferredStation = player.GetCurrentCraftingStation();
        ObjectDB db = ObjectDB.instance;
        bool changed = CrimsonCape.Register(db, prefabRoot, preferredStation);
        foreach (ArmorDefinition definition in Armor)
        {
            var item = FindItem(db, definition.Name);
            // A missing item triggers a full Register and a second lookup; it can still be missing
            // if its template is absent.
            if (item == null) { Register(db); item = FindItem(db, definition.Name); }
            if (item != null) changed |= EnsureRecipe(db, item, definition, preferredStation);
        }
        if (changed)
            HarmonyLib.AccessTools.Method(typeof(Player), "UpdateKnownRecipesList")?.Invoke(player, null);
        // HashSet.Add returns false for an ID already seen, so the summary below is logged once
        // per database.
        if (ReportedForgeDBs.Add(db.GetInstanceID()))
            foreach (ArmorDefinition definition in Armor)
            {
                var recipe = db.m_recipes.Find(r => r != null && r.name == "Recipe_" + definition.Name);
                Log.CreateLogSource("NovaChitinArmor").LogInfo("Forge recipe: " + definition.Name + "; registered=" + (recipe != null) + "; station=" + (recipe != null && recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "missing") + "; minLevel=" + (recipe != null ? recipe.m_minStationLevel : 0));
            }
    }

    private static ItemDrop? FindDrop(ObjectDB db, string name) => FindItem(db, name)?.GetComponent<ItemDrop>();

    /// <summary>
    /// m_amountPerLevel of 0 keeps the same amount at every upgrade level.
    /// </summary>
    private static Piece.Requirement Requirement(ItemDrop item, int amount) =>
        new() { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true };

    internal static void RegisterNetworkPrefab(GameObject item)
    {
        var scene = ZNetScene.instance;
        if (scene == null || scene.m_prefabs == null || item == null) return;
        // Adds the prefab only when no prefab of that name is listed, then writes it into the
        // private hash lookup, replacing any entry with the same hash.
        if (!scene.m_prefabs.Exists(prefab => prefab != null && prefab.name == item.name))
            scene.m_prefabs.Add(item);
        if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) is Dictionary<int, GameObject> named)
            named[scene.GetPrefabHash(item)] = item;
    }
}

[HarmonyPatch]
internal static class ObjectDbLifecyclePatch
{
    /// <summary>
    /// Yields only those of ObjectDB's Awake and CopyOtherDB that exist, so a missing one is
    /// skipped instead of failing the patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "Awake", "CopyOtherDB" })
            if (AccessTools.Method(typeof(ObjectDB), name) is { } method) yield return method;
    }

    private static void Postfix(ObjectDB __instance) => Plugin.Register(__instance);
}

[HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
internal static class ForgeRecipeAvailabilityPatch { private static void Prefix(Player __instance) => Plugin.EnsureStationRecipes(__instance); }

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneLifecyclePatch
{
    /// <summary>
    /// Registering again here lets RegisterNetworkPrefab reach a scene that may not have existed
    /// when ObjectDB first registered.
    /// </summary>
    private static void Postfix()
    {
        Plugin.Register(ObjectDB.instance);
    }
}

[HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
internal static class NovaCapeEquipPatch
{
    private static void Prefix(VisEquipment __instance, GameObject item)
    {
        // Includes inactive children; only objects carrying the marker component are rebuilt.
        foreach (var holder in item.GetComponentsInChildren<NovaCapeSimulation>(true))
        {
            var smr = holder.GetComponent<SkinnedMeshRenderer>();
            var cloth = holder.GetComponent<MagicaCloth2.MagicaCloth>();
            if (smr == null || cloth == null) continue;
            // The mesh is chosen by whether the body model index is 1, then bound to the body's
            // own bones and root.
            var mesh = CrimsonCape.LoadMesh(__instance.GetModelIndex() == 1);
            smr.sharedMesh = mesh;
            smr.bones = __instance.m_bodyModel.bones;
            smr.rootBone = __instance.m_bodyModel.rootBone;
            // Bounds grow by 0.006 on each size axis beyond the mesh's own.
            smr.localBounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * .006f);
            var data = cloth.GetSerializeData2();
            foreach (var setup in data.initData.clothSetupDataList)
            {
                // The cloth setup data and selection positions are pointed at the new mesh,
                // position by position per vertex.
                setup.originalMesh = mesh;
                setup.vertexCount = mesh.vertexCount;
            }
            var vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
                data.selectionData.positions[i] = new Unity.Mathematics.float3(vertices[i].x, vertices[i].y, vertices[i].z);
        }
    }
}

/// <summary>
/// Empty marker that identifies cape objects for the cloth patches.
/// </summary>
internal sealed class NovaCapeSimulation : MonoBehaviour { }

[HarmonyPatch(typeof(MagicaCloth2.MagicaCloth), "BuildAndRun")]
internal static class NovaCapeCollisionPatch
{
    /// <summary>
    /// Walks up from the transform through its parents and returns true at the first leg, foot or
    /// toe bone name; for example, any child of LeftFoot counts.
    /// </summary>
    internal static bool IsLeg(Transform? transform)
    {
        for (var current = transform; current != null; current = current.parent)
        {
            string name = current.name;
            if (name == "LeftUpLeg" || name == "RightUpLeg" || name == "LeftLeg" || name == "RightLeg" ||
                name == "LeftFoot" || name == "RightFoot" || name.StartsWith("LeftToe", StringComparison.Ordinal) ||
                name.StartsWith("RightToe", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static void Prefix(MagicaCloth2.MagicaCloth __instance)
    {
        if (__instance.GetComponent<NovaCapeSimulation>() == null) return;
        var collisions = __instance.SerializeData.colliderCollisionConstraint;
        if (collisions.colliderList == null) return;
        // Before the cloth is built, drops null colliders and those on or under leg bones from the
        // cape's collider list.
        collisions.colliderList = collisions.colliderList
            .Where(collider => collider != null && !IsLeg(collider.transform))
            .ToList();
    }
}
