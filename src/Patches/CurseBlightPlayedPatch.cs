/*
 * Queues the custom on_blight_played character trigger on living units in the room where a Blight
 * card is played. It does this from a Harmony prefix on CardManager.FireUnitTriggersForCardPlayed,
 * so the triggers are queued before the original method runs. The trigger's enum value is found by
 * its localization expression and then cached. If it cannot be found, a warning is logged once and
 * the prefix does nothing. The CombatManager comes from a private CardManager field, whose
 * FieldInfo is cached after the first lookup.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace NightmareClan.Plugin.Patches
{
    // 「诅咒」挂的触发器是 CharacterTrigger_on_blight_played，游戏本身在打出
    // 祸患牌时不会触发它。这里在 CardManager.FireUnitTriggersForCardPlayed 之前，
    // 给打出那一层上存活的单位排队这个触发器。

    [HarmonyPatch(typeof(CardManager), "FireUnitTriggersForCardPlayed")]
    internal static class CurseBlightPlayedPatch
    {
        private const string TriggerId = "on_blight_played";
        /// <summary>
        /// Evaluates to "CharacterTrigger_on_blight_played". This exact string is what
        /// TryGetCurseTrigger looks for among the registered expressions.
        /// </summary>
        private const string TriggerExpression = "CharacterTrigger_" + TriggerId;

        /// <summary>
        /// Static state shared by every call. _trigger holds a real value only once _resolved is
        /// true.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Makes sure the missing-trigger warning is written only once, although the search repeats
        /// on every Blight play.
        /// </summary>
        private static bool _warned;
        private static CharacterTriggerData.Trigger _trigger;

        /// <summary>CombatManager：CardManager 持有私有引用；反射只查一次。</summary>
        private static System.Reflection.FieldInfo _combatManagerField;

        private static bool Prepare()
        {
            return PatchGuard.Method(typeof(CardManager), "FireUnitTriggersForCardPlayed",
                "[Curse]", "「诅咒」不会在本层打出祸患牌时触发");
        }

        [HarmonyPrefix]
        private static void Prefix(
            CardManager __instance,
            ICharacterManager characterManager,
            CardState playedCard,
            int playedRoomIndex,
            List<CharacterState> overrideCharacterList)
        {
            try
            {
                // Without a played card or a character manager, nothing is queued.
                if (playedCard == null || characterManager == null) return;

                // 只处理祸患牌。
                if (playedCard.GetCardType() != CardType.Blight) return;

                // A negative room index queues nothing, because no room can be matched.
                if (playedRoomIndex < 0) return;

                CharacterTriggerData.Trigger trigger;
                if (!TryGetCurseTrigger(out trigger)) return;

                CombatManager combatManager = GetCombatManager(__instance);
                if (combatManager == null) return;

                int numCharacters = characterManager.GetNumCharacters();
                for (int i = 0; i < numCharacters; i++)
                {
                    CharacterState character = characterManager.GetCharacter(i);
                    if (character == null || character.IsDestroyed || !character.IsAlive) continue;
                    // When an override list is given, only the characters in it receive the
                    // trigger.
                    if (overrideCharacterList != null && !overrideCharacterList.Contains(character)) continue;
                    // Only units in the room where the card was played are affected.
                    if (character.GetCurrentRoomIndex() != playedRoomIndex) continue;

                    combatManager.QueueTrigger(character, trigger);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[Curse] 排队诅咒触发器时异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the cached value after the first success. Until then it searches the whole table
        /// on every call.
        /// </summary>
        private static bool TryGetCurseTrigger(out CharacterTriggerData.Trigger trigger)
        {
            if (_resolved)
            {
                trigger = _trigger;
                return true;
            }

            // 自定义触发器的枚举值是注册时分配的，所以按字符串键找回自己那一个。
            foreach (KeyValuePair<CharacterTriggerData.Trigger, string> kv
                     in CharacterTriggerData.TriggerToLocalizationExpression)
            {
                // An exact, case-sensitive match on the registered expression string.
                if (kv.Value == TriggerExpression)
                {
                    _trigger = kv.Key;
                    _resolved = true;
                    trigger = _trigger;
                    Plugin.Logger.LogInfo("[Curse] 诅咒触发器已解析为枚举值 " + (int)_trigger);
                    return true;
                }
            }

            // Returns false without caching, so a trigger that is registered later is still found
            // on a following call.
            if (!_warned)
            {
                _warned = true;
                Plugin.Logger.LogWarning("[Curse] json/global.json 里的 character_trigger_types 未生效，诅咒不会触发");
            }
            trigger = default(CharacterTriggerData.Trigger);
            return false;
        }

        private static CombatManager GetCombatManager(CardManager cardManager)
        {
            // AccessTools.Field returns null when the field is missing. Then the lookup repeats on
            // each call and GetCombatManager returns null, which makes the prefix return.
            if (_combatManagerField == null)
                _combatManagerField = AccessTools.Field(typeof(CardManager), "combatManager");
            return _combatManagerField?.GetValue(cardManager) as CombatManager;
        }
    }
}
