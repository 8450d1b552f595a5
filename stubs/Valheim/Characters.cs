// Stand-in for the game's characters and status effects (Valheim): Character, Humanoid (equipping with equip
// and set effects), Player (crafting station, known and available recipes, the weather's effects), SEMan,
// StatusEffect, SE_Stats and SE_Wet. Plain: no movement, combat, inventory or network.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    // Seconds until the effect runs out; 0 lasts until it is removed.
    public float m_ttl;
    public float m_time;
    protected Character m_character;

    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new();
}

public class SE_Wet : StatusEffect
{
    // Beside a campfire Wet runs out this many times as fast.
    public float m_campfireDrying = 4f;

    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(NearFire() ? dt * m_campfireDrying : dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool NearFire() => m_character.GetSEMan().HaveStatusEffect("Campfire");
}

public class SEMan(Character character)
{
    private readonly Character m_character = character;
    private readonly List<StatusEffect> m_statusEffects = new();

    // Adds a copy of the effect, or restarts the one the character has when resetTime is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.name);
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        StatusEffect effect = Object.Instantiate(statusEffect);
        effect.name = statusEffect.name;
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(string name) => m_statusEffects.RemoveAll(s => s.name == name) > 0;
    public StatusEffect GetStatusEffect(string name) => m_statusEffects.Find(s => s.name == name);
    public bool HaveStatusEffect(string name) => GetStatusEffect(name) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList()) effect.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

public class Character : MonoBehaviour
{
    private SEMan m_seman;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
}

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    private readonly Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_equipped = new();
    private List<StatusEffect> m_equipmentStatusEffects = new();

    // Wears the item in its slot, shows it and updates the equip and set effects.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        string prefab = item.m_dropPrefab.name;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_visEquipment.SetHelmetItem(prefab); break;
            case ItemDrop.ItemData.ItemType.Chest: m_visEquipment.SetChestItem(prefab); break;
            case ItemDrop.ItemData.ItemType.Legs: m_visEquipment.SetLegItem(prefab); break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_visEquipment.SetShoulderItem(prefab); break;
            case ItemDrop.ItemData.ItemType.Utility: m_visEquipment.SetUtilityItem(prefab); break;
            default: return false;
        }
        m_equipped[item.m_shared.m_itemType] = item;
        UpdateEquipmentStatusEffects();
        return true;
    }

    // A set's effect applies once m_setSize pieces of one set name are worn.
    private void UpdateEquipmentStatusEffects()
    {
        var worn = m_equipped.Values.Select(i => i.m_shared).ToList();
        var effects = worn.Select(s => s.m_equipStatusEffect)
            .Concat(worn.Where(s => s.m_setName.Length > 0 && worn.Count(o => o.m_setName == s.m_setName) >= s.m_setSize).Select(s => s.m_setStatusEffect))
            .Where(e => e != null).Distinct().ToList();
        foreach (StatusEffect gone in m_equipmentStatusEffects.Except(effects)) GetSEMan().RemoveStatusEffect(gone.name);
        foreach (StatusEffect effect in effects.Except(m_equipmentStatusEffects)) GetSEMan().AddStatusEffect(effect);
        m_equipmentStatusEffects = effects;
    }
}

public class Player : Humanoid
{
    private readonly HashSet<string> m_knownRecipes = new();
    private CraftingStation m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_visEquipment = GetComponent<VisEquipment>();
        UpdateKnownRecipesList();
    }

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    // The player learns every enabled recipe of the database.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_item))
            m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    // Known, enabled recipes that need no station or the one the player stands at, in database order.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item && IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)
                && (recipe.m_craftingStation == null || m_currentStation != null && recipe.m_craftingStation.m_name == m_currentStation.m_name))
                available.Add(recipe);
    }

    // The weather's effects: rain makes Wet, night cold makes Cold (not beside a fire or in frost), frost
    // makes Freezing, a fire gives Campfire. Then every effect runs for dt seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt, bool rain, bool cold, bool freezing, bool campfire)
    {
        SEMan seman = GetSEMan();
        void Set(string name, bool on)
        {
            if (on) seman.AddStatusEffect(ObjectDB.instance.GetStatusEffect(name), true);
            else seman.RemoveStatusEffect(name);
        }
        if (rain) Set("Wet", true);
        Set("Campfire", campfire);
        Set("Freezing", freezing);
        Set("Cold", cold && !freezing && !campfire);
        seman.Update(dt);
    }
}
