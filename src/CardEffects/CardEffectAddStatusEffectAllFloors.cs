/*
 * Applies every status entry from the parameters to every living unit of the effect's target team
 * in all rooms, not just the current one. Units are gathered room by room, then filtered for dead,
 * destroyed and duplicate entries. During a preview, only units that are themselves in a preview
 * state are written. The trigger queue runs once after all statuses are applied.
 */
using System.Collections;
using System.Collections.Generic;
using ShinyShoe;

namespace NightmareClan.Plugin.CardEffects
{
    /// <summary>
    /// 全层施加状态：收集所有层上目标队伍的单位（去重），逐个施加参数里的状态；
    /// 预览中只写处于预览状态的单位。
    /// </summary>
    public sealed class CardEffectAddStatusEffectAllFloors : CardEffectBase
    {
        public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions();

        /// <summary>
        /// Feeds the status tooltips with every entry that has a non-empty id.
        /// </summary>
        public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
        {
            StatusEffectStackData[] statusEffects = cardEffectState.GetParamStatusEffectStackData();
            if (statusEffects == null)
            {
                return;
            }

            foreach (StatusEffectStackData entry in statusEffects)
            {
                if (!string.IsNullOrEmpty(entry.statusId))
                {
                    outStatusIdList.Add(entry.statusId);
                }
            }
        }

        /// <summary>
        /// 按参数里的状态项和层数施加，施加完后跑一次触发队列。
        /// </summary>
        public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
        {
            StatusEffectStackData[] statusEffects = cardEffectState.GetParamStatusEffectStackData();
            if (statusEffects == null || statusEffects.Length == 0)
            {
                yield break;
            }

            RoomManager roomManager = coreGameManagers.GetRoomManager();
            Team.Type teamType = cardEffectState.GetTargetTeamType();
            int numRooms = roomManager.GetNumRooms();
            var characters = new List<CharacterState>();
            // Visits rooms 0 through GetNumRooms minus 1 and skips null rooms.
            for (int floor = 0; floor < numRooms; floor++)
            {
                RoomState room = roomManager.GetRoom(floor);
                if (room == null)
                {
                    continue;
                }

                var charsInRoom = new List<CharacterState>();
                // The team comes from the effect's target team setting, and monsters are included.
                room.AddCharactersToList(charsInRoom, teamType, tagDeathsForCleanup: false, includeMonsters: true);
                characters.AddRange(charsInRoom);
            }

            var targets = new List<CharacterState>(characters.Count);
            // The HashSet ensures a unit reported by more than one room receives each status only
            // once.
            var seen = new HashSet<CharacterState>();
            foreach (CharacterState character in characters)
            {
                if (character == null || character.IsDead || character.IsDestroyed || !seen.Add(character))
                {
                    continue;
                }

                targets.Add(character);
            }

            // The pooled parameter object is filled once from the effect and returned to the pool
            // when the using block ends.
            using (GenericPools.Get<CharacterState.AddStatusEffectParams>(out var addStatusEffectParams))
            {
                addStatusEffectParams.ApplyEffectParams(cardEffectState, cardEffectParams);
                // Preview is detected globally or by any target being in preview. Once detected,
                // only preview-enabled units are written; otherwise every target is written.
                bool previewActive = coreGameManagers.GetSaveManager().PreviewMode || AnyPreviewActive(targets);
                foreach (StatusEffectStackData statusEffectStackData in statusEffects)
                {
                    // Statuses form the outer loop, so each status reaches all targets before the
                    // next status starts.
                    foreach (CharacterState character in targets)
                    {
                        if (!IsWritable(character, previewActive))
                        {
                            continue;  
                        }

                        character.AddStatusEffect(statusEffectStackData.statusId, statusEffectStackData.count, addStatusEffectParams, cardEffectParams.selfTarget, checkCopyFromStatusAssets: true, cardEffectParams.isFromHiddenTrigger, calledByEffect: true);
                    }
                }
            }

            // Runs once after all writes, so triggers fire only after every unit has every status.
            yield return coreGameManagers.GetCombatManager().RunTriggerQueue();
        }

        private static bool AnyPreviewActive(List<CharacterState> characters)
        {
            foreach (CharacterState character in characters)
            {
                if (character != null && (character.TemporaryPreviewsEnabled || character.PreviewMode))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Outside a preview every non-null unit is writable; inside one, only units with temporary
        /// previews or preview mode on.
        /// </summary>
        private static bool IsWritable(CharacterState character, bool previewActive)
        {
            if (character == null)
            {
                return false;
            }
            if (!previewActive)
            {
                return true;
            }
            return character.TemporaryPreviewsEnabled || character.PreviewMode;
        }
    }
}
