/*
 * Counts the Blight cards in the run's deck, multiplies that count by param_int, and gives every
 * living friendly unit in all rooms that much attack, or max HP when param_bool is true, for the
 * current battle. For each unit's spawner card it then writes the same amount into a card upgrade
 * state, merging into an existing state with the same upgrade ID, so the bonus carries into later
 * battles. TestEffect and ApplyEffect both refuse in preview mode and both call
 * CountBlightsInDeck, so the deck is counted again when the effect actually runs. After all units
 * are handled, the combat manager's trigger queue is run once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NightmareClan.Plugin.Common;

namespace NightmareClan.Plugin.CardEffects;

/// <summary>
/// 程序效果：按牌组里祸患牌的张数，给所有楼层的友方单位本场 +X 攻击（或生命），
/// 并把同量加成写入其召唤卡的永久升级。
/// ---------------------------------------------------------------------------
/// 参数:
///   param_int     每张祸患牌的加成 X
///   param_bool    true = 生命;false(默认) = 攻击
///   param_upgrade 写入召唤卡的升级定义
/// </summary>
public sealed class CardEffectAddPermanentAttackPerBlightAllFloors : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        // param_int = X, param_bool = 目标属性(true=生命 / false=攻击), param_upgrade = 要升级的卡牌升级定义。
        return new PropDescriptions();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectState == null || coreGameManagers == null)
        {
            return false;
        }
        if (coreGameManagers.GetSaveManager()?.PreviewMode ?? false)
        {
            return false; // 预览阶段不执行
        }
        if (cardEffectState.GetParamInt() <= 0)
        {
            Plugin.Logger.LogWarning("[LucidMight] param_int <= 0，跳过。");
            return false;
        }
        if (cardEffectState.GetParamCardUpgradeData() == null)
        {
            Plugin.Logger.LogWarning("[LucidMight] param_upgrade 未解析（升级定义没加载？），跳过本效果。");
            return false;
        }
        // Because the deck is also counted here, a deck with no Blight cards stops the effect
        // before ApplyEffect logs, buffs or runs the trigger queue.
        if (CountBlightsInDeck(coreGameManagers) <= 0)
        {
            Plugin.Logger.LogDebug("[LucidMight] 卡组里没有祸患牌，本次不加攻。");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Repeats the null, parameter and preview checks, so no state is written if this coroutine
    /// runs without a passing TestEffect.
    /// </summary>
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var upgradeData = cardEffectState?.GetParamCardUpgradeData();
        int perBlight = cardEffectState?.GetParamInt() ?? 0;
        // True buffs max HP. False buffs attack, and a null state also gives false, so attack is
        // the default.
        bool healthMode = cardEffectState?.GetParamBool() ?? false;
        if (upgradeData == null || coreGameManagers == null || perBlight <= 0)
        {
            Plugin.Logger.LogWarning("[LucidMight] 缺少升级数据或参数，跳过。");
            yield break;
        }
        var saveManager = coreGameManagers.GetSaveManager();
        var cardManager = coreGameManagers.GetCardManager();
        if (saveManager != null && saveManager.PreviewMode)
        {
            Plugin.Logger.LogDebug("[LucidMight] 预览中，跳过（不写真实状态）。");
            yield break;
        }

        int blightCount = CountBlightsInDeck(coreGameManagers);
        // Example: param_int 2 with 3 Blight cards in the deck gives amount 6, which is applied to
        // each unit and added to each distinct spawner card.
        int amount = perBlight * blightCount;
        Plugin.Logger.LogInfo($"[LucidMight] 庆祝：祸患 {blightCount} 张 × {perBlight} = +{amount} " + (healthMode ? "血量" : "攻击") + "。");
        if (amount <= 0)
        {
            yield break;
        }

        // Units come from every room index the room manager reports, so all floors are covered in
        // one pass.
        var units = CharacterQuery.CollectAllFriendlyUnits(coreGameManagers.GetRoomManager(), coreGameManagers.GetMonsterManager());

        // Several units can share one spawner card. This set makes the permanent upgrade be
        // written once per card per run, while every unit still gets the battle buff. For example,
        // two units from one card each get +6 now, but the card's upgrade grows by 6, not 12.
        var processedCards = new HashSet<CardState>();
        foreach (var unit in units)
        {
            // Null and dead entries get neither the battle buff nor a card upgrade.
            if (unit == null || unit.IsDead)
            {
                continue;
            }
            // unitId is only a label for log lines, and it stays "?" when the unit has no source
            // character data.
            string unitId = "?";
            var sd = unit.GetSourceCharacterData();
            if (sd != null) unitId = sd.GetID();
            // The max-HP buff is a coroutine and is awaited before the loop moves on. The attack
            // buff in the else branch is a plain call that applies at once.
            if (healthMode)
            {
                // 生命加成：用游戏自己的 BuffMaxHP。
                yield return unit.BuffMaxHP(amount, false, null, true);
            }
            else
            {
                unit.BuffDamage(amount, null, true);              // 本场即时 +X 攻击
            }
            try
            {
                unit.UpdateCharacterStateUI();
            }
            catch (Exception exUi)
            {
                // UI 刷新失败不应阻断写入永久升级和回合触发队列
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：刷新单位 UI 失败：" + exUi.Message);
            }

            CardState spawnerCard = null;
            // Spawner lookup, upgrade write, text refresh and hand refresh each have their own
            // try, so one failure logs a warning and affects only this unit.
            try
            {
                spawnerCard = unit.GetSpawnerCard();
            }
            catch (Exception exGet)
            {
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：取 spawnerCard 失败：" + exGet.Message);
            }
            if (spawnerCard == null)
            {
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：spawnerCard 为空（召唤物/无来源卡），"
                    + "当场已加攻，但无法写入永久升级 → 下一场会丢。");
                continue;
            }
            // HashSet.Add returns false for a card already handled in this run, and that is how a
            // repeat is detected.
            if (!processedCards.Add(spawnerCard))
            {
                Plugin.Logger.LogDebug($"[LucidMight] {unitId}：这张卡本场已写过升级，跳过（避免重复叠加）。");
                continue;
            }

            try
            {
                // If this throws, the card text and hand refresh are skipped for this unit,
                // because no new value was written.
                ApplyUpgrade(spawnerCard, upgradeData, amount, unitId, healthMode);
            }
            catch (Exception exUp)
            {
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：写入永久升级失败：{exUp}");
                continue;
            }
            try
            {
                // Refreshes the card text and its copy in hand so the new stats show. A null
                // cardManager skips only the hand refresh.
                spawnerCard.UpdateCardBodyText(saveManager);
            }
            catch (Exception exBody)
            {
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：刷新卡面文本失败：" + exBody.Message);
            }
            try
            {
                cardManager?.RefreshCardInHand(spawnerCard, true, false, false);
            }
            catch (Exception exRefresh)
            {
                Plugin.Logger.LogWarning($"[LucidMight] {unitId}：刷新手牌失败：" + exRefresh.Message);
            }
        }

        // Runs once after the loop, so any triggers queued while units were buffed are processed
        // with all buffs already in place.
        yield return coreGameManagers.GetCombatManager().RunTriggerQueue();
    }

    /// <summary>
    /// 在召唤卡的 CardStateModifiers 上写入一条升级状态（已有同一升级时叠加数值），
    /// 让加成跨战斗保留。
    /// </summary>
    private static void ApplyUpgrade(CardState spawnerCard, CardUpgradeData upgradeData, int amount, string unitId, bool healthMode)
    {
        var cardModifiers = spawnerCard.GetCardStateModifiers();
        CardUpgradeState existing = null;
        // Matches by upgrade data ID and the first match wins, so this method never adds a second
        // state for the same upgrade to a card.
        foreach (var cus in cardModifiers.GetCardUpgrades())
        {
            if (cus != null && cus.GetCardUpgradeDataId() == upgradeData.GetID())
            {
                existing = cus;
                break;
            }
        }

        string target = healthMode ? "血量" : "攻击";
        // Merge example: an existing state holding attack 3 with amount 6 becomes 9. Only the
        // chosen stat changes.
        if (existing != null)
        {
            // 已有同一升级状态时叠加
            if (healthMode)
            {
                int hp = existing.GetAdditionalHP();
                existing.SetAdditionalHP(hp + amount);
                Plugin.Logger.LogDebug($"[LucidMight] {unitId}：卡 {spawnerCard.GetCardDataID()} 已有升级，" +
                    $"血量 {hp} → {hp + amount}。");
            }
            else
            {
                int atk = existing.GetAttackDamage();
                existing.SetAttackDamage(atk + amount);
                Plugin.Logger.LogDebug($"[LucidMight] {unitId}：卡 {spawnerCard.GetCardDataID()} 已有升级，" +
                    $"攻击 {atk} → {atk + amount}。");
            }
            return;
        }

        var upgradeState = new CardUpgradeState();
        // A new state is set up from the upgrade data first, then the bonus is set, and then it is
        // added through the card's modifiers. The AddUpgrade result is only logged.
        upgradeState.Setup(upgradeData, false, false);
        if (healthMode)
        {
            upgradeState.SetAdditionalHP(amount);
        }
        else
        {
            upgradeState.SetAttackDamage(amount);
        }
        bool added = cardModifiers.AddUpgrade(upgradeState, null);
        Plugin.Logger.LogDebug(
            $"[LucidMight] {unitId}：" +
            $"AddUpgrade 返回 {added}，写入 {upgradeData.GetID()}" +
            $"（+{amount} {target}）到卡 {spawnerCard.GetCardDataID()}；" +
            $"卡上升级数 = {cardModifiers.GetCardUpgrades().Count}。");
    }

    /// <summary>
    /// 数本局牌组里祸患牌的张数。
    /// </summary>
    private static int CountBlightsInDeck(ICoreGameManagers coreGameManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        // Without a save manager the count is 0, so TestEffect refuses and ApplyEffect exits
        // before buffing anything.
        if (saveManager == null)
        {
            return 0;
        }

        int count = 0;
        foreach (var deckCard in saveManager.GetDeckState())
        {
            // Only cards of type Blight are counted, and null entries are skipped.
            if (deckCard != null && deckCard.GetCardType() == CardType.Blight)
            {
                count++;
            }
        }

        return count;
    }

}
