// Stand-in for the game (global namespace): card data, card states with their upgrades and traits, the
// piles a CardManager keeps, the game's data lookup and its random streams.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum CardType
{
    Invalid,
    Spell,
    Monster,
    Blight,
}

public enum CollectableRarity
{
    Common,
    Uncommon,
    Rare,
    Champion,
    Starter,
}

public enum CardPile
{
    None,
    DrawPile,
    Hand,
    DiscardPile,
    ExhaustedPile,
}

public interface IDataID
{
    string GetID();
}

public class ClassData : ScriptableObject, IDataID
{
    public string id;
    public string titleKey;

    public string GetID() => id;
    public string GetTitleKey() => titleKey;
}

// The asset name (name) doubles as the asset key.
public class CardData : ScriptableObject
{
    public string id;
    public string titleKey;
    public CardType cardType = CardType.Spell;
    public CollectableRarity rarity = CollectableRarity.Common;
    public string linkedClassId;
    public bool isUnitAbility;
    public bool isRoomAbility;
    public bool isChampion;

    public string GetID() => id;
    public string GetAssetKey() => name;
}

public class CardUpgradeData : ScriptableObject
{
    public string id;
    public int bonusDamage;
    public int bonusHP;
    public List<StatusEffectStackData> statusEffectUpgrades = new();

    public string GetID() => id;
    public List<StatusEffectStackData> GetStatusEffectUpgrades() => statusEffectUpgrades;
}

public class CardUpgradeState
{
    private string _upgradeDataId;
    private int _attackDamage;
    private int _additionalHP;
    private List<StatusEffectStackData> _statusEffectUpgrades = new();

    public void Setup(CardUpgradeData cardUpgradeData, bool fromRelic, bool isPermanent)
    {
        _upgradeDataId = cardUpgradeData.GetID();
        _attackDamage = cardUpgradeData.bonusDamage;
        _additionalHP = cardUpgradeData.bonusHP;
        _statusEffectUpgrades = new List<StatusEffectStackData>(cardUpgradeData.GetStatusEffectUpgrades());
    }

    public string GetCardUpgradeDataId() => _upgradeDataId;
    public int GetAttackDamage() => _attackDamage;
    public void SetAttackDamage(int value) => _attackDamage = value;
    public int GetAdditionalHP() => _additionalHP;
    public void SetAdditionalHP(int value) => _additionalHP = value;
    public List<StatusEffectStackData> GetStatusEffectUpgrades() => _statusEffectUpgrades;
}

public class CardStateModifiers
{
    private readonly List<CardUpgradeState> _upgrades = new();

    public List<CardUpgradeState> GetCardUpgrades() => _upgrades;

    public bool AddUpgrade(CardUpgradeState upgrade, CardState sourceCard = null)
    {
        _upgrades.Add(upgrade);
        return true;
    }

    public void RemoveUpgrade(CardUpgradeState upgrade) => _upgrades.Remove(upgrade);

    public bool HasUpgrade(string upgradeDataId) => _upgrades.Exists(u => u.GetCardUpgradeDataId() == upgradeDataId);
}

public class CardTraitState
{
    // A trait that changes how many stacks a status gets returns its bonus here.
    public virtual int OnStatusEffectApplied(CharacterState character, CardState card, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks) => 0;
}

public class CardState
{
    private readonly CardData _data;
    private readonly CardStateModifiers _modifiers = new();
    public readonly List<CardTraitState> traitStates = new();
    public int lastPlayedCost;

    public CardState(CardData data)
    {
        _data = data;
    }

    public string GetAssetName() => _data.name;
    public string GetCardDataID() => _data.GetID();
    public string GetTitleKey() => _data.titleKey;
    public CardType GetCardType() => _data.cardType;
    public CollectableRarity GetRarity() => _data.rarity;
    public string GetLinkedClassID() => _data.linkedClassId;
    public bool IsUnitAbility() => _data.isUnitAbility;
    public bool IsRoomAbility() => _data.isRoomAbility;
    public bool IsChampionCard() => _data.isChampion;
    public int GetLastPlayedCost() => lastPlayedCost;
    public CardStateModifiers GetCardStateModifiers() => _modifiers;

    public void GetTraitStates(List<CardTraitState> outTraits) => outTraits.AddRange(traitStates);

    // The status entries of every upgrade the card carries; false when there are none.
    public bool TryGetStatusEffects(List<StatusEffectStackData> outStatuses)
    {
        foreach (CardUpgradeState upgrade in _modifiers.GetCardUpgrades())
        {
            outStatuses.AddRange(upgrade.GetStatusEffectUpgrades());
        }
        return outStatuses.Count > 0;
    }

    // No card view here to redraw.
    public void UpdateCardBodyText(SaveManager saveManager)
    {
    }
}

public class CardManager
{
    public sealed class AddCardUpgradingInfo
    {
    }

    private readonly CombatManager combatManager;
    private readonly ICharacterManager characterManager;
    public readonly Dictionary<CardPile, List<CardState>> piles = new();

    public CardManager(CombatManager combatManager, ICharacterManager characterManager)
    {
        this.combatManager = combatManager;
        this.characterManager = characterManager;
        foreach (CardPile pile in System.Enum.GetValues(typeof(CardPile)))
        {
            piles[pile] = new List<CardState>();
        }
    }

    public CardState AddNewCard(CardData cardData, CardPile pile, bool isPyreCard, bool isAddAtStart, AddCardUpgradingInfo upgradingInfo, bool visualizeSpawn)
    {
        var card = new CardState(cardData);
        if (isAddAtStart)
        {
            piles[pile].Insert(0, card);
        }
        else
        {
            piles[pile].Add(card);
        }
        return card;
    }

    public CardState AddNewCardCopy(CardData cardData, CardState copyFrom, CardPile pile, bool isPyreCard, AddCardUpgradingInfo upgradingInfo, bool visualizeSpawn)
        => AddNewCard(cardData, pile, isPyreCard, false, upgradingInfo, visualizeSpawn);

    // Moves up to numCards cards of the type (any type for Invalid) from the top of the draw pile to the hand.
    public void DrawCards(int numCards, List<CardState> drawnCards, CardType cardType, int drawPileIndex)
    {
        List<CardState> draw = piles[CardPile.DrawPile];
        for (int i = 0; i < numCards; i++)
        {
            CardState card = draw.Find(c => cardType == CardType.Invalid || c.GetCardType() == cardType);
            if (card == null)
            {
                return;
            }
            draw.Remove(card);
            piles[CardPile.Hand].Add(card);
            drawnCards?.Add(card);
        }
    }

    // No hand view here to refresh.
    public void RefreshCardInHand(CardState cardState, bool updateBodyText, bool updateCost, bool updateStats)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayAnyCard(CardState cardState, int roomIndex)
    {
        if (!piles[CardPile.Hand].Remove(cardState))
        {
            return false;
        }
        piles[CardPile.DiscardPile].Add(cardState);
        FireUnitTriggersForCardPlayed(characterManager, cardState, roomIndex, null);
        return true;
    }

    // The game's own card-played unit triggers are not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireUnitTriggersForCardPlayed(ICharacterManager characterManager, CardState playedCard, int playedRoomIndex, List<CharacterState> overrideCharacterList)
    {
    }
}

public class AllGameData
{
    public readonly List<CardData> cards = new();

    public CardData FindCardDataByName(string name) => cards.Find(c => c.name == name);
    public CardData FindCardData(string id) => cards.Find(c => c.GetID() == id);
    public List<CardData> GetAllCardData() => cards;
}

public enum RngId
{
    SpawnCards,
}

public static class RandomManager
{
    private static readonly System.Random Random = new();

    /// <summary>
    /// rngId is ignored here: every stream draws from one unseeded Random, unlike the game's
    /// separate streams.
    /// </summary>
    public static int Range(int minInclusive, int maxExclusive, RngId rngId) => Random.Next(minInclusive, maxExclusive);
}
