/*
 * Drives the dream veil from card interaction for the cards listed in EnterDreamVfx. Focusing or
 * selecting such a card raises the veil, and unfocusing lowers it unless a card was selected
 * beforehand. A successful play of such a card triggers the smile. The focus patch owns an
 * accessor for the behaviour's focused-card field and exposes ReadFocused and the shared method
 * check. The unfocus patch exposes SafeIsSelected. The claw patches reuse all three, and the two
 * readers return null or false on failure.
 */
using HarmonyLib;

namespace NightmareClan.Plugin.Patches;

internal static class EnterDreamVfx
{
    internal static bool IsTargetCard(CardState card)
        => CardIdMatcher.IsTarget(card, TargetCardIds);

    private static readonly string[] TargetCardIds = new[]
    {
        "SpellDevilVoice",
        "SpellDevilPower",
        "SpellDevilRealm",
    };
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "FocusCardInternal")]
internal static class EnterDreamFocusPatch
{
    /// <summary>
    /// Harmony field-reference delegate that reads the private focusedCardState field directly on
    /// each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<CommonSelectionBehavior, CardState>
        FocusedCard = AccessTools.FieldRefAccess<CommonSelectionBehavior, CardState>(
            "focusedCardState");

    private static bool Prepare() => Guard("FocusCardInternal");

    /// <summary>
    /// Lets the other patch classes run the same method check with this file's log tag and
    /// consequence text.
    /// </summary>
    internal static bool GuardPublic(string method) => Guard(method);

    /// <summary>
    /// Returns null instead of throwing when the field cannot be read.
    /// </summary>
    internal static CardState ReadFocused(CommonSelectionBehavior behavior)
    {
        try
        {
            return FocusedCard(behavior);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static bool Guard(string method)
        => PatchGuard.Method(typeof(CommonSelectionBehavior), method,
            "[EnterDream]", "雾效开关失效");

    [HarmonyPostfix]
    private static void Postfix(CommonSelectionBehavior __instance)
    {
        try
        {
            // Reads the field directly; any failure is caught below and logged.
            if (EnterDreamVfx.IsTargetCard(FocusedCard(__instance)))
            {
                EnterDreamOverlay.ShowVeil();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[EnterDream] Focus 补丁失败: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "UnFocusCardInternal")]
internal static class EnterDreamUnfocusPatch
{
    private static bool Prepare() => EnterDreamFocusPatch.GuardPublic("UnFocusCardInternal");

    private static void Prefix(CommonSelectionBehavior __instance, out bool __state)
    {
        // Captured before the original runs, then passed to the postfix by Harmony.
        __state = SafeIsSelected(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(bool __state)
    {
        try
        {
            if (__state)
            {
                return;
            }
            EnterDreamOverlay.HideVeil();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[EnterDream] UnFocus 补丁失败: {e.Message}");
        }
    }

    /// <summary>
    /// A failed check counts as not selected, so the veil is lowered in that case.
    /// </summary>
    internal static bool SafeIsSelected(CommonSelectionBehavior behavior)
    {
        try
        {
            return behavior.IsCardSelected();
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}

[HarmonyPatch(typeof(CommonSelectionBehavior), "SelectCardInternal")]
internal static class EnterDreamSelectPatch
{
    private static bool Prepare() => EnterDreamFocusPatch.GuardPublic("SelectCardInternal");

    [HarmonyPostfix]
    private static void Postfix(CommonSelectionBehavior __instance)
    {
        try
        {
            if (EnterDreamVfx.IsTargetCard(EnterDreamFocusPatch.ReadFocused(__instance)))
            {
                EnterDreamOverlay.ShowVeil();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[EnterDream] Select 补丁失败: {e.Message}");
        }
    }
}

[HarmonyPatch(typeof(CardManager), "PlayAnyCard")]
internal static class EnterDreamPlayPatch
{
    private static bool Prepare()
        => PatchGuard.Method(typeof(CardManager), "PlayAnyCard", "[EnterDream]", "打出笑脸关闭");

    [HarmonyPostfix]
    private static void Postfix(CardState cardState, bool __result)
    {
        try
        {
            // Only a successful play of a target card triggers the smile.
            if (__result && EnterDreamVfx.IsTargetCard(cardState))
            {
                EnterDreamOverlay.PlaySmile();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[EnterDream] Play 补丁失败: {e.Message}");
        }
    }
}
