/*
 * Room modifier that reacts to character triggers. On an OnDeath trigger for any character other
 * than the pyre heart, outside preview, it adds copies of the CurseDespairBell card to a pile.
 * ResolveCard looks the card up again on each death. The pile comes from param_int and the copy
 * count from param_int2. Two static flags, shared by all instances, make the missing-card warning
 * and the found-card message each log only once.
 */
using System;
using System.Collections;

namespace NightmareClan.Plugin.RoomModifiers
{
    /// <summary>
    /// 时间变换幻盘：每有一个单位（炼火心除外）死亡，把卡 <c>CurseDespairBell</c>
    /// 加入 param_int 指定的牌堆（为负时用 <see cref="DefaultPile"/>），
    /// 每个单位加 param_int2 张（至少 1 张）。预览模式下不生效。
    /// </summary>
    public sealed class RoomStateAddCardOnUnitDeath
        : RoomStateModifierBase, IRoomStateOnCharacterTriggerModifier, ILocalizationParamInt
    {
        public const string CardId = "CurseDespairBell";
        private const int DefaultPile = 3;
        private static bool _resolvedLogged;
        private static bool _warned;

        private static CardData ResolveCard(AllGameData allGameData)
        {
            if (allGameData == null)
            {
                return null;
            }

            // 1) 精确导出名。
            var exportedName = "TorsaLor.NightmareClan-Card-CurseDespairBell";
            // Lookups run from most to least exact: the exported name through FindCardDataByName,
            // the same string through FindCardData, then a scan of every card's asset key. The
            // first hit is returned.
            var data = allGameData.FindCardDataByName(exportedName);
            if (data != null)
            {
                return data;
            }

            // 2) 兜底的逻辑名重载。
            data = allGameData.FindCardData(exportedName);
            if (data != null)
            {
                return data;
            }

            // 3) 终极兜底：按资产名后缀遍历全部卡牌数据。
            var suffix = "-Card-CurseDespairBell";
            foreach (var candidate in allGameData.GetAllCardData())
            {
                string assetKey = candidate != null ? candidate.GetAssetKey() : null;
                // The suffix match ignores case and accepts any prefix, so the first matching card
                // in GetAllCardData's order wins.
                if (!string.IsNullOrEmpty(assetKey) && assetKey.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        public IEnumerator ApplyCharacterTriggerModification(
            CharacterTriggerData.Trigger trigger,
            CharacterState affectedCharacter,
            CharacterState.FireTriggersData fireTriggersData,
            ICoreGameManagers coreGameManagers)
        {
            if (trigger != CharacterTriggerData.Trigger.OnDeath || coreGameManagers == null)
            {
                yield break;
            }

            if (affectedCharacter == null
                || affectedCharacter.IsPyreHeart())
            {
                yield break;
            }

            var saveManager = coreGameManagers.GetSaveManager();
            // Both the save manager's and the dying character's preview flags are checked, so
            // simulated deaths add no cards.
            if (saveManager == null || saveManager.PreviewMode || affectedCharacter.PreviewMode)
            {
                yield break;
            }

            var cardManager = coreGameManagers.GetCardManager();
            CardData card = ResolveCard(coreGameManagers.GetAllGameData());
            if (card == null || cardManager == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Logger.LogWarning($"[ZoetropeDream] 找不到卡 {CardId} 或 CardManager，本次不加牌。");
                }
                yield break;
            }

            if (!_resolvedLogged)
            {
                _resolvedLogged = true;
                Plugin.Logger.LogInfo($"[ZoetropeDream] 已定位卡 {CardId} → 资产名 {card.GetAssetKey()}。");
            }

            // Only a negative param_int falls back to DefaultPile. Zero and positive values are
            // cast straight to CardPile.
            int pile = GetParamInt();
            if (pile < 0)
            {
                pile = DefaultPile;
            }

            // Zero or negative param_int2 becomes 1, so each death adds at least one card. For
            // example, param_int2 of 3 adds three copies per death.
            int each = GetParamInt2();
            if (each <= 0)
            {
                each = 1;
            }

            // A single AddCardUpgradingInfo is created and passed to every copy added in this
            // loop.
            var upgradeInfo = new CardManager.AddCardUpgradingInfo();
            for (int i = 0; i < each; i++)
            {
                cardManager.AddNewCard(
                    card,
                    (CardPile)pile,
                    false,
                    true,
                    upgradeInfo,
                    true);
            }

            yield break;
        }
    }
}
