/*
 * Gives friendly units on every floor a permanent card upgrade whose negative status entries strip
 * those statuses now and, through the spawner card's modifiers, in later battles.
 * CollectCandidates is the one shared filter: TestEffect counts its result to decide playability,
 * while ApplyEffect and the CollectTargetsForUpgrade override use it as the target list, so all
 * three agree. For each target, ApplyEffect removes every stack of each negatively counted status
 * from the live unit and refreshes its UI. It then deletes any same-id upgrade from the spawner
 * card, adds a fresh CardUpgradeState, and refreshes the card text and hand.
 * AlreadyHasCurrentUpgrade, backed by StatusUpgradesMatch, stops a card that already holds an
 * identical upgrade from being rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NightmareClan.Plugin.Common;

namespace NightmareClan.Plugin.CardEffects
{
    /// <summary>
    /// 持久化版「全层友方 +升级」：目标层 = 全层（而非单层）。
    ///
    /// 写入的是来源卡的 cardStateModifiers（card 生命周期），而不是单位当场属性，
    /// 因此下一场战斗重建单位时仍然生效。本类把目标层收集改成全层。
    /// </summary>
    public sealed class CardEffectAddPermanentUpgradeToAllFriendlyUnits
        : CardEffectAddCardUpgradeToUnits
    {
        /// <summary>
        /// Returns true only when the state and managers exist, no preview is running, the upgrade
        /// parameter resolved, and CollectCandidates finds at least one unit.
        /// </summary>
        public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
        {
            if (cardEffectState == null || coreGameManagers == null)
            {
                return false;
            }

            // 预览里什么都不写。
            if (IsPreviewing(coreGameManagers))
            {
                return false;
            }

            // 没解析到升级定义就整条不启动。
            if (cardEffectState.GetParamCardUpgradeData() == null)
            {
                Plugin.Logger.LogWarning("[LucidFreedom] param_upgrade 未解析（升级定义没加载？），跳过本效果。");
                return false;
            }

            // 只收集目标，有目标才可施放。
            var candidates = new List<CharacterState>();
            // The full filter runs here, including the spawner-card check. If every unit's card
            // already carries the identical upgrade, the count is zero and the card cannot be
            // played.
            CollectCandidates(cardEffectState, coreGameManagers, candidates);
            return candidates.Count > 0;
        }

        /// <summary>和基类一致；生命周期不是 Permanent 时只发出警告。</summary>
        public override void Setup(CardEffectState cardEffectState)
        {
            // upgradeLifetime is read after base.Setup so the warning sees the value the base
            // produced. ApplyEffect never reads this field, so a non-Permanent value only causes
            // this log line.
            base.Setup(cardEffectState);
            if (upgradeLifetime != UnitUpgradeLifetime.Permanent)
            {
                Plugin.Logger.LogWarning($"[LucidFreedom] 升级生命周期解析为 {upgradeLifetime}（预期 Permanent），逻辑上仍按 Permanent 处理。");
            }
        }

        /// <summary>
        /// 升级定义里的减益写成负数 count：当场从单位身上移除对应状态，
        /// 再把升级写进单位来源卡的 card modifier，下一场重建单位时仍生效。
        /// 不走基类的升级流程，完全自己实现；未解析到升级定义则整体跳过。
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
        {
            // The null-conditional sends a null state into the warning branch below instead of
            // throwing.
            CardUpgradeData upgradeData = cardEffectState?.GetParamCardUpgradeData();
            if (upgradeData == null || coreGameManagers == null)
            {
                Plugin.Logger.LogWarning("[LucidFreedom] 缺少升级数据或管理器，跳过。");
                yield break;
            }

            // saveManager is later passed to UpdateCardBodyText. cardManager may be null, which is
            // why its later use goes through the ?. operator.
            SaveManager saveManager = coreGameManagers.GetSaveManager();
            CardManager cardManager = coreGameManagers.GetCardManager();

            if (IsPreviewing(coreGameManagers))
            {
                Plugin.Logger.LogDebug("[LucidFreedom] 预览中，跳过（不写真实状态）。");
                yield break;
            }

            var upgradeTargets = new List<CharacterState>();
            // Targets are recomputed with the same filter as TestEffect, so units that changed
            // between the test and the apply are evaluated again.
            CollectCandidates(cardEffectState, coreGameManagers, upgradeTargets);

            var upgradeStatuses = upgradeData.GetStatusEffectUpgrades();
            Plugin.Logger.LogDebug($"[LucidFreedom] 庆祝触发：目标 {upgradeTargets.Count} 个；"
                                   + $"升级 {upgradeData.GetID()} 的状态项 = "
                                   + DescribeStatusUpgrades(upgradeStatuses));

            // Each target is handled on its own, and refresh failures are logged without stopping
            // the loop. Targets skipped with continue still count toward the total logged after
            // the loop.
            foreach (CharacterState target in upgradeTargets)
            {
                if (target == null || target.IsDead)
                {
                    Plugin.Logger.LogDebug("[LucidFreedom] 跳过：目标为空或已死亡。");
                    continue;
                }

                string name = "?";
                CharacterData src = target.GetSourceCharacterData();
                if (src != null)
                {
                    name = src.GetID();
                }

                // 当场移除：写到实例上。
                foreach (StatusEffectStackData entry in upgradeStatuses)
                {
                    // Only negative entries touch the live unit, and the whole current stack is
                    // removed whatever the magnitude. For example, count -1 against 3 stacks
                    // removes all 3. Positive entries reach the unit only through the card
                    // upgrade.
                    if (entry != null && entry.count < 0)
                    {
                        string statusId = entry.statusId;
                        int unitBefore = target.GetStatusEffectStacks(statusId);
                        Plugin.Logger.LogDebug($"[LucidFreedom] {name}：{statusId} 当前 {unitBefore} 层。");
                        // The zero guard avoids calling RemoveStatusEffect when the unit has no
                        // stacks, for example when the status appears only in the source
                        // definition.
                        if (unitBefore > 0)
                        {
                            target.RemoveStatusEffect(statusId, unitBefore, true);
                        }
                        Plugin.Logger.LogDebug($"[LucidFreedom] {name}：移除后 {statusId} = {target.GetStatusEffectStacks(statusId)} 层。");
                    }
                }
                try
                {
                    // Guarded so that a UI failure cannot abort the coroutine before the permanent
                    // card write.
                    target.UpdateCharacterStateUI();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 刷新单位 UI 失败：{ex.Message}");
                }

                // 持久：写到卡牌 modifier（跨重生存活；状态项可为负）。
                CardState spawnerCard = null;
                try
                {
                    // If this call throws, spawnerCard stays null and the target falls into the
                    // skip branch below.
                    spawnerCard = target.GetSpawnerCard();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 取 spawnerCard 失败：{ex.Message}");
                }

                if (spawnerCard == null)
                {
                    // 不写到实例：实例上的改动不会保留到下一场。
                    Plugin.Logger.LogWarning($"[LucidFreedom] {name}：spawnerCard 为空（召唤物/无来源卡），当场已移除，但无法写入永久升级 → 下一场会恢复。");
                    // The live removal made above still holds for the rest of this battle.
                    continue;
                }

                // 已经写入过「当前状态」的就不再叠加。
                if (AlreadyHasCurrentUpgrade(spawnerCard, upgradeData))
                {
                    Plugin.Logger.LogDebug($"[LucidFreedom] {name}：这张卡已有 {upgradeData.GetID()}（状态项一致），不重复叠加。");
                    continue;
                }

                // 清掉同 id 的**旧版**升级（如早期把减益写成正数 count 的那版）：AddUpgrade 只按 upgradeID 去重，
                // 同一张卡会先叠一份旧的、再加一份新的，互相抵消（状态没净减益）。
                try
                {
                    CardStateModifiers csm = spawnerCard.GetCardStateModifiers();
                    // The snapshot lets RemoveUpgrade change the modifier's list while this loop
                    // walks a separate copy. Every upgrade with this id is removed, whatever its
                    // status entries.
                    var existing = new List<CardUpgradeState>(csm.GetCardUpgrades());
                    foreach (CardUpgradeState upState in existing)
                    {
                        if (upState != null && upState.GetCardUpgradeDataId() == upgradeData.GetID())
                        {
                            csm.RemoveUpgrade(upState);
                            Plugin.Logger.LogDebug($"[LucidFreedom] {name}：移除旧版升级（状态项 = {DescribeStatusUpgrades(upState.GetStatusEffectUpgrades())}），准备重写。");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 清理旧升级失败（继续尝试新写入）：{ex.Message}");
                }

                var upgradeState = new CardUpgradeState();
                // A new upgrade state is built for each card, so no two cards share one instance.
                upgradeState.Setup(upgradeData, false, false);

                // The returned flag is only logged; a false result does not change the flow.
                bool added = spawnerCard.GetCardStateModifiers().AddUpgrade(upgradeState);
                Plugin.Logger.LogDebug($"[LucidFreedom] {name}：AddUpgrade 返回 {added}，"
                                       + $"写入 {upgradeState.GetCardUpgradeDataId()}（其状态项 = {DescribeStatusUpgrades(upgradeState.GetStatusEffectUpgrades())}）到卡 {spawnerCard.GetCardDataID()}；"
                                       + $"卡上升级数 = {spawnerCard.GetCardStateModifiers().GetCardUpgrades().Count}，"
                                       + $"HasUpgrade = {spawnerCard.GetCardStateModifiers().HasUpgrade(upgradeData.GetID())}。");
                try
                {
                    // This read-back of the card's effective statuses exists only for the debug
                    // log, and a failure here is only logged.
                    var effStatuses = new List<StatusEffectStackData>();
                    bool okStatus = spawnerCard.TryGetStatusEffects(effStatuses);
                    Plugin.Logger.LogDebug($"[LucidFreedom] {name}：卡面状态 ok={okStatus} → {DescribeStatusUpgrades(effStatuses)}");
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 回读卡面状态失败：{ex.Message}");
                }
                try
                {
                    // Rebuilds the card's body text so its description reflects the new upgrade.
                    spawnerCard.UpdateCardBodyText(saveManager);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 刷新卡面文本失败：{ex.Message}");
                }

                try
                {
                    // Skipped silently when cardManager is null.
                    cardManager?.RefreshCardInHand(spawnerCard, true, false, false);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[LucidFreedom] 刷新手牌失败：{ex.Message}");
                }
            }

            // This total is the collected target count, including targets skipped inside the loop.
            if (upgradeTargets.Count > 0)
            {
                Plugin.Logger.LogInfo($"[LucidFreedom] 庆祝：{upgradeData.GetID()} 已写入 {upgradeTargets.Count} 个单位的生成卡。");
            }
        }

        /// <summary>
        /// 预览时不落地任何效果（以 SaveManager.PreviewMode 为准）。
        /// </summary>
        private static bool IsPreviewing(ICoreGameManagers coreGameManagers)
        {
            // A null save manager is treated as not previewing.
            SaveManager saveManager = coreGameManagers.GetSaveManager();
            if (saveManager == null)
            {
                return false;
            }

            if (saveManager.PreviewMode)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 目标层=全层。
        /// </summary>
        protected override void CollectTargetsForUpgrade(
            CardEffectState cardEffectState,
            CardEffectParams cardEffectParams,
            List<CharacterState> upgradeTargets,
            ICoreGameManagers coreGameManagers)
        {
            // Replaces the base target collection with the all-floor filter; cardEffectParams is
            // not consulted.
            CollectCandidates(cardEffectState, coreGameManagers, upgradeTargets);
        }

        private static string DescribeStatusUpgrades(List<StatusEffectStackData> statusUpgrades)
        {
            if (statusUpgrades == null || statusUpgrades.Count == 0)
            {
                return "(空！)";
            }
            var parts = new List<string>(statusUpgrades.Count);
            foreach (StatusEffectStackData s in statusUpgrades)
            {
                if (s != null)
                {
                    // Formats each entry as id, signed count and lifetime. An entry for status x
                    // with count -2 from a permanent upgrade gives "x-2/perm"; count 1 otherwise
                    // gives "x+1/temp". Null entries are dropped, so a list holding only nulls
                    // yields an empty string rather than the placeholder.
                    parts.Add($"{s.statusId}{(s.count >= 0 ? "+" : "")}{s.count}" + (s.fromPermanentUpgrade ? "/perm" : "/temp"));
                }
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// 全层友方目标收集。
        /// TestEffect 和 CollectTargetsForUpgrade 共用，保证可施放性判定和实际目标列表一致。
        /// </summary>
        private static void CollectCandidates(CardEffectState cardEffectState, ICoreGameManagers coreGameManagers, List<CharacterState> outTargets)
        {
            outTargets.Clear();           // 可能已在缓冲区残留上次的目标
            if (cardEffectState == null || coreGameManagers == null)
            {
                return;
            }

            // 只在有定义时收集。
            CardUpgradeData upgradeData = cardEffectState.GetParamCardUpgradeData();
            if (upgradeData == null)
            {
                return;
            }

            // The all-floor friendly list is built from the room and monster managers.
            List<CharacterState> all = CharacterQuery.CollectAllFriendlyUnits(coreGameManagers.GetRoomManager(), coreGameManagers.GetMonsterManager());

            Plugin.Logger.LogDebug($"[LucidFreedom] 全层友方单位共 {all.Count} 个，开始筛选。");
            foreach (CharacterState character in all)
            {
                // Dead units, the pyre heart and champions are never targets.
                if (character == null || character.IsDead || character.IsPyreHeart())
                {
                    continue;
                }

                CharacterData data = character.GetSourceCharacterData();
                // A null source definition passes this check, but NeedsAnyStatusRemoval returns
                // false for null, so such units are dropped anyway.
                if (data != null && data.IsChampion())
                {
                    continue;
                }

                // 升级里没有任何一项负数状态能从来源定义上移除就跳过。
                // 用来源角色**定义**的起始状态判定，而不是实例当前的状态。
                if (!NeedsAnyStatusRemoval(data, upgradeData))
                {
                    continue;
                }

                // 权威判据：卡牌词条（升级列表）。
                if (AlreadyHasCurrentUpgrade(character.GetSpawnerCard(), upgradeData))
                {
                    continue;
                }

                outTargets.Add(character);
            }
        }

        /// <summary>
        /// 来源角色定义上是否有需要移除的负数状态项：查的是定义的起始状态，
        /// 不需要运行时单位带着该状态。
        /// </summary>
        private static bool NeedsAnyStatusRemoval(CharacterData sourceData, CardUpgradeData upgradeData)
        {
            if (sourceData == null)
            {
                return false;
            }

            // One qualifying entry is enough, and positive entries are ignored. With entries a:-1
            // and b:+2, a unit defined with starting a qualifies; one defined with only b does
            // not.
            foreach (StatusEffectStackData s in upgradeData.GetStatusEffectUpgrades())
            {
                if (s != null && s.count < 0 && CharacterQuery.HasStartingStatusEffect(sourceData, s.statusId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 卡牌词条（升级列表）里「同 id + 同状态项」的升级已经在 → 已施加，不重复。
        /// 除 upgradeID 外多比一次状态项（覆盖早期减益写成正数 count 的旧版数据）。
        /// </summary>
        private static bool AlreadyHasCurrentUpgrade(CardState spawnerCard, CardUpgradeData upgradeData)
        {
            if (spawnerCard == null || upgradeData == null)
            {
                return false;
            }

            string upgradeId = upgradeData.GetID();
            // A null or empty id never counts as already applied.
            if (string.IsNullOrEmpty(upgradeId))
            {
                return false;
            }

            foreach (CardUpgradeState existing in spawnerCard.GetCardStateModifiers().GetCardUpgrades())
            {
                // The id and the status entries must both match. A same-id upgrade with different
                // entries returns false, so ApplyEffect strips it and writes the current version.
                if (existing != null
                    && existing.GetCardUpgradeDataId() == upgradeId
                    && StatusUpgradesMatch(existing.GetStatusEffectUpgrades(), upgradeData.GetStatusEffectUpgrades()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>两份状态项是否一致（顺序无关；statusId + count + fromPermanentUpgrade 全等）。</summary>
        private static bool StatusUpgradesMatch(List<StatusEffectStackData> left, List<StatusEffectStackData> right)
        {
            if (left == null || right == null)
            {
                // Two null lists count as equal; exactly one null counts as different.
                return left == right;
            }

            if (left.Count != right.Count)
            {
                return false;
            }

            // The comparison ignores order: each left entry must find some right entry with equal
            // id, count and lifetime flag. Any null left entry fails the whole comparison.
            foreach (StatusEffectStackData entry in left)
            {
                if (entry == null)
                {
                    return false;
                }

                bool found = false;
                foreach (StatusEffectStackData other in right)
                {
                    if (other != null
                        && other.statusId == entry.statusId
                        && other.count == entry.count
                        && other.fromPermanentUpgrade == entry.fromPermanentUpgrade)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }
            return true;
        }

    }
}
