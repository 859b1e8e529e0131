/*
 * When a card is played with a last-played cost of N, draws N random cards from this effect's
 * filtered pool and adds each to the pile named by the int parameter. The pyre notification is
 * shown after all N are added. A missing or zero-cost played card adds nothing.
 */
using System.Collections;
using System.Collections.Generic;

namespace NightmareClan.Plugin.CardEffects
{
    /// <summary>
    /// 按「被打出卡的费用」从卡池随机生成对应数量的牌，放入参数指定的牌堆。
    /// </summary>
    public sealed class CardEffectAddRunCardPerCost : CardEffectBase
    {
        public override bool CanPlayAfterBossDead => true;

        public override bool CanApplyInPreviewMode => false;

        public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions();

        public override IEnumerator ApplyEffect(
            CardEffectState cardEffectState,
            CardEffectParams cardEffectParams,
            ICoreGameManagers coreGameManagers,
            ISystemManagers sysManagers)
        {
            if (cardEffectState == null || cardEffectParams == null)
            {
                yield break;
            }

            CardState played = cardEffectParams.playedCard;
            // A null played card yields cost 0 and ends the effect. Cost 3, for example, runs
            // three picks.
            int cost = played?.GetLastPlayedCost() ?? 0;
            if (cost <= 0)
            {
                yield break;
            }

            // The int parameter is cast directly to a CardPile value.
            var pile = (CardPile)cardEffectState.GetParamInt();
            CardManager cardManager = coreGameManagers.GetCardManager();
            RelicManager relicManager = coreGameManagers.GetRelicManager();
            var filtered = new List<CardData>();

            for (int i = 0; i < cost; i++)
            {
                filtered.Clear();
                // The pool is refiltered before every pick. A failed or empty filter ends the
                // effect early, skipping the notification as well.
                if (!cardEffectState.GetFilteredCardListFromPool(relicManager, ref filtered) || filtered.Count == 0)
                {
                    yield break;
                }

                // Uses the SpawnCards random stream, picking uniformly over the filtered list.
                CardData picked = filtered[RandomManager.Range(0, filtered.Count, RngId.SpawnCards)];
                var info = new CardManager.AddCardUpgradingInfo();
                if (played != null)
                {
                    // Adds the card as a copy tied to the played card.
                    cardManager.AddNewCardCopy(picked, played, pile, isPyreCard: true, info, visualizeSpawn: true);
                }
                else
                {
                    cardManager.AddNewCard(picked, pile, isPyreCard: false, isAddAtStart: true, info, visualizeSpawn: true);
                }
            }

            ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManagerScreenSpace());
        }
    }
}
