/*
 * Lowers each living target's maximum health by the resolved amount, clamped so that neither
 * maximum nor current health drops below 1. Targets already at the floor are skipped with a log
 * entry. The targets are processed one after another, each debuff awaited in turn.
 */
using System;
using System.Collections;

namespace NightmareClan.Plugin.CardEffects
{
    /// <summary>
    /// 与 <see cref="CardEffectDebuffMaxHealth"/> 类似，但扣血后保证目标至少剩 1 点生命值（本参数整体减少生命上限）。
    /// </summary>
    public sealed class CardEffectDebuffMaxHealthKeepAlive : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions()
        {
            var d = new PropDescriptions();
            d[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Debuff Amount (health is never reduced below 1)", "");
            return d;
        }

        public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
        {
            if (coreGameManagers == null || cardEffectParams == null || cardEffectParams.targets == null || cardEffectParams.targets.Count == 0)
            {
                yield break;
            }

            // A null state yields 0, and any non-positive amount does nothing.
            int amount = cardEffectState != null ? cardEffectState.GetIntInRange() : 0;
            if (amount <= 0)
            {
                yield break;
            }

            foreach (CharacterState target in cardEffectParams.targets)
            {
                if (target == null || target.IsDead)
                {
                    continue;
                }

                const int minHp = 1;
                int maxHpRoom = Math.Max(target.GetMaxHP() - minHp, 0);
                int hpRoom = Math.Max(target.GetHP() - minHp, 0);
                // The cut is the smallest of the amount, max HP minus 1, and current HP minus 1.
                // For amount 5, max 10 and HP 3, the rooms are 9 and 2, so 2 is applied. At HP 1
                // the result is 0 and the target is skipped.
                int actual = Math.Min(amount, Math.Min(maxHpRoom, hpRoom));
                if (actual <= 0)
                {
                    Plugin.Logger.LogInfo($"[KeepAliveHpLoss] {target.GetName()}：生命值已到 1，跳过扣血。");
                    continue;
                }

                // minHp is passed on as well, so the debuff call receives the same floor of 1.
                yield return target.DebuffMaxHP(actual, minHp, playFX: true);

                // The log reads health after the debuff finishes, and a logging failure cannot
                // stop the remaining targets.
                try
                {
                    Plugin.Logger.LogInfo(
                        $"[KeepAliveHpLoss] {target.GetName()}：生命值 -{actual}"
                        + $"（请求 -{amount}，现 {target.GetHP()}/{target.GetMaxHP()}）。");
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning($"[KeepAliveHpLoss] 记录日志失败：{ex.Message}");
                }
            }
        }
    }
}
