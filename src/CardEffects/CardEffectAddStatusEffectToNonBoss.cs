/*
 * Runs the base status effect on the original targets minus any boss, by swapping in a filtered
 * target list. The original list is restored when the wrapped enumerator finishes or is disposed.
 * If no non-boss target remains, the base effect is never run and the targets are left untouched.
 */
using System.Collections;
using System.Collections.Generic;

namespace NightmareClan.Plugin.CardEffects
{
    public sealed class CardEffectAddStatusEffectToNonBoss : CardEffectAddStatusEffect
    {
        public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
        {
            // The original list is held so it can be put back, because the base enumerator may
            // read cardEffectParams.targets lazily while it is iterated.
            var originalTargets = cardEffectParams.targets;
            var nonBossTargets = new List<CharacterState>(originalTargets.Count);
            foreach (var target in originalTargets)
            {
                if (target != null && !target.IsAnyBoss())
                {
                    nonBossTargets.Add(target);
                }
            }

            if (nonBossTargets.Count == 0)
            {
                // An empty enumerator lets the caller iterate normally while nothing happens.
                return EmptyEffect();
            }

            cardEffectParams.targets = nonBossTargets;
            // The swap stays in place for the whole iteration of the base effect. The finally
            // block in RestoreTargetsAfter puts the original list back even when iteration ends
            // early.
            return RestoreTargetsAfter(cardEffectParams, originalTargets, base.ApplyEffect(cardEffectState, cardEffectParams, coreGameManagers, sysManagers));
        }

        private static IEnumerator EmptyEffect()
        {
            yield break;
        }

        private static IEnumerator RestoreTargetsAfter(CardEffectParams cardEffectParams, List<CharacterState> originalTargets, IEnumerator inner)
        {
            try
            {
                // Forwards each yielded value unchanged, including nested enumerators, so the
                // caller sees the base effect's exact sequence.
                while (inner.MoveNext())
                {
                    yield return inner.Current;
                }
            }
            finally
            {
                cardEffectParams.targets = originalTargets;
            }
        }

    }
}
