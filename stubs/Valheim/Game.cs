// Stand-in for the game's registries and interface (Valheim): ObjectDB, ZNetScene, Localization,
// InventoryGui's recipe list and the game's stable string hash. Plain: no network, save game or drawing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Items and prefabs are found by the stable hash of their names, through tables built only at
/// certain points. ObjectDB builds its table in Awake and rebuilds it in CopyOtherDB, while
/// ZNetScene builds its table only in Awake. So an item or prefab added to the lists later gives
/// null from GetItemPrefab or GetPrefab until the table is rebuilt. Localize leaves a $word as
/// written when no translation was loaded for it.
/// </summary>
public static class StringExtensionMethods
{
    // The game's hash of prefab and item names, the same on every run and machine.
    public static int GetStableHashCode(this string text)
    {
        int a = 5381, b = a;
        for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
        {
            a = ((a << 5) + a) ^ text[i];
            if (i == text.Length - 1 || text[i + 1] == '\0') break;
            b = ((b << 5) + b) ^ text[i + 1];
        }
        return a + b * 1566083941;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    // Takes over another database's content, as the game does when a world is entered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(string name) => m_StatusEffects.Find(s => s.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    // Switches the language; the words of the old one are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
    }

    public string GetSelectedLanguage() => m_language;

    // Reads a "Key,English,..." table; false when it has no column for the language.
    public bool LoadCSV(TextAsset file, string language)
    {
        var rows = file.text.Split('\n').Select(line => Regex.Matches(line.TrimEnd('\r'), "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)")
            .Select(m => m.Value.StartsWith('"') ? m.Value[1..^1].Replace("\"\"", "\"") : m.Value).ToArray()).ToList();
        int column = System.Array.IndexOf(rows[0], language);
        if (column < 1) return false;
        foreach (string[] row in rows.Skip(1).Where(r => r.Length > column && r[0].Length > 0)) m_translations[row[0]] = row[column];
        return true;
    }

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class InventoryGui : MonoBehaviour
{
    public sealed class RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement)
    {
        public Recipe Recipe { get; } = recipe;
        public ItemDrop.ItemData ItemData { get; } = itemData;
        public GameObject InterfaceElement { get; } = interfaceElement;
    }

    public float m_recipeListSpace = 32f;
    public List<RecipeDataPair> m_availableRecipes = new();

    // Builds one row a recipe, in the given order, row i at y = -i * m_recipeListSpace.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair row in m_availableRecipes) Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();
        for (int i = 0; i < recipes.Count; i++)
        {
            var element = new GameObject("RecipeElement", typeof(RectTransform));
            element.transform.SetParent(transform, false);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -i * m_recipeListSpace);
            m_availableRecipes.Add(new RecipeDataPair(recipes[i], recipes[i].m_item.m_itemData, element));
        }
    }
}
