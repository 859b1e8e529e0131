/*
 * Hooks card focus, unfocus, selection and successful play so the claw overlay reacts to the cards
 * listed in TargetCardIds. Focusing or selecting such a card calls Show, and playing one
 * successfully calls Play for the lunge. Unfocusing calls Hide unless a card was still selected
 * just before the unfocus ran. The focused card and the selection state are read through helpers
 * in the veil patches, which return null or false on failure. Each Prepare lets Harmony skip its
 * patch when the target method cannot be found.
 */
using HarmonyLib;

namespace NightmareClan.Plugin.Patches;

internal static class EnterDreamClawsVfx
{
    internal static bool IsTargetCard(CardState card)
        => CardIdMatcher.IsTarget(card, TargetCardIds);

    /// <summary>
    /// These ids go to CardIdMatcher.IsTarget. This list is separate from the veil's list, so a
    /// card can trigger one effect without the other.
    /// </summary>
    private static readonly string[] TargetCardIds = new[]
    {
        "SpellGhostHaunt",
        "SpellUndying",
    };
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "FocusCardInternal")]
internal static class EnterDreamClawsFocusPatch
{
    private static bool Prepare()
        => PatchGuard.Method(typeof(CommonSelectionBehavior), "FocusCardInternal",
            "[Claws]", "悬停爪效关闭");

    [HarmonyPostfix]
    private static void Postfix(CommonSelectionBehavior __instance)
    {
        try
        {
            if (EnterDreamClawsVfx.IsTargetCard(EnterDreamFocusPatch.ReadFocused(__instance)))
            {
                EnterDreamClawsOverlay.Show();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[Claws] Focus 补丁失败: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "UnFocusCardInternal")]
internal static class EnterDreamClawsUnfocusPatch
{
    private static bool Prepare()
        => PatchGuard.Method(typeof(CommonSelectionBehavior), "UnFocusCardInternal",
            "[Claws]", "爪效收不回去");

    /// <summary>
    /// The selection state is read before the original method runs, and Harmony passes __state from
    /// this prefix to the postfix.
    /// </summary>
    private static void Prefix(CommonSelectionBehavior __instance, out bool __state)
    {
        __state = EnterDreamUnfocusPatch.SafeIsSelected(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(bool __state)
    {
        try
        {
            // If a card was selected, the claws stay out; only a plain unfocus retracts them.
            if (__state)
            {
                return;
            }
            EnterDreamClawsOverlay.Hide();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[Claws] UnFocus 补丁失败: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "SelectCardInternal")]
internal static class EnterDreamClawsSelectPatch
{
    private static bool Prepare()
        => PatchGuard.Method(typeof(CommonSelectionBehavior), "SelectCardInternal",
            "[Claws]", "点选兜底关闭");

    [HarmonyPostfix]
    private static void Postfix(CommonSelectionBehavior __instance)
    {
        try
        {
            // Selection reads the focused card field, not a separately chosen card.
            if (EnterDreamClawsVfx.IsTargetCard(EnterDreamFocusPatch.ReadFocused(__instance)))
            {
                EnterDreamClawsOverlay.Show();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[Claws] Select 补丁失败: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(CardManager), "PlayAnyCard")]
internal static class EnterDreamClawsPlayPatch
{
    private static bool Prepare()
        => PatchGuard.Method(typeof(CardManager), "PlayAnyCard",
            "[Claws]", "打出收爪关闭");

    [HarmonyPostfix]
    private static void Postfix(CardState cardState, bool __result)
    {
        try
        {
            // __result is the original method's return value, so a play that did not go through
            // causes no lunge.
            if (__result && EnterDreamClawsVfx.IsTargetCard(cardState))
            {
                EnterDreamClawsOverlay.Play();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[Claws] Play 补丁失败: {e.Message}");
        }
    }
}
