/*
 * Holds three relic effects. The first draws cards after each unit-ability or room-ability card is
 * played. The second grants energy for the first played card of a chosen type in each turn; it
 * remembers the turn it last fired and clears that at each combat start. The third removes a
 * configured status from all living friendly units in every room at end of turn, after its test
 * confirms at least one unit has it. The first two refuse in preview mode, and each effect calls
 * NotifyRelicTriggered before acting.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using NightmareClan.Plugin.Common;

namespace NightmareClan.Plugin.RelicEffects;

/// <summary>
/// 每次打出单位技能或房间技能牌后，抽 cardsToDraw 张牌（默认 1）。
/// </summary>
public sealed class RelicEffectDrawOnAbilityUsed : RelicEffectBase, ICardPlayedRelicEffect
{
    /// <summary>
    /// Initialize overwrites this default with param_int, whatever that value is.
    /// </summary>
    private int cardsToDraw = 1;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var descriptions = new PropDescriptions();
        var attachedKey = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        descriptions[attachedKey] = new PropDescription("Num Cards To Draw", "", null, false);
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardsToDraw = relicEffectData.GetParamInt();
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        var playedCard = relicEffectParams.cardState;
        if (playedCard == null || coreGameManagers == null)
        {
            return false;
        }

        if (coreGameManagers.GetSaveManager()?.PreviewMode ?? false)
        {
            return false;
        }

        // Only unit-ability and room-ability cards pass; any other played card returns false.
        return playedCard.IsUnitAbility() || playedCard.IsRoomAbility();
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Preview is checked again here because this coroutine is the step that changes game
        // state.
        if (coreGameManagers.GetSaveManager()?.PreviewMode ?? false)
        {
            yield break;
        }

        NotifyRelicTriggered(coreGameManagers.GetRelicManager(), null, string.Empty, false, 0f);
        coreGameManagers.GetCardManager().DrawCards(cardsToDraw, null, CardType.Invalid, -1);
    }
}


/// <summary>
/// 每回合第一张符合 param_card_type 的牌打出后 +<c>energy</c> 能量（默认 1）。
/// </summary>
public sealed class RelicEffectEnergyOnFirstCardTypeEachTurn : RelicEffectBase, ICardPlayedRelicEffect, IStartOfCombatRelicEffect
{
    private int energy = 1;
    /// <summary>
    /// Left as Invalid when no type is configured, and that value turns the type filter off.
    /// </summary>
    private CardType cardType = CardType.Invalid;
    /// <summary>
    /// int.MinValue serves as a "not yet fired" marker. It never equals a turn count, and it is
    /// set again at the start of each combat, so the first matching play in a combat passes.
    /// </summary>
    private int lastTurn = int.MinValue;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var descriptions = new PropDescriptions();
        var valueKey = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        descriptions[valueKey] = new PropDescription("Energy Amount", "", null, false);
        var typeKey = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType);
        descriptions[typeKey] = new PropDescription("Played Card Type Filter", "", null, false);
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        energy = relicEffectData.GetParamInt();
        cardType = relicEffectData.GetParamCardType();
        lastTurn = int.MinValue;
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams.cardState == null || coreGameManagers == null)
        {
            return false;
        }

        if (coreGameManagers.GetSaveManager()?.PreviewMode ?? false)
        {
            return false;
        }

        // With cardType Invalid this check is skipped, so every played card type can trigger the
        // energy.
        if (cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardType)
        {
            return false;
        }

        // Passes when the current turn differs from the one saved in ApplyEffectOnCardPlayed.
        // Example: firing on turn 2 sets lastTurn to 2, so later plays on turn 2 fail and the
        // first matching play on turn 3 passes.
        return coreGameManagers.GetCombatManager().GetTurnCount() != lastTurn;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (coreGameManagers.GetSaveManager()?.PreviewMode ?? false)
        {
            yield break;
        }

        // The turn is saved in the apply step, not the test, so a passing test that is not
        // followed by this coroutine does not use up the turn.
        lastTurn = coreGameManagers.GetCombatManager().GetTurnCount();
        NotifyRelicTriggered(coreGameManagers.GetRelicManager(), null, string.Empty, false, 0f);
        coreGameManagers.GetPlayerManager().AddEnergy(energy, false);
    }

    public bool TestEffectStartOfCombat(StartOfCombatRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always true so that the reset below runs at every combat start.
        return true;
    }

    public IEnumerator ApplyEffectStartOfCombat(StartOfCombatRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Turn counts start over in every combat, so last combat's turn must not block this one.
        lastTurn = int.MinValue;
        yield break;
    }
}

/// <summary>
/// 回合结束时，移除所有楼层友方单位身上的指定状态（只取 param_status_effects 第一项的 id）。
/// </summary>
public sealed class RelicEffectRemoveStatusAllFloorsEndOfTurn : RelicEffectBase, ITurnPhaseEndOfTurnRelicEffect
{
    // 要移除的状态 id
    private string statusId = string.Empty;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var descriptions = new PropDescriptions();
        var key = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects);
        descriptions[key] = new PropDescription("Status Effect To Remove (only the first entry's id is used)", "", null, false);
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // Cleared first so a re-initialized effect keeps no old ID. Only the first entry is read,
        // and a null ID is stored as empty.
        statusId = string.Empty;
        var effects = relicEffectData.GetParamStatusEffects();
        if (effects != null && effects.Length > 0 && effects[0] != null)
        {
            statusId = effects[0].statusId ?? string.Empty;
        }

        // An empty ID makes both the end-of-turn test and the apply step return early, so the
        // relic does nothing.
        if (string.IsNullOrEmpty(statusId))
        {
            Plugin.Logger.LogWarning("[RelicRemoveStatus] param_status_effects 为空，这个遗物效果不会做任何事。");
        }
    }

    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (string.IsNullOrEmpty(statusId) || coreGameManagers == null)
        {
            return false;
        }

        // Returns true as soon as one living friendly unit in any room has at least one stack.
        // With no such unit, the relic does not fire and no trigger notice appears.
        foreach (var unit in CharacterQuery.CollectAllFriendlyUnits(
                     coreGameManagers.GetRoomManager(),
                     coreGameManagers.GetMonsterManager()))
        {
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            if (unit.GetStatusEffectStacks(statusId) > 0)
            {
                return true;
            }
        }

        return false;
    }

    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (string.IsNullOrEmpty(statusId) || coreGameManagers == null)
        {
            yield break;
        }

        // The notice is shown before any removal, so it appears even if every removal then fails.
        NotifyRelicTriggered(coreGameManagers.GetRelicManager(), null, string.Empty, false, 0f);

        var units = CharacterQuery.CollectAllFriendlyUnits(
            coreGameManagers.GetRoomManager(),
            coreGameManagers.GetMonsterManager());
        int removed = 0;
        foreach (var unit in units)
        {
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            // The test's result is not passed into this method, so each unit is checked again here
            // and units without the status are skipped.
            if (unit.GetStatusEffectStacks(statusId) <= 0)
            {
                continue;
            }

            try
            {
                unit.RemoveStatusEffect(statusId, -1, true);
                // Counts units, not stacks, and increments only after RemoveStatusEffect returns
                // without throwing.
                removed++;
                try
                {
                    unit.UpdateCharacterStateUI();
                }
                catch (Exception exUi)
                {
                    // UI 刷新失败不应回滚已发生的清除。
                    Plugin.Logger.LogWarning("[RelicRemoveStatus] 刷新单位 UI 失败：" + exUi.Message);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[RelicRemoveStatus] 移除 " + statusId + " 失败：" + ex.Message);
            }
        }

        // The summary line is logged only when at least one unit changed.
        if (removed > 0)
        {
            Plugin.Logger.LogInfo($"[RelicRemoveStatus] 回合结束：{removed} 个友方单位移除了 {statusId}。");
        }
    }
}
