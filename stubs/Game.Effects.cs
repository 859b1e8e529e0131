// Stand-in for the game (global namespace): the managers and their plain holder, card effects, relic
// effects and room modifiers as the game hands them their parameters and calls them.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ICoreGameManagers
{
    AllGameData GetAllGameData();
    CardManager GetCardManager();
    CombatManager GetCombatManager();
    MonsterManager GetMonsterManager();
    PlayerManager GetPlayerManager();
    RelicManager GetRelicManager();
    RoomManager GetRoomManager();
    SaveManager GetSaveManager();
}

public interface ISystemManagers
{
    PopupNotificationManager GetPopupNotificationManagerScreenSpace();
}

// A plain holder of one board's managers, wired to each other as the game wires them.
public class GameManagers : ICoreGameManagers, ISystemManagers
{
    public readonly AllGameData allGameData = new();
    public readonly RoomManager roomManager;
    public readonly MonsterManager monsterManager;
    public readonly CombatManager combatManager = new();
    public readonly CardManager cardManager;
    public readonly SaveManager saveManager = new();
    public readonly RelicManager relicManager;
    public readonly PlayerManager playerManager = new();
    public readonly PopupNotificationManager popupNotificationManager = new();

    public GameManagers(int numRooms)
    {
        roomManager = new RoomManager(numRooms);
        monsterManager = new MonsterManager(roomManager);
        cardManager = new CardManager(combatManager, monsterManager);
        relicManager = new RelicManager(saveManager);
    }

    public AllGameData GetAllGameData() => allGameData;
    public CardManager GetCardManager() => cardManager;
    public CombatManager GetCombatManager() => combatManager;
    public MonsterManager GetMonsterManager() => monsterManager;
    public PlayerManager GetPlayerManager() => playerManager;
    public RelicManager GetRelicManager() => relicManager;
    public RoomManager GetRoomManager() => roomManager;
    public SaveManager GetSaveManager() => saveManager;
    public PopupNotificationManager GetPopupNotificationManagerScreenSpace() => popupNotificationManager;
}

public class BalanceData
{
    public readonly List<ClassData> classDatas = new();

    public List<ClassData> GetClassDatas() => classDatas;
}

public class SaveManager
{
    public bool PreviewMode;
    public readonly List<CardState> deck = new();
    public ClassData mainClass;
    public ClassData subClass;
    public readonly BalanceData balanceData = new();

    public List<CardState> GetDeckState() => deck;
    public ClassData GetMainClass() => mainClass;
    public ClassData GetSubClass() => subClass;
    public BalanceData GetBalanceData() => balanceData;
}

public class PlayerManager
{
    public int energy;

    public void AddEnergy(int amount, bool fromRelic) => energy += amount;
}

public class PopupNotificationManager
{
    public readonly List<string> shown = new();
}

public class RelicManager
{
    private readonly SaveManager saveManager;
    public readonly Dictionary<CharacterTriggerData.Trigger, int> triggerFireCountModifiers = new();

    public RelicManager(SaveManager saveManager)
    {
        this.saveManager = saveManager;
    }

    public int GetTriggerFireCountModifier(CharacterTriggerData.Trigger trigger)
        => triggerFireCountModifiers.TryGetValue(trigger, out int bonus) ? bonus : 0;

    // The game's own purge of cards is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPurgeCardsEffects(RelicState relic)
    {
    }
}

public class PropDescription
{
    public PropDescription(string displayName, string tooltip, string[] options = null, bool isAdvanced = false)
    {
    }
}

public class PropDescriptions : Dictionary<string, PropDescription>
{
}

public enum CardEffectFieldNames
{
    ParamInt,
}

public enum RelicEffectFieldNames
{
    ParamInt,
    ParamCardType,
    ParamStatusEffects,
}

public static class CardEffectFieldNamesHelper
{
    // ParamInt gives "param_int", the name the data files use.
    public static string GetFieldName(CardEffectFieldNames field) => ToFieldName(field.ToString());

    internal static string ToFieldName(string member)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in member.Replace("_", string.Empty))
        {
            if (char.IsUpper(ch) && sb.Length > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }
}

public static class RelicEffectFieldNamesHelper
{
    public static string GetFieldName(RelicEffectFieldNames field) => CardEffectFieldNamesHelper.ToFieldName(field.ToString());
}

public enum UnitUpgradeLifetime
{
    Permanent,
    ThisBattle,
}

public class CardPool
{
    public readonly List<CardData> cards = new();
}

public class CardEffectState
{
    public int paramInt;
    public int paramMaxInt;
    public bool paramBool;
    public CardUpgradeData paramCardUpgradeData;
    public StatusEffectStackData[] paramStatusEffects;
    public Team.Type targetTeamType = Team.Type.Monsters;
    public CardPool paramCardPool;
    public UnitUpgradeLifetime upgradeLifetime;

    public int GetParamInt() => paramInt;
    public bool GetParamBool() => paramBool;
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;
    public StatusEffectStackData[] GetParamStatusEffectStackData() => paramStatusEffects;
    public Team.Type GetTargetTeamType() => targetTeamType;

    // A value from paramInt to paramMaxInt; paramInt alone when no larger maximum is set.
    public int GetIntInRange() => paramMaxInt > paramInt ? RandomManager.Range(paramInt, paramMaxInt + 1, RngId.SpawnCards) : paramInt;

    // Fills the list with the pool's cards; false when the effect has no pool.
    public bool GetFilteredCardListFromPool(RelicManager relicManager, ref List<CardData> outCards)
    {
        if (paramCardPool == null)
        {
            return false;
        }
        outCards.AddRange(paramCardPool.cards);
        return true;
    }
}

public class CardEffectParams
{
    public CardState playedCard;
    public List<CharacterState> targets = new();
    public CharacterState selfTarget;
    public bool isFromHiddenTrigger;
    public CharacterState characterThatActivatedAbility;
    public RoomState roomThatActivatedAbility;
    public int selectedRoom = -1;

    public RoomState GetSelectedRoom(RoomManager roomManager) => roomManager.GetRoom(selectedRoom);
}

public abstract class CardEffectBase
{
    public virtual bool CanPlayAfterBossDead => false;

    public virtual bool CanApplyInPreviewMode => true;

    public virtual PropDescriptions CreateEditorInspectorDescriptions() => new();

    public virtual void Setup(CardEffectState cardEffectState)
    {
    }

    public virtual bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) => true;

    public abstract IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers);

    public virtual void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
    }

    protected void ShowPyreNotification(CardEffectState cardEffectState, SaveManager saveManager, PopupNotificationManager popupNotificationManager)
    {
        popupNotificationManager?.shown.Add("Pyre:" + GetType().Name);
    }
}

// The game's effect that adds the parameter statuses to each target.
public class CardEffectAddStatusEffect : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var addParams = new CharacterState.AddStatusEffectParams();
        addParams.ApplyEffectParams(cardEffectState, cardEffectParams);
        foreach (CharacterState target in cardEffectParams.targets)
        {
            foreach (StatusEffectStackData status in cardEffectState.GetParamStatusEffectStackData())
            {
                target.AddStatusEffect(status.statusId, status.count, addParams, cardEffectParams.selfTarget);
            }
        }
        yield break;
    }
}

// The game's effect that writes the parameter upgrade to the cards of the units it collects.
public class CardEffectAddCardUpgradeToUnits : CardEffectBase
{
    protected UnitUpgradeLifetime upgradeLifetime;

    public override void Setup(CardEffectState cardEffectState)
    {
        upgradeLifetime = cardEffectState.upgradeLifetime;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var upgradeTargets = new List<CharacterState>();
        CollectTargetsForUpgrade(cardEffectState, cardEffectParams, upgradeTargets, coreGameManagers);
        foreach (CharacterState target in upgradeTargets)
        {
            var upgrade = new CardUpgradeState();
            upgrade.Setup(cardEffectState.GetParamCardUpgradeData(), false, upgradeLifetime == UnitUpgradeLifetime.Permanent);
            target.GetSpawnerCard()?.GetCardStateModifiers().AddUpgrade(upgrade);
        }
        yield break;
    }

    protected virtual void CollectTargetsForUpgrade(CardEffectState cardEffectState, CardEffectParams cardEffectParams, List<CharacterState> upgradeTargets, ICoreGameManagers coreGameManagers)
    {
        upgradeTargets.AddRange(cardEffectParams.targets);
    }
}

public class RelicData : ScriptableObject
{
    public string id;

    public string GetID() => id;
}

public class RelicEffectData
{
    public int paramInt;
    public CardType paramCardType;
    public StatusEffectStackData[] paramStatusEffects;

    public int GetParamInt() => paramInt;
    public CardType GetParamCardType() => paramCardType;
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
}

public class RelicState
{
    private readonly RelicData _data;
    public readonly List<RelicEffectBase> effects = new();

    public RelicState(RelicData data)
    {
        _data = data;
    }

    public string GetRelicDataID() => _data?.GetID();

    public bool HasEffectOfType<T>() => effects.Exists(e => e is T);
}

public abstract class RelicEffectBase
{
    protected RelicState relicState;
    protected RelicData relicData;
    protected RelicEffectData relicEffectData;

    public virtual PropDescriptions CreateEditorInspectorDescriptions() => new();

    public virtual void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        this.relicState = relicState;
        this.relicData = relicData;
        this.relicEffectData = relicEffectData;
    }

    // No relic bar here to flash.
    protected void NotifyRelicTriggered(RelicManager relicManager, CardState triggeringCard, string message, bool silent, float delay)
    {
    }
}

// The game's purge-starter-deck relic effects; the purge itself is the game's and is not modelled.
public class RelicEffectPurgeStarterDeck : RelicEffectBase
{
}

public class RelicEffectPurgeStarterDeckMatchingFilter : RelicEffectBase
{
}

public class CardPlayedRelicEffectParams
{
    public CardState cardState;
}

public class EndOfTurnRelicEffectParams
{
}

public class StartOfCombatRelicEffectParams
{
}

public interface ICardPlayedRelicEffect
{
    bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}

public interface ITurnPhaseEndOfTurnRelicEffect
{
    bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}

public interface IStartOfCombatRelicEffect
{
    bool TestEffectStartOfCombat(StartOfCombatRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectStartOfCombat(StartOfCombatRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}

public abstract class RoomStateModifierBase
{
    public int paramInt;
    public int paramInt2;

    public int GetParamInt() => paramInt;
    public int GetParamInt2() => paramInt2;
}

public interface IRoomStateOnCharacterTriggerModifier
{
    IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers);
}

public interface ILocalizationParamInt
{
}
