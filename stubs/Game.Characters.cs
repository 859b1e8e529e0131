// Stand-in for the game (global namespace): units, their statuses, rooms and the managers that hold them.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class Team
{
    public enum Type
    {
        None,
        Monsters,
        Heroes,
    }
}

public class StatusEffectStackData
{
    public string statusId;
    public int count;
    public bool fromPermanentUpgrade;
}

public class StatusEffectState
{
    public string statusId;
    public bool propagatable;
    public bool excludeHeroPropagation;
    public bool excludeMonsterPropagation;

    public string GetStatusId() => statusId;
    public bool IsPropagatable() => propagatable;
    public bool GetExcludeHeroPropagation() => excludeHeroPropagation;
    public bool GetExcludeMonsterPropagation() => excludeMonsterPropagation;
}

public class CharacterData : ScriptableObject
{
    public string id;
    public bool isChampion;
    private StatusEffectStackData[] startingStatusEffects;

    public CharacterData(string id, params StatusEffectStackData[] startingStatusEffects)
    {
        this.id = id;
        this.startingStatusEffects = startingStatusEffects;
    }

    public string GetID() => id;
    public bool IsChampion() => isChampion;
}

public class CharacterState
{
    public sealed class AddStatusEffectParams
    {
        public CardEffectState sourceCardEffect;
        public CardState sourceCard;

        public void ApplyEffectParams(CardEffectState cardEffectState, CardEffectParams cardEffectParams)
        {
            sourceCardEffect = cardEffectState;
            sourceCard = cardEffectParams?.playedCard;
        }

        public void ApplyEffectParams<T>(CardEffectState cardEffectState, CardEffectParams cardEffectParams) where T : CardEffectBase
            => ApplyEffectParams(cardEffectState, cardEffectParams);
    }

    public sealed class StatusEffectStack
    {
        public StatusEffectState State;
        public int Count;
    }

    public sealed class FireTriggersData
    {
    }

    public string name;
    public int hp;
    public int maxHp;
    public int attack;
    public Team.Type team = Team.Type.Monsters;
    public bool isBoss;
    public bool isPyreHeart;
    public bool IsDead;
    public bool IsDestroyed;
    public bool PreviewMode;
    public bool TemporaryPreviewsEnabled;
    public CharacterData sourceCharacterData;
    public CardState spawnerCard;
    public readonly List<StatusEffectStack> statusEffects = new();

    // Set only by RoomState, which keeps who stands where.
    internal RoomState room;

    public bool IsAlive => !IsDead;

    public string GetName() => name ?? sourceCharacterData?.GetID();
    public int GetHP() => hp;
    public int GetMaxHP() => maxHp;
    public Team.Type GetTeamType() => team;
    public bool IsAnyBoss() => isBoss;
    public bool IsPyreHeart() => isPyreHeart;
    public CharacterData GetSourceCharacterData() => sourceCharacterData;
    public CardState GetSpawnerCard() => spawnerCard;
    public int GetCurrentRoomIndex() => room != null ? room.GetRoomIndex() : -1;

    // No view here to refresh.
    public void UpdateCharacterStateUI()
    {
    }

    public IEnumerator DebuffMaxHP(int amount, int minHp, bool playFX)
    {
        maxHp = System.Math.Max(maxHp - amount, minHp);
        hp = System.Math.Min(System.Math.Max(hp - amount, minHp), maxHp);
        yield break;
    }

    public IEnumerator BuffMaxHP(int amount, bool fromUpgrade, CardState sourceCard, bool playFX)
    {
        maxHp += amount;
        hp += amount;
        yield break;
    }

    public void BuffDamage(int amount, CardState sourceCard, bool playFX)
    {
        attack += amount;
    }

    public int GetStatusEffectStacks(string statusId) => Find(statusId)?.Count ?? 0;

    public void AddStatusEffect(string statusId, int numStacks, AddStatusEffectParams addStatusEffectParams, CharacterState selfTarget = null,
        bool checkCopyFromStatusAssets = false, bool isFromHiddenTrigger = false, bool calledByEffect = false, bool fromRelic = false, bool fromPreview = false)
    {
        StatusEffectStack stack = Find(statusId);
        if (stack == null)
        {
            stack = new StatusEffectStack { State = new StatusEffectState { statusId = statusId } };
            statusEffects.Add(stack);
        }
        stack.Count += numStacks;
    }

    // Removes numStacks stacks, or all of them when numStacks is negative.
    public void RemoveStatusEffect(string statusId, int numStacks, bool allowModification)
    {
        StatusEffectStack stack = Find(statusId);
        if (stack == null)
        {
            return;
        }
        stack.Count = numStacks < 0 ? 0 : System.Math.Max(stack.Count - numStacks, 0);
        if (stack.Count == 0)
        {
            statusEffects.Remove(stack);
        }
    }

    public void GetStatusEffects(ref List<StatusEffectStack> outStacks, bool includeHidden)
    {
        outStacks.Clear();
        outStacks.AddRange(statusEffects);
    }

    private StatusEffectStack Find(string statusId) => statusEffects.Find(s => s.State?.statusId == statusId);
}

public class RoomState
{
    private readonly int _roomIndex;
    private readonly List<CharacterState> _characters = new();

    public RoomState(int roomIndex)
    {
        _roomIndex = roomIndex;
    }

    public int GetRoomIndex() => _roomIndex;

    public void AddCharacter(CharacterState character)
    {
        character.room?._characters.Remove(character);
        character.room = this;
        _characters.Add(character);
    }

    public void AddCharactersToList(List<CharacterState> list, Team.Type team, bool tagDeathsForCleanup = false, bool includeMonsters = true)
    {
        foreach (CharacterState character in _characters)
        {
            if (character.team == team)
            {
                list.Add(character);
            }
        }
    }
}

public class RoomManager
{
    public readonly List<RoomState> rooms = new();

    public RoomManager(int numRooms)
    {
        for (int i = 0; i < numRooms; i++)
        {
            rooms.Add(new RoomState(i));
        }
    }

    public int GetNumRooms() => rooms.Count;
    public bool IsValidRoomIndex(int roomIndex) => roomIndex >= 0 && roomIndex < rooms.Count;
    public RoomState GetRoom(int roomIndex) => IsValidRoomIndex(roomIndex) ? rooms[roomIndex] : null;
}

public interface ICharacterManager
{
    int GetNumCharacters();
    CharacterState GetCharacter(int index);
}

// The player's units (the Monsters team), read through the rooms that hold them.
public class MonsterManager : ICharacterManager
{
    private readonly RoomManager _roomManager;

    public MonsterManager(RoomManager roomManager)
    {
        _roomManager = roomManager;
    }

    public void AddCharactersInRoomToList(List<CharacterState> list, int roomIndex)
    {
        _roomManager.GetRoom(roomIndex)?.AddCharactersToList(list, Team.Type.Monsters);
    }

    public int GetNumCharacters() => All().Count;
    public CharacterState GetCharacter(int index) => All()[index];

    private List<CharacterState> All()
    {
        var all = new List<CharacterState>();
        for (int i = 0; i < _roomManager.GetNumRooms(); i++)
        {
            AddCharactersInRoomToList(all, i);
        }
        return all;
    }
}

public interface ILocalizationEffectPower
{
    int GetParamInt();
}

public class CharacterTriggerData : ILocalizationEffectPower
{
    public enum Trigger
    {
        OnDeath,
        OnSpawn,
    }

    // The framework adds "CharacterTrigger_<id>" here for each custom trigger it registers.
    public static readonly Dictionary<Trigger, string> TriggerToLocalizationExpression = new();

    public Trigger trigger;
    public int paramInt;

    public Trigger GetTrigger() => trigger;
    public int GetParamInt() => paramInt;
}

public class CombatManager
{
    public readonly List<(CharacterState unit, CharacterTriggerData.Trigger trigger)> triggerQueue = new();
    public int turnCount;

    public int GetTurnCount() => turnCount;

    public void QueueTrigger(CharacterState character, CharacterTriggerData.Trigger trigger)
    {
        triggerQueue.Add((character, trigger));
    }

    // Unit trigger effects are not modelled: running the queue empties it.
    public IEnumerator RunTriggerQueue()
    {
        triggerQueue.Clear();
        yield break;
    }
}
