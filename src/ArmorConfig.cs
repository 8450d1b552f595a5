/*
 * Registers per-recipe and set-bonus settings in a BepInEx config file and later writes the recipe
 * settings onto game Recipe objects. Bind must run first, because it fills the Recipes table that
 * Apply indexes by prefab ID. Apply resolves the station and parses the four per-quality cost
 * strings with Parse. If any string is invalid or names an unknown item, it falls back to the
 * built-in defaults. It then rewrites the recipe's requirements and station fields and reports
 * whether anything changed, and Warn keeps each distinct warning to one log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace NovaChitinArmor;

internal static class ArmorConfig
{
    /// <summary>
    /// Config entries for one armour recipe, keeping the built-in station and four default cost
    /// strings for fallback; Costs holds one entry per quality, 1 to 4.
    /// </summary>
    internal sealed class RecipeSettings
    {
        internal string Id;
        internal string DefaultStation;
        internal string[] Defaults;
        internal ConfigEntry<string> Station;
        internal ConfigEntry<int> Level;
        internal ConfigEntry<string>[] Costs;
    }
    /// <summary>
    /// Keyed by item prefab ID, filled by Bind and read by Apply, which throws for an ID that was
    /// never added.
    /// </summary>
    internal static readonly Dictionary<string, RecipeSettings> Recipes = new();
    internal static ConfigEntry<bool> PearlEnabled;
    internal static ConfigEntry<bool> WetProtection;
    internal static ConfigEntry<bool> ColdProtection;
    internal static ConfigEntry<HitData.DamageModifier> Pierce;
    internal static ConfigEntry<HitData.DamageModifier> Slash;
    internal static ConfigEntry<string> ExistingEffect;

    /// <summary>
    /// Chest and legs share the same default station and costs, but each Add call creates its own
    /// Recipe.&lt;id&gt; section.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Add(config, "ChitinHelmet", "forge", [
            "Chitin:10,Iron:4,DeerHide:1,GreydwarfEye:2", "Chitin:2,Iron:2", "Chitin:4,Iron:4", "Chitin:6,Iron:6"]);
        foreach (var id in new[] { "ChitinChest", "ChitinLegs" })
            Add(config, id, "forge", ["Chitin:10,Iron:4,DeerHide:3,Resin:10", "Chitin:4,Iron:2", "Chitin:6,Iron:4", "Chitin:8,Iron:6"]);
        Add(config, "ChitinCape", "piece_workbench", [
            "Chitin:5,LeatherScraps:10", "Chitin:1,LeatherScraps:2", "Chitin:2,LeatherScraps:3", "Chitin:3,LeatherScraps:5"]);
        PearlEnabled = config.Bind("Set bonus", "Enabled", true,
            "Enable the three-piece Pearl bonus. Restart the game after editing this file.");
        ExistingEffect = config.Bind("Set bonus", "ExistingStatusEffect", "",
            "Optional existing status-effect ID from the game or another mod. Empty uses the configurable Pearl resistances. Unknown IDs fall back to Pearl. Restart required.");
        Pierce = config.Bind("Set bonus", "PierceResistance", HitData.DamageModifier.SlightlyResistant,
            "Piercing damage modifier. Use Normal to disable this resistance.");
        Slash = config.Bind("Set bonus", "SlashResistance", HitData.DamageModifier.SlightlyResistant,
            "Slash damage modifier. Use Normal to disable this resistance.");
        WetProtection = config.Bind("Set bonus", "PreventWet", true,
            "The complete three-piece set prevents new Wet and dries existing Wet at campfire speed. Requires Enabled=true.");
        ColdProtection = config.Bind("Cape bonus", "PreventNightCold", true,
            "Prevent ordinary Cold while wearing the cape. Does not protect from Freezing or frost damage.");
    }

    /// <summary>
    /// The defaults array must have four entries; index 0 is stored under Craft and indexes 1 to 3
    /// under UpgradeTo2 to UpgradeTo4.
    /// </summary>
    private static void Add(ConfigFile config, string id, string station, string[] defaults)
    {
        var settings = new RecipeSettings { Id = id, DefaultStation = station, Defaults = defaults };
        settings.Station = config.Bind("Recipe." + id, "Station", station,
            "Crafting station prefab ID, e.g. forge, piece_workbench, blackforge, piece_artisanstation. Empty = no station. Also used for repairs.");
        settings.Level = config.Bind("Recipe." + id, "MinimumStationLevel", 2,
            new ConfigDescription("Station level for quality 1. Every upgrade requires +1 level.", new AcceptableValueRange<int>(1, 20)));
        settings.Costs = new ConfigEntry<string>[4];
        for (var index = 0; index < 4; index++)
        {
            settings.Costs[index] = config.Bind("Recipe." + id, index == 0 ? "Craft" : "UpgradeTo" + (index + 1), defaults[index],
                "Exact cost for this quality only: PrefabID:amount,PrefabID:amount. Empty = free. Example: Chitin:5,Resin:10. Restart the game to apply.");
        }
        Recipes[id] = settings;
    }

    /// <summary>
    /// Turns a cost string into case-sensitive resource-to-amount pairs, and null or empty gives an
    /// empty map, meaning free. "Chitin:5, Resin:10" gives Chitin 5 and Resin 10, while a missing
    /// colon, blank name, non-integer or amount outside 0 to 1000000 throws FormatException.
    /// </summary>
    internal static Dictionary<string, int> Parse(string value)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in (value ?? "")
                     .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = item.Trim().Split(':');
            if (pair.Length != 2
                || string.IsNullOrWhiteSpace(pair[0])
                || !int.TryParse(pair[1].Trim(), out var amount)
                || amount < 0
                || amount > 1000000)
            {
                throw new FormatException("Expected PrefabID:nonnegativeAmount: " + item);
            }

            var resource = pair[0].Trim();
            // A resource already listed with a positive amount is rejected rather than summed.
            if (result.ContainsKey(resource))
                throw new FormatException("Duplicate resource: " + resource);
            // Zero amounts are accepted but left out, so "Chitin:0" behaves like an empty cost.
            if (amount > 0) result.Add(resource, amount);
        }
        return result;
    }

    private static readonly HashSet<string> Warnings = new();

    /// <summary>
    /// The static set logs each distinct text once for the life of the process, so repeated Apply
    /// calls on the same bad setting add no further lines.
    /// </summary>
    internal static void Warn(string text)
    {
        if (Warnings.Add(text))
            Logger.CreateLogSource("NovaChitinArmor").LogWarning(text);
    }

    /// <summary>
    /// Resolves a station prefab ID to a CraftingStation, returning null for a blank ID or when
    /// nothing matches.
    /// </summary>
    private static CraftingStation FindStation(ObjectDB db, string id, CraftingStation current)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Before ZNetScene exists, the lookup goes straight to the fallback search.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null;
        if (prefab && prefab.GetComponent<CraftingStation>())
            return prefab.GetComponent<CraftingStation>();

        // Fallback for data prefabs; use the normal database as well.
        var label = id == "forge" ? "$piece_forge"
                  : id == "piece_workbench" ? "$piece_workbench"
                  : id == "blackforge" ? "$piece_blackforge" : null;
        // Searches current first, then every recipe's crafting and repair stations, matching the
        // GameObject name or, for the three mapped IDs, the station's name token.
        return new[] { current }.Concat(
                db.m_recipes.Where(r => r)
                  .SelectMany(r => new[] { r.m_craftingStation, r.m_repairStation }))
            .FirstOrDefault(s => s && (s.gameObject.name == id || (label != null && s.m_name == label)));
    }

    /// <summary>
    /// Returns false without modifying the recipe when the station or a resource item cannot be
    /// resolved; otherwise it returns whether any field differed from the configured values.
    /// </summary>
    internal static bool Apply(ObjectDB db, Recipe recipe, string id,
        CraftingStation current = null)
    {
        var settings = Recipes[id];
        var requestedStation = settings.Station.Value.Trim();
        var station = FindStation(db, requestedStation, current);
        // A non-empty name matched nothing, so without ZNetScene the method returns false without
        // warning; otherwise it warns and tries the built-in station.
        if (requestedStation.Length > 0 && !station)
        {
            if (!ZNetScene.instance) return false;
            Warn(id + ": unknown station '" + requestedStation + "'; using " + settings.DefaultStation);
            station = FindStation(db, settings.DefaultStation, current);
            if (!station) return false;
        }

        Dictionary<string, int>[] costs;
        try
        {
            // All four strings are parsed in one try, so a single bad quality replaces every
            // quality with the defaults, not just that one.
            costs = new Dictionary<string, int>[4];
            for (var index = 0; index < 4; index++) costs[index] = Parse(settings.Costs[index].Value);
            foreach (var resource in costs.SelectMany(c => c.Keys).Distinct())
                if (!db.m_items.Any(p => p && p.GetComponent<ItemDrop>() && p.name == resource))
                    throw new FormatException("Unknown resource: " + resource);
        }
        catch (Exception exception)
        {
            Warn(id + ": invalid recipe config (" + exception.Message + "); using default resources.");
            costs = settings.Defaults.Select(Parse).ToArray();
        }
        // Distinct keys in first-appearance order across qualities; for the helmet defaults this
        // is Chitin, Iron, DeerHide, GreydwarfEye.
        var ids = costs.SelectMany(c => c.Keys).Distinct().ToArray();
        // Even default resources must exist in the item database, or the recipe is left unchanged.
        if (ids.Any(resource => !db.m_items.Any(p => p && p.name == resource))) return false;

        var changed = false;
        // The requirement list is rebuilt only when its non-upgrader item names differ from ids in
        // content or order, and rebuilding replaces the whole array, upgrader entries included.
        if (recipe.m_resources == null || !recipe.m_resources
                .Where(r => !r.m_upgraderResource)
                .Select(r => r.m_resItem?.gameObject.name)
                .SequenceEqual(ids))
        {
            recipe.m_resources = ids.Select(resource => new Piece.Requirement
            {
                m_resItem = db.m_items.Find(p => p && p.name == resource).GetComponent<ItemDrop>(),
                m_recover = true
            }).ToArray();
            changed = true;
        }

        // After the check above, these requirements line up index by index with ids.
        var requirements = recipe.m_resources.Where(r => !r.m_upgraderResource).ToArray();
        for (var index = 0; index < ids.Length; index++)
        {
            // Amount per quality, zero where a quality lists no such item; for the helmet defaults
            // Chitin gives 10, 2, 4, 6 and DeerHide gives 1, 0, 0, 0.
            var perQuality = costs.Select(c => c.TryGetValue(ids[index], out var amount) ? amount : 0).ToArray();
            if (requirements[index].m_amount != perQuality[0] || requirements[index].m_amountPerLevel != 0)
                changed = true;
            // The base amount is the quality 1 cost and per-level growth is cleared, while the
            // full per-quality array goes to ChitinCosts.Set.
            requirements[index].m_amount = perQuality[0];
            requirements[index].m_amountPerLevel = 0;
            ChitinCosts.Set(requirements[index], perQuality);
        }
        // Values are compared before being written so the result reflects a real change, and one
        // station serves both crafting and repairs.
        if (recipe.m_craftingStation != station || recipe.m_repairStation != station
            || recipe.m_minStationLevel != settings.Level.Value || !recipe.m_enabled)
            changed = true;
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = settings.Level.Value;
        recipe.m_enabled = true;
        // The result of PotentialUpgrades.Ensure is or'ed in, so a change it reports also makes
        // Apply return true.
        changed |= PotentialUpgrades.Ensure(db, recipe);
        return changed;
    }
}
