using HarmonyLib;
using UnityEngine;

namespace NovaChitinArmor;

/// <summary>
/// The cape keeps ordinary Cold off. The complete set, with PreventWet on, keeps new Wet off and dries
/// existing Wet as fast as a campfire does.
/// </summary>
internal static class WeatherProtection
{
    private static StatusEffect cape;

    /// <summary>
    /// The cape's equip effect, made once.
    /// </summary>
    internal static StatusEffect CapeEffect()
    {
        if (cape == null)
        {
            cape = ScriptableObject.CreateInstance<StatusEffect>();
            cape.name = "SE_NovaCrimsonCape";
            cape.m_name = "$nca_cape_effect";
        }
        return cape;
    }

    internal static bool KeepsOff(Character character, string effect) => effect switch
    {
        "Cold" => cape != null && character.GetSEMan().HaveStatusEffect(cape.name),
        "Wet" => ArmorConfig.WetProtection.Value && PearlBonus.Effect != null && character.GetSEMan().HaveStatusEffect(PearlBonus.Effect.name),
        _ => false
    };
}

/// <summary>
/// Skipping the original leaves the effect off; Freezing and every other effect pass.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect))]
internal static class NovaWeatherEffectPatch
{
    private static bool Prefix(Character ___m_character, StatusEffect statusEffect) => !WeatherProtection.KeepsOff(___m_character, statusEffect.name);
}

/// <summary>
/// The protected set counts as a fire for drying, so existing Wet runs out at the game's campfire rate.
/// </summary>
[HarmonyPatch(typeof(SE_Wet), "NearFire")]
internal static class NovaWetDryingPatch
{
    private static void Postfix(Character ___m_character, ref bool __result) => __result |= WeatherProtection.KeepsOff(___m_character, "Wet");
}
