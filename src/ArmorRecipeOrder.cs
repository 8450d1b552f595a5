/*
 * Reorders the crafting list after the game builds it, moving this mod's four armour recipes to
 * follow the last row of the same item type. The new order is then written back into the game's
 * list, and each row's RectTransform is repositioned to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NovaChitinArmor;

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class NovaArmorRecipeOrderPatch
{
    /// <summary>
    /// Private InventoryGui fields read through reflection: the available recipe rows and the
    /// vertical spacing between rows.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Recipes =
        AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly System.Reflection.FieldInfo Space =
        AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
    /// <summary>
    /// Looked up once from the runtime type of the first row and reused on later calls.
    /// </summary>
    private static System.Reflection.PropertyInfo recipeProperty;
    private static System.Reflection.PropertyInfo elementProperty;

    /// <summary>
    /// Ordered to run after other postfixes, so its moves apply to their final order.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("exampleauthor.PerfectCraftTable")]
    private static void Postfix(InventoryGui __instance)
    {
        // A list with fewer than two rows has nothing to reorder.
        if (Recipes.GetValue(__instance) is not System.Collections.IList entries || entries.Count < 2) return;
        if (recipeProperty == null)
        {
            var type = entries[0].GetType();
            recipeProperty = AccessTools.Property(type, "Recipe");
            elementProperty = AccessTools.Property(type, "InterfaceElement");
        }
        var reordered = entries.Cast<object>().ToList();
        ArmorRecipeOrder.Group(reordered, e => (Recipe)recipeProperty.GetValue(e));
        var space = (float)Space.GetValue(__instance);
        // Each row sits index times the spacing below the top, so displayed position follows list
        // order.
        for (var index = 0; index < reordered.Count; index++)
        {
            entries[index] = reordered[index];
            if (elementProperty.GetValue(reordered[index]) is GameObject element && element
                && element.transform is RectTransform transform)
                transform.anchoredPosition = new Vector2(0f, -index * space);
        }
    }
}

// Keep the armour family adjacent while preserving the existing order in every
// other type group.
internal static class ArmorRecipeOrder
{
    private static readonly HashSet<string> Own = new()
    {
        "ChitinHelmet", "ChitinChest", "ChitinLegs", "ChitinCape"
    };

    internal static void Group<T>(List<T> entries, Func<T, Recipe> getRecipe)
    {
        // Keep other mods' existing row order. Move only this mod's rows;
        // never re-sort by displayed name, which also changes other mods.
        foreach (var entry in entries.Where(e => Own.Contains(getRecipe(e)?.m_item?.gameObject.name ?? "")).ToList())
        {
            // The moved recipe's item type decides which group it joins.
            var type = getRecipe(entry).m_item.m_itemData.m_shared.m_itemType;
            var old = entries.IndexOf(entry);
            entries.RemoveAt(old);
            // Searched after removal, so the entry cannot match itself.
            var last = entries.FindLastIndex(e => getRecipe(e)?.m_item is { } item && item
                && item.m_itemData.m_shared.m_itemType == type);
            // The entry goes right after the last row of its type, or back at its old index
            // clamped to the shortened list when there is none. For Sword, ChitinHelmet,
            // IronHelmet, Bow, the chitin helmet lands after IronHelmet.
            entries.Insert(last >= 0 ? last + 1 : Math.Min(old, entries.Count), entry);
        }
    }
}
