/*
 * Harmony postfix on RelicManager.ApplyPurgeCardsEffects. After the game applies a relic's purge,
 * and only if that relic carries one of the two starter-deck purge effects, it removes from the
 * saved deck every non-champion Starter-rarity card linked to the main clan, or to the sub clan
 * when one is set. Prepare checks that the target method exists before patching. Any exception is
 * logged and swallowed, so the game's own purge result stands.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace NightmareClan.Plugin.Patches;

/// <summary>
/// 初始牌组清除兼容补丁。
///
/// 「去除初始卡牌」(RelicEffectPurgeStarterDeck) 与 RelicEffectPurgeStarterDeckMatchingFilter
/// 生效后（RelicManager.ApplyPurgeCardsEffects），
/// 本补丁接在其后：再把当前氏族（含副氏族）的初始牌清掉。
/// </summary>
[HarmonyPatch(typeof(RelicManager), "ApplyPurgeCardsEffects")]
internal static class StarterDeckPurgeCompatPatch
{
    /// <summary>
    /// Harmony calls Prepare before patching, and a false result skips this patch.
    /// </summary>
    private static bool Prepare()
    {
        return PatchGuard.Method(typeof(RelicManager), "ApplyPurgeCardsEffects", "[StarterDeck]", "「移除初始牌组」遗物不会连带清掉本氏族的初始牌");
    }

    [HarmonyPostfix]
    private static void Postfix(RelicManager __instance, RelicState relic)
    {
        try
        {
            if (relic == null)
            {
                return;
            }

            if (!relic.HasEffectOfType<RelicEffectPurgeStarterDeck>() &&
                !relic.HasEffectOfType<RelicEffectPurgeStarterDeckMatchingFilter>())
            {
                return;
            }

            // saveManager is a private field of RelicManager, so it is read through Traverse.
            SaveManager saveManager = Traverse.Create(__instance).Field<SaveManager>("saveManager").Value;
            if (saveManager == null)
            {
                return;
            }

            List<CardState> deckState = saveManager.GetDeckState();
            if (deckState == null)
            {
                return;
            }

            string mainClassId = GetClassId(saveManager.GetMainClass());
            string subClassId = GetClassId(saveManager.GetSubClass());
            // When the main clan ID is empty, restrictToClan is false and every non-champion
            // Starter card is removed, whatever clan it belongs to.
            bool restrictToClan = !string.IsNullOrEmpty(mainClassId);

            // 只动主氏族 + 副氏族的非勇者初始牌。
            int removed = deckState.RemoveAll(card =>
                card != null
                && !card.IsChampionCard()
                && card.GetRarity() == CollectableRarity.Starter
                && (!restrictToClan
                    || card.GetLinkedClassID() == mainClassId
                    || (!string.IsNullOrEmpty(subClassId) && card.GetLinkedClassID() == subClassId)));

            if (removed > 0)
            {
                Plugin.Logger.LogInfo($"[StarterDeck] Relic '{relic.GetRelicDataID()}' purged {removed} starter card(s) of clan '{mainClassId}'.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[StarterDeck] 初始牌组清除补丁失败: {ex}");
        }
    }

    private static string GetClassId(ClassData classData)
    {
        if (classData == null)
        {
            return string.Empty;
        }

        // The ID is taken through IDataID. A null class gives an empty string earlier, which the
        // caller treats as no clan.
        IDataID dataId = classData;
        return dataId != null ? dataId.GetID() : classData.name;
    }
}
