using System.Linq;
using UnityEngine;

namespace NovaChitinArmor;

/// <summary>
/// Makes the three chitin pieces one three-piece set. Register runs on every registration pass, so it
/// only sets what an earlier pass may have set already.
/// </summary>
internal static class PearlBonus
{
    private static readonly string[] Pieces = { "ChitinHelmet", "ChitinChest", "ChitinLegs" };
    private static SE_Stats pearl;
    /// <summary>
    /// The effect the set gives, once a pass has handed one to the pieces.
    /// </summary>
    internal static StatusEffect Effect;

    internal static void Register(ObjectDB db)
    {
        if (!ArmorConfig.PearlEnabled.Value) return;
        Effect = SetEffect(db);
        foreach (GameObject item in db.m_items.Where(p => p != null && Pieces.Contains(p.name)))
        {
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_setName = "NovaChitin";
            shared.m_setSize = Pieces.Length;
            shared.m_setStatusEffect = Effect;
        }
    }

    /// <summary>
    /// The configured existing effect when db holds it, else the Pearl effect. An unknown ID is warned
    /// about once.
    /// </summary>
    private static StatusEffect SetEffect(ObjectDB db)
    {
        string id = ArmorConfig.ExistingEffect.Value.Trim();
        if (id.Length > 0)
        {
            StatusEffect existing = db.m_StatusEffects.Find(e => e != null && e.name == id);
            if (existing != null) return existing;
            ArmorConfig.Warn("Set bonus: unknown status effect '" + id + "'; using the Pearl bonus.");
        }
        // One Pearl effect for every database; its resistances follow the config.
        if (pearl == null)
        {
            pearl = ScriptableObject.CreateInstance<SE_Stats>();
            pearl.name = "SE_NovaChitinPearl";
            pearl.m_name = "$nca_pearl";
        }
        // Normal means no change to that damage type, so it is left out.
        pearl.m_mods = new[] { (HitData.DamageType.Pierce, ArmorConfig.Pierce.Value), (HitData.DamageType.Slash, ArmorConfig.Slash.Value) }
            .Where(mod => mod.Item2 != HitData.DamageModifier.Normal)
            .Select(mod => new HitData.DamageModPair { m_type = mod.Item1, m_modifier = mod.Item2 }).ToList();
        if (!db.m_StatusEffects.Contains(pearl)) db.m_StatusEffects.Add(pearl);
        return pearl;
    }
}
