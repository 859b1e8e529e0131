/*
 * Tests three rule changes that the plug-in patches into the game. The first scales trigger
 * numbers in card text by bonus fires. The second queues a custom trigger, value 100, for living
 * units when a Blight is played. The third is the starter-deck purge relic effects. The tests call
 * the patched engine methods directly, and the fixture makes sure the plug-in is loaded first.
 * RegisterCurse resets the curse patch's static flags so that each test resolves the trigger
 * afresh.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NightmareClan.Plugin.RelicEffects;
using Xunit;
using Elem = TranslationTokenCardTextElement.TranlationTokenCardTextElementType;

namespace NightmareClan.Tests;

[Collection("Plugin")]
public class RulePatchTests
{
    /// <summary>
    /// 100 is not a named Trigger member. The tests make it known to the game only through the
    /// localization map.
    /// </summary>
    private const CharacterTriggerData.Trigger Curse = (CharacterTriggerData.Trigger)100;

    /// <summary>
    /// The fixture parameter is unused. Taking it here only ties these tests to the loaded plug-in.
    /// </summary>
    public RulePatchTests(PluginFixture fixture)
    {
    }

    // ---- trigger doubling on card text ----

    private static (int? value, bool modified) CardText(int bonus, params Elem[] elements)
    {
        var relics = new GameManagers(1).relicManager;
        relics.triggerFireCountModifiers[CharacterTriggerData.Trigger.OnDeath] = bonus;
        var token = new TranslationTokenCardText();
        token.elements.AddRange(elements.Select(e => new TranslationTokenCardTextElement { ElementType = e }));
        bool modified = false;
        // The trigger's paramInt is 3. With 1 bonus fire it becomes 6 and the flag is set, because
        // the value is multiplied by 1 plus the bonus.
        int? value = CardTextReplacements.GetCardTextReplacementIntegerValue(
            new CharacterTriggerData { trigger = CharacterTriggerData.Trigger.OnDeath, paramInt = 3 }, relics, token, ref modified);
        return (value, modified);
    }

    [Fact]
    public void CardText_OneBonusFire_DoublesTheTriggerNumber()
    {
        Assert.Equal((6, true), CardText(1, Elem.Number, Elem.Text));
    }

    /// <summary>
    /// With 2 bonus fires, 3 becomes 9. With 0 bonus fires it stays 3, unmodified. A Text token
    /// before the Number leaves 3 unmodified, and text only gives null.
    /// </summary>
    [Theory]
    [InlineData(2, new[] { Elem.Number }, 9, true)]
    [InlineData(0, new[] { Elem.Number }, 3, false)]
    [InlineData(1, new[] { Elem.Text, Elem.Number }, 3, false)]
    [InlineData(1, new[] { Elem.Text }, null, false)]
    public void CardText_ScalesOnlyANumberTokenWithBonusFires(int bonus, Elem[] elements, int? expected, bool modified)
    {
        Assert.Equal((expected, modified), CardText(bonus, elements));
    }

    // ---- curse on Blight played ----

    private static void RegisterCurse(bool registered)
    {
        // Traverse reaches the patch's private static fields by type name. Clearing _resolved and
        // _warned makes the next call look up the trigger again and allows a new warning.
        var patch = Traverse.CreateWithType("NightmareClan.Plugin.Patches.CurseBlightPlayedPatch");
        patch.Field("_resolved").SetValue(false);
        patch.Field("_warned").SetValue(false);
        if (registered) CharacterTriggerData.TriggerToLocalizationExpression[Curse] = "CharacterTrigger_on_blight_played";
        else CharacterTriggerData.TriggerToLocalizationExpression.Remove(Curse);
    }

    // Two living units and a dead one in room 1, one unit in room 0; the card is in hand.
    private static (GameManagers game, CharacterState[] room1, CardState card) CurseBoard(CardType type)
    {
        var game = new GameManagers(3);
        // Units 0 to 2 go into room 1 and unit 3 into room 0. The third unit is dead, so [..2]
        // selects the two living units of room 1.
        var units = new[] { new CharacterState(), new CharacterState(), new CharacterState { IsDead = true }, new CharacterState() };
        for (int i = 0; i < units.Length; i++) game.roomManager.GetRoom(i < 3 ? 1 : 0).AddCharacter(units[i]);
        var card = new CardState(new CardData { cardType = type });
        game.cardManager.piles[CardPile.Hand].Add(card);
        return (game, units[..2], card);
    }

    private static CharacterState[] Queued(GameManagers game) =>
        game.combatManager.triggerQueue.Where(q => q.trigger == Curse).Select(q => q.unit).ToArray();

    [Fact]
    public void BlightPlayed_QueuesTheCurseForEachLivingUnitOfItsRoom()
    {
        RegisterCurse(true);
        var (game, room1, card) = CurseBoard(CardType.Blight);

        // Playing into room 1 queues exactly the two living units, in order. The dead unit and the
        // unit in room 0 are skipped.
        Assert.True(game.cardManager.PlayAnyCard(card, 1));

        Assert.Equal(room1, Queued(game));
    }

    [Fact]
    public void CardPlayed_NonBlightOrOverrideList_LimitsTheCurse()
    {
        RegisterCurse(true);
        var (game, room1, spell) = CurseBoard(CardType.Spell);
        game.cardManager.PlayAnyCard(spell, 1);
        Assert.Empty(game.combatManager.triggerQueue);

        var blight = new CardState(new CardData { cardType = CardType.Blight });
        // When the call gets an explicit unit list, the curse is queued only for that list's unit,
        // room1[1].
        game.cardManager.FireUnitTriggersForCardPlayed(game.monsterManager, blight, 1, new List<CharacterState> { room1[1] });
        Assert.Equal(new[] { room1[1] }, Queued(game));
    }

    [Fact]
    public void BlightPlayed_TriggerNotRegistered_QueuesNothingAndWarnsOnce()
    {
        RegisterCurse(false);
        // Another trigger stays mapped under a different expression, so the map is not empty while
        // the curse's entry is absent.
        CharacterTriggerData.TriggerToLocalizationExpression[Curse + 1] = "CharacterTrigger_on_other";
        var (game, _, card) = CurseBoard(CardType.Blight);
        int mark = PluginFixture.Log.Mark();

        game.cardManager.PlayAnyCard(card, 1);
        // Both paths run the lookup once each, yet the assertion below expects a single warning
        // line.
        game.cardManager.FireUnitTriggersForCardPlayed(game.monsterManager, card, 1, null);

        Assert.Empty(game.combatManager.triggerQueue);
        string log = PluginFixture.Log.Since(mark);
        // Exactly one logged line must carry both markers.
        Assert.Single(log.Split('\n'), l => l.Contains("[Curse]") && l.Contains("未生效"));
        CharacterTriggerData.TriggerToLocalizationExpression.Remove(Curse + 1);
    }

    // ---- starter deck purge ----

    // Returns the ids of the deck's cards left after the game applies the relic's purge effects.
    private static string[] Purge(RelicEffectBase effect, string mainClass)
    {
        // The main class is optional and the sub clan is "Sub". The five cards cover starters from
        // the main, sub and another clan, a champion starter and a main-clan common.
        var game = new GameManagers(1);
        var save = game.saveManager;
        if (mainClass != null) save.mainClass = new ClassData { id = mainClass };
        save.subClass = new ClassData { id = "Sub" };
        foreach (var (id, clan, rarity, champion) in new[]
                 {
                     ("mainStarter", "Nightmare", CollectableRarity.Starter, false),
                     ("subStarter", "Sub", CollectableRarity.Starter, false),
                     ("champion", "Nightmare", CollectableRarity.Starter, true),
                     ("common", "Nightmare", CollectableRarity.Common, false),
                     ("otherStarter", "Other", CollectableRarity.Starter, false),
                 })
        {
            save.deck.Add(new CardState(new CardData { id = id, linkedClassId = clan, rarity = rarity, isChampion = champion }));
        }
        var relic = new RelicState(new RelicData { id = "relic" });
        relic.effects.Add(effect);

        game.relicManager.ApplyPurgeCardsEffects(relic);

        return save.deck.Select(c => c.GetCardDataID()).ToArray();
    }

    [Fact]
    public void PurgeStarterDeck_RemovesTheStartersOfMainAndSubClan()
    {
        // Only mainStarter and subStarter are removed. The champion, the common card and the other
        // clan's starter stay.
        Assert.Equal(new[] { "champion", "common", "otherStarter" }, Purge(new RelicEffectPurgeStarterDeck(), "Nightmare"));
    }

    [Fact]
    public void PurgeCardsEffects_FilterEffectNoMainClassOrOtherRelic()
    {
        Assert.Equal(new[] { "champion", "common", "otherStarter" }, Purge(new RelicEffectPurgeStarterDeckMatchingFilter(), "Nightmare"));
        // With no main class, otherStarter is removed as well, so only the champion and the common
        // card remain. A relic with a non-purge effect keeps all 5 cards.
        Assert.Equal(new[] { "champion", "common" }, Purge(new RelicEffectPurgeStarterDeck(), null));
        Assert.Equal(5, Purge(new RelicEffectDrawOnAbilityUsed(), "Nightmare").Length);
    }
}
