/*
 * Runs the clan's custom card effects the way the game does: Setup, then TestEffect as a gate,
 * then ApplyEffect driven to completion by EngineLoop.Run. Each test builds a small board from
 * GameManagers with a set number of rooms, places units into rooms, and fills decks, pools and
 * status stacks. After playing, it reads piles, hp, status stacks, card upgrades, notifications or
 * log text. Theories walk through edge inputs: zero or negative amounts, missing data, preview
 * mode, dead or duplicate units, and which room an effect resolves to.
 */
using System.Collections.Generic;
using System.Linq;
using NightmareClan.Plugin.CardEffects;
using UnityEngine;
using Xunit;

namespace NightmareClan.Tests;

/// <summary>
/// Sharing the Plugin collection gives these tests the same fixture, whose log is read through Mark
/// and Since in the lifetime test.
/// </summary>
[Collection("Plugin")]
public class CardEffectTests
{
    /// <summary>
    /// Both hp and maxHp start at the given value, so debuff and buff results can be read against a
    /// known full health of 10.
    /// </summary>
    private static CharacterState Unit(GameManagers gm, int room, Team.Type team = Team.Type.Monsters, int hp = 10, CardState spawner = null, CharacterData data = null)
    {
        var unit = new CharacterState { hp = hp, maxHp = hp, team = team, spawnerCard = spawner, sourceCharacterData = data };
        gm.roomManager.GetRoom(room).AddCharacter(unit);
        return unit;
    }

    private static CharacterState.StatusEffectStack Stack(string id, int count, bool propagatable = false)
        => new() { State = new StatusEffectState { statusId = id, propagatable = propagatable }, Count = count };

    private static StatusEffectStackData[] Statuses(params (string id, int count)[] entries)
        => entries.Select(e => new StatusEffectStackData { statusId = e.id, count = e.count }).ToArray();

    // As the game runs an effect: Setup, TestEffect, then ApplyEffect to its end. False when TestEffect refuses.
    private static bool Play(CardEffectBase effect, CardEffectState state, CardEffectParams p, GameManagers gm)
    {
        effect.Setup(state);
        if (!effect.TestEffect(state, p, gm))
        {
            return false;
        }
        // Run drives the effect's coroutine until it ends, so every assertion sees the final
        // state.
        EngineLoop.Run(effect.ApplyEffect(state, p, gm, gm));
        return true;
    }

    /// <summary>
    /// paramInt names the destination pile as its integer value, and the played card's
    /// lastPlayedCost is the cost the effect counts from; withPlayed false leaves playedCard null.
    /// </summary>
    private static (GameManagers gm, CardEffectState state, CardEffectParams p) RunCardBoard(int cost, bool withPlayed, int poolSize)
    {
        var gm = new GameManagers(1);
        var pool = new CardPool();
        pool.cards.AddRange(Enumerable.Range(0, poolSize).Select(i => new CardData { id = "Pool" + i }));
        var state = new CardEffectState { paramInt = (int)CardPile.DiscardPile, paramCardPool = pool };
        var p = new CardEffectParams { playedCard = withPlayed ? new CardState(new CardData { id = "Played" }) { lastPlayedCost = cost } : null };
        return (gm, state, p);
    }

    [Fact]
    public void AddRunCardPerCost_PutsOnePoolCardPerCostPointInTheParamPile()
    {
        // Cost 3 with a pool of 2 still yields 3 cards, so pool entries may be drawn more than
        // once.
        var (gm, state, p) = RunCardBoard(3, true, 2);

        Assert.True(Play(new CardEffectAddRunCardPerCost(), state, p, gm));

        List<CardState> pile = gm.cardManager.piles[CardPile.DiscardPile];
        Assert.Equal(3, pile.Count);
        Assert.All(pile, c => Assert.StartsWith("Pool", c.GetCardDataID()));
        Assert.Empty(gm.cardManager.piles[CardPile.DrawPile]);
        // A single popup keyed by the effect's name is raised for the whole play.
        Assert.Equal(new[] { "Pyre:CardEffectAddRunCardPerCost" }, gm.popupNotificationManager.shown);
    }

    /// <summary>
    /// Zero cost, no played card and an empty pool each give no cards and no popup.
    /// </summary>
    [Theory]
    [InlineData(0, true, 2)]
    [InlineData(3, false, 2)]
    [InlineData(3, true, 0)]
    public void AddRunCardPerCost_WithNoCostOrAnEmptyPool_AddsNothing(int cost, bool withPlayed, int poolSize)
    {
        var (gm, state, p) = RunCardBoard(cost, withPlayed, poolSize);

        Play(new CardEffectAddRunCardPerCost(), state, p, gm);

        Assert.All(gm.cardManager.piles.Values, Assert.Empty);
        Assert.Empty(gm.popupNotificationManager.shown);
    }

    [Fact]
    public void AddStatusEffectToNonBoss_SkipsBossesAndRestoresTheTargets()
    {
        var gm = new GameManagers(1);
        CharacterState boss = Unit(gm, 0, Team.Type.Heroes), grunt = Unit(gm, 0, Team.Type.Heroes);
        boss.isBoss = true;
        var state = new CardEffectState { paramStatusEffects = Statuses(("frail", 2)) };
        var bossesOnly = new List<CharacterState> { boss };
        var both = new List<CharacterState> { boss, grunt };

        var p = new CardEffectParams { targets = bossesOnly };
        Play(new CardEffectAddStatusEffectToNonBoss(), state, p, gm);
        // The caller's list object comes back unchanged in identity, and the boss gets nothing.
        Assert.Same(bossesOnly, p.targets);
        Assert.Empty(boss.statusEffects);

        p.targets = both;
        Play(new CardEffectAddStatusEffectToNonBoss(), state, p, gm);
        // The same list instance still holds both units in their original order after the play,
        // while only the non-boss received the status.
        Assert.Same(both, p.targets);
        Assert.Equal(new[] { boss, grunt }, p.targets);
        Assert.Equal(0, boss.GetStatusEffectStacks("frail"));
        Assert.Equal(2, grunt.GetStatusEffectStacks("frail"));
    }

    /// <summary>
    /// The cut is capped at hp - 1 and applied to both values: amount 5 at hp 4 cuts 3, giving hp 1
    /// and max 7; at hp 1 the cap is 0, so nothing changes; amount 0 changes nothing either.
    /// </summary>
    [Theory]
    [InlineData(5, 4, 1, 7)]
    [InlineData(5, 1, 1, 10)]
    [InlineData(0, 4, 4, 10)]
    public void DebuffMaxHealthKeepAlive_LowersMaxHpAndHpButKeepsOne(int amount, int hp, int hpAfter, int maxAfter)
    {
        var gm = new GameManagers(1);
        CharacterState unit = Unit(gm, 0, Team.Type.Heroes, 10);
        unit.hp = hp;

        // The collection initializer adds the unit to the params' existing targets list.
        Play(new CardEffectDebuffMaxHealthKeepAlive(), new CardEffectState { paramInt = amount }, new CardEffectParams { targets = { unit } }, gm);

        Assert.Equal((hpAfter, maxAfter), (unit.hp, unit.maxHp));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AddStatusEffectAllFloors_GivesEachLivingTargetEachStatusOnce(bool preview)
    {
        var gm = new GameManagers(2);
        // Floor 2 is floor 0 again, so the unit there is listed twice.
        gm.roomManager.rooms.Add(gm.roomManager.GetRoom(0));
        CharacterState twice = Unit(gm, 0, Team.Type.Heroes), other = Unit(gm, 1, Team.Type.Heroes);
        CharacterState dead = Unit(gm, 1, Team.Type.Heroes), monster = Unit(gm, 1);
        dead.IsDead = true;
        twice.TemporaryPreviewsEnabled = preview;
        var effect = new CardEffectAddStatusEffectAllFloors();
        var state = new CardEffectState { targetTeamType = Team.Type.Heroes, paramStatusEffects = Statuses(("armor", 2), ("rage", 1)) };

        Play(effect, state, new CardEffectParams(), gm);

        // The twice-listed unit ends with 2 armor and 1 rage, not double, so each unit is given
        // each status only once.
        Assert.Equal((2, 1), (twice.GetStatusEffectStacks("armor"), twice.GetStatusEffectStacks("rage")));
        // With previews enabled on the first unit, the unit on the other floor receives nothing;
        // otherwise it gets the same stacks.
        Assert.Equal(preview ? (0, 0) : (2, 1), (other.GetStatusEffectStacks("armor"), other.GetStatusEffectStacks("rage")));
        // Dead units and units outside the target team are skipped.
        Assert.Empty(dead.statusEffects);
        Assert.Empty(monster.statusEffects);
        var ids = new List<string>();
        // Tooltips list the status ids in the order they appear in paramStatusEffects.
        effect.GetTooltipsStatusList(state, ref ids);
        Assert.Equal(new[] { "armor", "rage" }, ids);
    }

    /// <summary>
    /// Of the four deck cards, the first blights are blights. Card A spawned one unit on each floor
    /// and card B one unit, so there are two cards but three units.
    /// </summary>
    private static (GameManagers gm, CardEffectState state, CharacterState[] units, CardState[] cards) BlightBoard(int blights)
    {
        var gm = new GameManagers(2);
        for (int i = 0; i < 4; i++)
        {
            gm.saveManager.deck.Add(new CardState(new CardData { cardType = i < blights ? CardType.Blight : CardType.Spell }));
        }
        CardState a = new(new CardData { id = "A" }), b = new(new CardData { id = "B" });
        CharacterState[] units = { Unit(gm, 0, spawner: a), Unit(gm, 1, spawner: a), Unit(gm, 1, spawner: b) };
        var state = new CardEffectState { paramInt = 2, paramCardUpgradeData = new CardUpgradeData { id = "LucidMight" } };
        return (gm, state, units, new[] { a, b });
    }

    private static int CardBonus(CardState card, bool health)
    {
        CardUpgradeState up = Assert.Single(card.GetCardStateModifiers().GetCardUpgrades());
        return health ? up.GetAdditionalHP() : up.GetAttackDamage();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AddPermanentAttackPerBlight_BuffsEveryUnitAndStacksOnItsCardOnce(bool health)
    {
        var (gm, state, units, cards) = BlightBoard(3);
        state.paramBool = health;
        var effect = new CardEffectAddPermanentAttackPerBlightAllFloors();

        Assert.True(Play(effect, state, new CardEffectParams(), gm));

        Assert.All(units, u => Assert.Equal(health ? (0, 16, 16) : (6, 10, 10), (u.attack, u.hp, u.maxHp)));
        // Card A has two units but still gets one upgrade worth 6, so the card bonus is applied
        // per card, not per unit.
        Assert.All(cards, c => Assert.Equal(6, CardBonus(c, health)));

        Assert.True(Play(effect, state, new CardEffectParams(), gm));
        // A second play grows that same single upgrade to 12 instead of adding another one.
        Assert.All(cards, c => Assert.Equal(12, CardBonus(c, health)));
    }

    [Theory]
    [InlineData("no blight")]
    [InlineData("no upgrade")]
    [InlineData("param_int 0")]
    [InlineData("preview")]
    public void AddPermanentAttackPerBlight_TestEffectRefuses(string fault)
    {
        // No blights in the deck, no upgrade data, a zero paramInt and preview mode each make
        // TestEffect refuse.
        var (gm, state, units, _) = BlightBoard(fault == "no blight" ? 0 : 3);
        if (fault == "no upgrade") state.paramCardUpgradeData = null;
        if (fault == "param_int 0") state.paramInt = 0;
        gm.saveManager.PreviewMode = fault == "preview";

        Assert.False(Play(new CardEffectAddPermanentAttackPerBlightAllFloors(), state, new CardEffectParams(), gm));
        Assert.All(units, u => Assert.Equal(0, u.attack));
    }

    private static CardUpgradeData Freedom(int count) => new() { id = "LucidFreedom", statusEffectUpgrades = Statuses(("dazed", count)).ToList() };

    /// <summary>
    /// The unit carries 3 dazed stacks; startsDazed decides whether its source data lists dazed or
    /// armor among its starting statuses.
    /// </summary>
    private static CharacterState DazedUnit(GameManagers gm, bool startsDazed, out CardState card)
    {
        card = new CardState(new CardData { id = "C" });
        var data = new CharacterData("U", startsDazed ? Statuses(("dazed", 1)) : Statuses(("armor", 1)));
        CharacterState unit = Unit(gm, 0, spawner: card, data: data);
        unit.statusEffects.Add(Stack("dazed", 3));
        return unit;
    }

    [Fact]
    public void AddPermanentUpgradeToAllFriendlyUnits_StripsTheStartingStatusAndUpgradesTheCardOnce()
    {
        var gm = new GameManagers(1);
        CharacterState fresh = DazedUnit(gm, true, out CardState freshCard), old = DazedUnit(gm, true, out CardState oldCard);
        var oldUpgrade = new CardUpgradeState();
        // The old card already holds a +1 dazed upgrade before the effect runs.
        oldUpgrade.Setup(Freedom(1), false, false);
        oldCard.GetCardStateModifiers().AddUpgrade(oldUpgrade);
        CharacterState champion = DazedUnit(gm, true, out CardState championCard), heart = DazedUnit(gm, true, out CardState heartCard);
        champion.sourceCharacterData.isChampion = true;
        heart.isPyreHeart = true;
        CharacterState plain = DazedUnit(gm, false, out CardState plainCard);
        var effect = new CardEffectAddPermanentUpgradeToAllFriendlyUnits();
        var state = new CardEffectState { paramCardUpgradeData = Freedom(-1) };

        Assert.True(Play(effect, state, new CardEffectParams(), gm));
        // A second TestEffect refuses, and forcing ApplyEffect anyway must leave the result below
        // unchanged.
        Assert.False(effect.TestEffect(state, new CardEffectParams(), gm));
        EngineLoop.Run(effect.ApplyEffect(state, new CardEffectParams(), gm, gm));

        foreach (CardState card in new[] { freshCard, oldCard })
        {
            CardUpgradeState up = Assert.Single(card.GetCardStateModifiers().GetCardUpgrades());
            // Both cards end with exactly one upgrade worth -1, so the old card's +1 upgrade is
            // replaced rather than joined.
            Assert.Equal(-1, Assert.Single(up.GetStatusEffectUpgrades()).count);
        }
        // Only the non-champion, non-Pyre-heart units whose source data starts them dazed lose
        // their stacks.
        Assert.Equal(new[] { 0, 0, 3, 3, 3 }, new[] { fresh, old, champion, heart, plain }.Select(u => u.GetStatusEffectStacks("dazed")));
        Assert.All(new[] { championCard, heartCard, plainCard }, c => Assert.Empty(c.GetCardStateModifiers().GetCardUpgrades()));
    }

    [Fact]
    public void AddPermanentUpgradeToAllFriendlyUnits_WarnsOnALifetimeOtherThanPermanentAndRefusesInPreview()
    {
        var gm = new GameManagers(1);
        CharacterState unit = DazedUnit(gm, true, out _);
        var effect = new CardEffectAddPermanentUpgradeToAllFriendlyUnits();
        var state = new CardEffectState { paramCardUpgradeData = Freedom(-1), upgradeLifetime = UnitUpgradeLifetime.ThisBattle };
        gm.saveManager.PreviewMode = true;
        // Mark and Since restrict the log check to lines written during this test.
        int mark = PluginFixture.Log.Mark();

        Assert.False(Play(effect, state, new CardEffectParams(), gm));

        // The warning names ThisBattle as the resolved lifetime, and preview mode still makes the
        // play refuse with the stacks untouched.
        Assert.Contains("升级生命周期解析为 ThisBattle", PluginFixture.Log.Since(mark));
        Assert.Equal(3, unit.GetStatusEffectStacks("dazed"));
        mark = PluginFixture.Log.Mark();
        effect.Setup(new CardEffectState());
        // A state with no lifetime set produces no lifetime warning.
        Assert.DoesNotContain("升级生命周期", PluginFixture.Log.Since(mark));
    }

    /// <summary>
    /// Both units get 2 propagatable spread stacks and 2 non-propagatable fixed stacks.
    /// </summary>
    private static (CharacterState monster, CharacterState hero) PropagateRoom(GameManagers gm, int room)
    {
        var units = (Unit(gm, room), Unit(gm, room, Team.Type.Heroes));
        foreach (CharacterState unit in new[] { units.Item1, units.Item2 })
        {
            unit.statusEffects.Add(Stack("spread", 2, propagatable: true));
            unit.statusEffects.Add(Stack("fixed", 2));
        }
        return units;
    }

    private static int[] Spread(params CharacterState[] units) => units.Select(u => u.GetStatusEffectStacks("spread")).ToArray();

    [Fact]
    public void PropagateStatusesInRoom_AddsTheAmountOfEachPropagatableStatus()
    {
        var gm = new GameManagers(1);
        var (monster, hero) = PropagateRoom(gm, 0);

        Play(new CardEffectPropagateStatusesInRoom(), new CardEffectState { paramInt = 3 }, new CardEffectParams { characterThatActivatedAbility = monster }, gm);

        // Amount 3 takes spread from 2 to 5 on both units, while fixed stays at 2.
        Assert.Equal(new[] { 5, 5 }, Spread(monster, hero));
        Assert.Equal(2, monster.GetStatusEffectStacks("fixed"));
        Assert.Equal(2, hero.GetStatusEffectStacks("fixed"));
    }

    private sealed class BonusTrait : CardTraitState
    {
        public int bonus;

        public override int OnStatusEffectApplied(CharacterState character, CardState card, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks) => bonus;
    }

    [Theory]
    [InlineData(3, 0, Team.Type.Monsters, 2, 5)]
    [InlineData(3, 0, Team.Type.Heroes, 5, 2)]
    [InlineData(2, -2, Team.Type.None, 2, 2)]
    [InlineData(-1, 5, Team.Type.None, 2, 2)]
    public void PropagateStatusesInRoom_HonoursExclusionAndTraitBonusAndSkipsANegativeAmount(int amount, int bonus, Team.Type excluded, int monsterAfter, int heroAfter)
    {
        var gm = new GameManagers(1);
        var (monster, hero) = PropagateRoom(gm, 0);
        foreach (StatusEffectState spread in new[] { monster, hero }.Select(u => u.statusEffects[0].State))
        {
            spread.excludeMonsterPropagation = excluded == Team.Type.Monsters;
            spread.excludeHeroPropagation = excluded == Team.Type.Heroes;
        }
        // The played card's trait returns bonus from OnStatusEffectApplied, and that bonus is
        // added to paramInt.
        var played = new CardState(new CardData()) { traitStates = { new BonusTrait { bonus = bonus } } };

        Play(new CardEffectPropagateStatusesInRoom(), new CardEffectState { paramInt = amount }, new CardEffectParams { playedCard = played, selectedRoom = 0 }, gm);

        Assert.Equal(new[] { monsterAfter, heroAfter }, Spread(monster, hero));
    }

    [Theory]
    [InlineData(1, 2, 0, 1)]
    [InlineData(-1, 2, 0, 2)]
    [InlineData(-1, -1, 0, 0)]
    public void PropagateStatusesInRoom_TakesTheActorsRoomElseTheActivatingElseTheSelected(int actorRoom, int activatingRoom, int selectedRoom, int expectedRoom)
    {
        var gm = new GameManagers(3);
        CharacterState[] monsters = Enumerable.Range(0, 3).Select(i => PropagateRoom(gm, i).monster).ToArray();
        var p = new CardEffectParams
        {
            characterThatActivatedAbility = actorRoom < 0 ? null : monsters[actorRoom],
            roomThatActivatedAbility = gm.roomManager.GetRoom(activatingRoom),
            selectedRoom = selectedRoom,
        };

        Play(new CardEffectPropagateStatusesInRoom(), new CardEffectState { paramInt = 1 }, p, gm);

        // Only the monster in the resolved room goes from 2 to 3 spread stacks.
        Assert.Equal(Enumerable.Range(0, 3).Select(i => i == expectedRoom ? 3 : 2), Spread(monsters));
    }
}
