/*
 * Tests the plug-in's relic effects and its unit-death room modifier against engine objects. xUnit
 * builds a new instance for each test, so every test gets its own three-room GameManagers. The
 * helpers build cards, place units in rooms, and initialize relic effects with given parameters.
 * They drive card-played effects by calling Test before Apply, as the game does. Each test then
 * reads the results from piles, energy or status stacks.
 */
using System.Collections;
using NightmareClan.Plugin.RelicEffects;
using NightmareClan.Plugin.RoomModifiers;
using UnityEngine;
using Xunit;

namespace NightmareClan.Tests;

[Collection("Plugin")]
public class RelicAndRoomModifierTests
{
    private readonly GameManagers _game = new(3);

    /// <summary>
    /// Defaults to a Spell with neither ability flag, so only tests that set a flag produce an
    /// ability card.
    /// </summary>
    private static CardState Card(CardType type = CardType.Spell, bool unitAbility = false, bool roomAbility = false)
        => new(new CardData { id = "Card", cardType = type, isUnitAbility = unitAbility, isRoomAbility = roomAbility });

    /// <summary>
    /// Each unit has 5 of 5 hp. A status is added only when one is named, with a null source, and
    /// the unit is placed in the given room of this test's game.
    /// </summary>
    private CharacterState Unit(int room, string status = null, int stacks = 0)
    {
        var unit = new CharacterState { hp = 5, maxHp = 5 };
        if (status != null)
        {
            unit.AddStatusEffect(status, stacks, null);
        }
        _game.roomManager.GetRoom(room).AddCharacter(unit);
        return unit;
    }

    // The game's call for a card-played relic effect: Test, then Apply run to its end.
    private void CardPlayed(ICardPlayedRelicEffect effect, CardState card)
    {
        var relicParams = new CardPlayedRelicEffectParams { cardState = card };
        // When Test returns false, Apply never runs, so a rejected card leaves the board
        // untouched.
        if (effect.TestEffectOnCardPlayed(relicParams, _game))
        {
            EngineLoop.Run(effect.ApplyEffectOnCardPlayed(relicParams, _game));
        }
    }

    /// <summary>
    /// The RelicState and RelicData both get the id "Relic". The effect reads its parameters from
    /// the supplied RelicEffectData.
    /// </summary>
    private static T Relic<T>(RelicEffectData data) where T : RelicEffectBase, new()
    {
        var effect = new T();
        effect.Initialize(new RelicState(new RelicData { id = "Relic" }), new RelicData { id = "Relic" }, data);
        return effect;
    }

    /// <summary>
    /// Each case gives unit ability, room ability, preview mode and the expected draw. A unit or
    /// room ability draws paramInt 2. A plain Spell draws 0, and preview mode blocks the draw even
    /// for a unit ability.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, 2)]
    [InlineData(false, true, false, 2)]
    [InlineData(false, false, false, 0)]
    [InlineData(true, false, true, 0)]
    public void DrawOnAbilityUsed_DrawsParamIntForAbilityCardsOutsidePreview(bool unitAbility, bool roomAbility, bool preview, int drawn)
    {
        // Three cards are placed in the draw pile, so a draw of 2 leaves 1 there. The test checks
        // both piles through 3 - drawn.
        for (int i = 0; i < 3; i++)
        {
            _game.cardManager.piles[CardPile.DrawPile].Add(Card());
        }
        _game.saveManager.PreviewMode = preview;
        var relic = Relic<RelicEffectDrawOnAbilityUsed>(new RelicEffectData { paramInt = 2 });

        CardPlayed(relic, Card(unitAbility: unitAbility, roomAbility: roomAbility));

        Assert.Equal(drawn, _game.cardManager.piles[CardPile.Hand].Count);
        Assert.Equal(3 - drawn, _game.cardManager.piles[CardPile.DrawPile].Count);
    }

    [Fact]
    public void EnergyOnFirstCardType_GrantsOncePerTurnForTheFilteredType()
    {
        var relic = Relic<RelicEffectEnergyOnFirstCardTypeEachTurn>(new RelicEffectData { paramInt = 1, paramCardType = CardType.Spell });
        // On turn 3 a Monster gives nothing because the filter is Spell. The first Spell gives 1
        // energy and the second Spell that turn gives none. On turn 4 the first Spell gives 1
        // more, for a total of 2.
        _game.combatManager.turnCount = 3;

        CardPlayed(relic, Card(CardType.Monster));
        Assert.Equal(0, _game.playerManager.energy);
        CardPlayed(relic, Card());
        CardPlayed(relic, Card());
        Assert.Equal(1, _game.playerManager.energy);

        _game.combatManager.turnCount = 4;
        CardPlayed(relic, Card());
        Assert.Equal(2, _game.playerManager.energy);

        // The next combat's first Spell comes on turn 4, the turn the relic last fired on.
        var combatParams = new StartOfCombatRelicEffectParams();
        // Start of combat has to clear the remembered turn. Otherwise turn 4 would still match the
        // turn the relic last fired on, and energy would stay at 2 instead of 3.
        if (relic.TestEffectStartOfCombat(combatParams, _game))
        {
            EngineLoop.Run(relic.ApplyEffectStartOfCombat(combatParams, _game));
        }
        _game.combatManager.turnCount = 4;
        CardPlayed(relic, Card());
        Assert.Equal(3, _game.playerManager.energy);
    }

    [Fact]
    public void EnergyOnFirstCardType_WithoutAFilterCountsAnyType()
    {
        // CardType.Invalid acts as no filter, so the first card of any type grants the energy at
        // the default turn count.
        var relic = Relic<RelicEffectEnergyOnFirstCardTypeEachTurn>(new RelicEffectData { paramInt = 1, paramCardType = CardType.Invalid });

        CardPlayed(relic, Card(CardType.Monster));

        Assert.Equal(1, _game.playerManager.energy);
    }

    [Fact]
    public void RemoveStatusEndOfTurn_ClearsTheStatusFromFriendlyUnitsOnEveryFloor()
    {
        // The units hold 3 stacks in room 0 and 1 stack in room 2. The parameter count is 1, yet
        // both units end at 0, so every stack is cleared whatever the count.
        CharacterState first = Unit(0, "dread", 3);
        CharacterState second = Unit(2, "dread", 1);
        var relic = Relic<RelicEffectRemoveStatusAllFloorsEndOfTurn>(new RelicEffectData
        {
            paramStatusEffects = new[] { new StatusEffectStackData { statusId = "dread", count = 1 } },
        });
        var turnParams = new EndOfTurnRelicEffectParams();

        Assert.True(relic.TestEffectEndOfTurn(turnParams, _game));
        EngineLoop.Run(relic.ApplyEffectEndOfTurn(turnParams, _game));

        Assert.Equal(0, first.GetStatusEffectStacks("dread"));
        Assert.Equal(0, second.GetStatusEffectStacks("dread"));
        // Once no unit holds the status, Test returns false.
        Assert.False(relic.TestEffectEndOfTurn(turnParams, _game));
    }

    [Fact]
    public void RemoveStatusEndOfTurn_WithNoStatusParameterWarnsAndDoesNothing()
    {
        CharacterState unit = Unit(0, "dread", 2);
        // Marking the log before Apply limits the checked text to this test's output.
        int mark = PluginFixture.Log.Mark();

        // An empty status list logs a warning, makes Test return false and leaves the unit's 2
        // stacks unchanged.
        var relic = Relic<RelicEffectRemoveStatusAllFloorsEndOfTurn>(new RelicEffectData { paramStatusEffects = new StatusEffectStackData[0] });
        EngineLoop.Run(relic.ApplyEffectEndOfTurn(new EndOfTurnRelicEffectParams(), _game));

        Assert.Contains("[RelicRemoveStatus] param_status_effects 为空", PluginFixture.Log.Since(mark));
        Assert.False(relic.TestEffectEndOfTurn(new EndOfTurnRelicEffectParams(), _game));
        Assert.Equal(2, unit.GetStatusEffectStacks("dread"));
    }

    /// <summary>
    /// paramInt selects the pile and paramInt2 sets how many cards each death adds. A negative pile
    /// is counted in (CardPile)3. By default the dying unit is a new unit in room 0 and the trigger
    /// is OnDeath. The result is the number of CurseDespairBell cards in that pile.
    /// </summary>
    private int Death(int pile, int each, CharacterTriggerData.Trigger trigger = CharacterTriggerData.Trigger.OnDeath, CharacterState unit = null)
    {
        var modifier = new RoomStateAddCardOnUnitDeath { paramInt = pile, paramInt2 = each };
        EngineLoop.Run(modifier.ApplyCharacterTriggerModification(trigger, unit ?? Unit(0), new CharacterState.FireTriggersData(), _game));
        return _game.cardManager.piles[pile < 0 ? (CardPile)3 : (CardPile)pile].FindAll(c => c.GetCardDataID() == "CurseDespairBell").Count;
    }

    [Fact]
    public void AddCardOnUnitDeath_AddsTheBellCardsToThePileOnADeath()
    {
        _game.allGameData.cards.Add(new CardData { name = "TorsaLor.NightmareClan-Card-CurseDespairBell", id = "CurseDespairBell" });

        // Death(2, 2) puts 2 bells into pile 2. Death(-1, 0) still adds 1 bell, counted in
        // (CardPile)3, which was empty before this call.
        Assert.Equal(2, Death(2, 2));
        Assert.Equal(1, Death(-1, 0));
    }

    [Fact]
    public void AddCardOnUnitDeath_IgnoresThePyreHeartPreviewsAndOtherTriggers()
    {
        _game.allGameData.cards.Add(new CardData { name = "TorsaLor.NightmareClan-Card-CurseDespairBell", id = "CurseDespairBell" });

        // The pyre heart, a unit in preview mode, an OnSpawn trigger and a save manager in preview
        // mode each add no bell.
        Assert.Equal(0, Death(2, 1, unit: new CharacterState { isPyreHeart = true }));
        Assert.Equal(0, Death(2, 1, unit: new CharacterState { PreviewMode = true }));
        Assert.Equal(0, Death(2, 1, CharacterTriggerData.Trigger.OnSpawn));
        _game.saveManager.PreviewMode = true;
        Assert.Equal(0, Death(2, 1));
    }

    [Theory]
    [InlineData("CurseDespairBell_Asset", "TorsaLor.NightmareClan-Card-CurseDespairBell")]
    [InlineData("OtherMod-Card-CurseDespairBell", "CurseDespairBell")]
    public void AddCardOnUnitDeath_FindsTheCardByIdOrByAssetKeySuffix(string assetName, string id)
    {
        // The unrelated card comes first, so the lookup has to skip an entry that matches neither
        // by id nor by name.
        _game.allGameData.cards.Add(new CardData { name = "UnrelatedCard", id = "Unrelated" });
        _game.allGameData.cards.Add(new CardData { name = assetName, id = id });

        // paramInt 2 is the pile the assertion reads as the hand.
        var modifier = new RoomStateAddCardOnUnitDeath { paramInt = 2, paramInt2 = 1 };
        EngineLoop.Run(modifier.ApplyCharacterTriggerModification(CharacterTriggerData.Trigger.OnDeath, Unit(0), new CharacterState.FireTriggersData(), _game));

        // Exactly one card is added, and it is the entry found by its id or by the suffix of its
        // asset name.
        Assert.Equal(assetName, Assert.Single(_game.cardManager.piles[CardPile.Hand]).GetAssetName());
    }
}
