/*
 * Scales the integer that card text shows for a trigger by the relic fire-count bonus, after the
 * game has computed that integer.
 */
using HarmonyLib;

namespace NightmareClan.Plugin.Patches;

[HarmonyPatch(typeof(CardTextReplacements), nameof(CardTextReplacements.GetCardTextReplacementIntegerValue))]
internal static class CardTextTriggerDoublingPatch
{
    /// <summary>
    /// Harmony skips this patch when Prepare returns false.
    /// </summary>
    private static bool Prepare()
    {
        return PatchGuard.Method(typeof(CardTextReplacements), nameof(CardTextReplacements.GetCardTextReplacementIntegerValue),
            "[CardText]", "触发次数翻倍不再体现在卡面数值上");
    }

    /// <summary>
    /// Only a trigger with a positive bonus changes the value: a number of 3 with a bonus of 1
    /// shows 6, and powerModified is set to true.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(ILocalizationEffectPower localizationEffectPower,
                                RelicManager relicManager,
                                TranslationToken token,
                                ref int? __result,
                                ref bool powerModified)
    {
        // Any exception is swallowed, so a failure leaves the displayed value as the game computed
        // it.
        try
        {
            if (!__result.HasValue || relicManager == null) return;
            if (localizationEffectPower is not CharacterTriggerData triggerData) return;
            if (token is not TranslationTokenCardText cardTextToken || cardTextToken.elements == null) return;
            if (cardTextToken.elements.Count == 0) return;
            // 只处理首元素是数字的卡面文本 token。
            if (cardTextToken.elements[0].ElementType != TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Number) return;

            int bonusFireCount = relicManager.GetTriggerFireCountModifier(triggerData.GetTrigger());
            if (bonusFireCount <= 0) return;

            __result *= 1 + bonusFireCount;
            powerModified = true;
        }
        catch
        {
        }
    }
}
