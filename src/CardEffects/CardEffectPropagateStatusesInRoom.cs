/*
 * Adds a fixed stack count to each propagatable status carried by every living character in one
 * resolved room, then runs the combat trigger queue. ApplyEffect finds the room through
 * ResolveRoom and gathers monsters first, then heroes. It drops null, dead, destroyed and
 * duplicate entries, and decides preview writability once through AnyPreviewActive before looping.
 * For each status it checks the hero and monster exclusions, and PredictTraitBonus decides whether
 * the call goes ahead. One pooled AddStatusEffectParams is filled from the card effect and reused
 * for every addition.
 */
using System.Collections;
using System.Collections.Generic;
using ShinyShoe;

namespace NightmareClan.Plugin.CardEffects;

/// <summary>
/// Propagate-active-statuses: every living character in the room gains the same stack increment for
/// every status it carries that is flagged as propagatable. Honors the game's hero/monster
/// propagation exclusions and the played card's trait bonuses for status application.
/// </summary>
public sealed class CardEffectPropagateStatusesInRoom : CardEffectBase
{
    /// <summary>
    /// Registers the ParamInt field in the editor inspector under the label Amount.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var d = new PropDescriptions();
        string fieldName = CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt);
        d[fieldName] = new PropDescription("Amount", "所有可传播状态的层数增量（正数增加，负数移除）", null, false);
        return d;
    }

    public override IEnumerator ApplyEffect(
        CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int amount = cardEffectState.GetParamInt();
        // A negative amount ends the effect with no change and no trigger queue run; zero still
        // proceeds and depends on trait bonuses.
        if (amount < 0)
            yield break;

        RoomState room = ResolveRoom(coreGameManagers.GetRoomManager(), cardEffectParams);
        // If no room resolves, nothing is applied and the trigger queue is not run.
        if (room == null)
            yield break;

        List<CharacterState> members = new();
        List<CharacterState> teamMembers = new();
        room.AddCharactersToList(teamMembers, Team.Type.Monsters, false, true);
        members.AddRange(teamMembers);
        // The temporary list is cleared between teams so monsters are not copied into members a
        // second time.
        teamMembers.Clear();
        room.AddCharactersToList(teamMembers, Team.Type.Heroes, false, true);
        members.AddRange(teamMembers);

        HashSet<CharacterState> seen = new();
        List<CharacterState> living = new(members.Count);
        foreach (CharacterState member in members)
        {
            // seen.Add returns false for a character already listed, so each character is handled
            // once even if both team queries returned it.
            if (member == null || member.IsDead || member.IsDestroyed || !seen.Add(member))
                continue;
            living.Add(member);
        }
        if (living.Count == 0)
            yield break;

        // Preview is decided once for the whole room: if the save manager or any living character
        // is previewing, only previewing characters get statuses.
        bool previewActive = coreGameManagers.GetSaveManager().PreviewMode || AnyPreviewActive(living);
        List<CharacterState.StatusEffectStack> stacks = new();

        // The pooled params go back to the pool when the using block ends, so they are only used
        // inside it.
        using (GenericPools.Get<CharacterState.AddStatusEffectParams>(
                   out CharacterState.AddStatusEffectParams addParams))
        {
            addParams.ApplyEffectParams<CardEffectPropagateStatusesInRoom>(cardEffectState, cardEffectParams);
            foreach (CharacterState member in living)
            {
                if (!IsWritable(member, previewActive))
                    continue;
                // The same stacks list is refilled for each member through ref instead of
                // allocating a list per character.
                member.GetStatusEffects(ref stacks, false);
                for (int i = 0; i < stacks.Count; i++)
                {
                    CharacterState.StatusEffectStack stack = stacks[i];
                    if (stack.State == null || !stack.State.IsPropagatable())
                        continue;
                    if (stack.State.GetExcludeHeroPropagation() && member.GetTeamType() == Team.Type.Heroes)
                        continue;
                    if (stack.State.GetExcludeMonsterPropagation() && member.GetTeamType() == Team.Type.Monsters)
                        continue;
                    string statusId = stack.State.GetStatusId();
                    int traitBonus = PredictTraitBonus(
                        cardEffectParams.playedCard, member, coreGameManagers, statusId, amount);
                    // The trait bonus only gates the call; the count passed on is still amount.
                    // Example: amount 0 with a trait bonus of 2 gives 2 > 0, so AddStatusEffect
                    // runs with 0.
                    if (amount + traitBonus > 0)
                    {
                        member.AddStatusEffect(
                            statusId,
                            amount,
                            addParams,
                            cardEffectParams.selfTarget,
                            true,
                            cardEffectParams.isFromHiddenTrigger,
                            true,
                            false,
                            false);
                    }
                }
            }
        }
        // Queued triggers run only after the loop over every member has finished.
        yield return coreGameManagers.GetCombatManager().RunTriggerQueue();
    }

    // Sums the bonuses the played card's traits report for applying this status.
    private static int PredictTraitBonus(
        CardState card, CharacterState character, ICoreGameManagers coreGameManagers,
        string statusId, int sourceStacks)
    {
        // With no played card the bonus is 0, so amount alone decides.
        if (card == null)
            return 0;
        int total = 0;
        // Each trait's OnStatusEffectApplied result is summed, with sourceStacks passed to every
        // trait; traits returning 1 and 2 give 3.
        using (GenericPools.GetList<CardTraitState>(out List<CardTraitState> traits))
        {
            card.GetTraitStates(traits);
            foreach (CardTraitState trait in traits)
                total += trait.OnStatusEffectApplied(character, card, coreGameManagers, statusId, sourceStacks);
        }
        return total;
    }

    // Prefer the room the acting character stands in; then the activating room, then the selected room.
    private static RoomState ResolveRoom(RoomManager roomManager, CardEffectParams cardEffectParams)
    {
        CharacterState actor = cardEffectParams.characterThatActivatedAbility;
        // A dead or destroyed actor, or one whose room index is invalid, falls through to the
        // activating room.
        if (actor != null && !actor.IsDead && !actor.IsDestroyed)
        {
            int actorRoom = actor.GetCurrentRoomIndex();
            if (roomManager.IsValidRoomIndex(actorRoom))
                return roomManager.GetRoom(actorRoom);
        }
        if (cardEffectParams.roomThatActivatedAbility != null)
        {
            int activatedRoom = cardEffectParams.roomThatActivatedAbility.GetRoomIndex();
            if (roomManager.IsValidRoomIndex(activatedRoom))
                return roomManager.GetRoom(activatedRoom);
        }
        // Whatever this returns is final; ApplyEffect stops on null.
        return cardEffectParams.GetSelectedRoom(roomManager);
    }

    private static bool AnyPreviewActive(List<CharacterState> characters)
    {
        // Returns true on the first character with temporary previews or preview mode on.
        foreach (CharacterState character in characters)
            if (character != null && (character.TemporaryPreviewsEnabled || character.PreviewMode))
                return true;
        return false;
    }

    // Outside preview everything is writable; during a preview only a previewed character is.
    private static bool IsWritable(CharacterState character, bool previewActive)
    {
        if (character == null)
            return false;
        if (!previewActive)
            return true;
        return character.TemporaryPreviewsEnabled || character.PreviewMode;
    }
}
