/*
 * Lookup from an art id, meaning the part of the art object's name after CardFxPatch's prefix, to
 * the effect kind that art shows.
 */
using System.Collections.Generic;

namespace NightmareClan.Plugin.Patches;

// 卡面立绘 id → 动效种类。
internal static class CardFxTable
{
    /// <summary>
    /// Keys are compared case-sensitively: "ArtCardWander" gives Bloom, while "artcardwander" would
    /// miss and get a kind from CardFxPatch.FallbackKind instead. The initializer adds each pair in
    /// turn, so a duplicate key throws when the class is first used. That first use happens inside
    /// the try in CardFxPatch.Postfix, so the exception is logged and no effects are added. Every
    /// value here must also have an entry in CardFxVariants.Table, or the lookup there throws.
    /// </summary>
    internal static readonly Dictionary<string, CardFxKind> Map = new()
    {
        { "ArtAbilityCard", CardFxKind.Bloom },
        { "ArtCardChain", CardFxKind.Tremor },
        { "ArtCardDeathDream", CardFxKind.Bloom },
        { "ArtCardDeathModel", CardFxKind.Glitter },
        { "ArtCardDespairBell", CardFxKind.AshFall },
        { "ArtCardDevilPower", CardFxKind.Ember },
        { "ArtCardDevilRealm", CardFxKind.Bloom },
        { "ArtCardDevilVoice", CardFxKind.Bloom },
        { "ArtCardDreamBook", CardFxKind.Glitter },
        { "ArtCardDreamFigure", CardFxKind.Swirl },
        { "ArtCardDreamMachine", CardFxKind.Heartbeat },
        { "ArtCardDreamMonster", CardFxKind.SoulRise },
        { "ArtCardDreamShatterer", CardFxKind.Heartbeat },
        { "ArtCardDreamSpike", CardFxKind.Glitter },
        { "ArtCardDreamSpirit", CardFxKind.Ember },
        { "ArtCardDreamSpreader", CardFxKind.Swirl },
        { "ArtCardDreamWisp", CardFxKind.Mist },
        { "ArtCardDreamWraith", CardFxKind.SoulRise },
        { "ArtCardDreamZealot", CardFxKind.Ember },
        { "ArtCardEchoModel", CardFxKind.Glitter },
        { "ArtCardEnterDream", CardFxKind.Bloom },
        { "ArtCardEscape", CardFxKind.Mist },
        { "ArtCardExplore", CardFxKind.Mist },
        { "ArtCardFervorModel", CardFxKind.Swirl },
        { "ArtCardGhostHaunt", CardFxKind.SoulRise },
        { "ArtCardGhostKill", CardFxKind.AshFall },
        { "ArtCardGhostSummon", CardFxKind.SoulRise },
        { "ArtCardGrudge", CardFxKind.SoulRise },
        { "ArtCardGuardianDream", CardFxKind.Bloom },
        { "ArtCardIronWall", CardFxKind.Tremor },
        { "ArtCardLastStrike", CardFxKind.Tremor },
        { "ArtCardReviveModel", CardFxKind.AshFall },
        { "ArtCardRuinEngine", CardFxKind.Heartbeat },
        { "ArtCardSelfEnd", CardFxKind.AshFall },
        { "ArtCardShatteredDream", CardFxKind.Tremor },
        { "ArtCardSleepPotion", CardFxKind.AshFall },
        { "ArtCardSoulCall", CardFxKind.SoulRise },
        { "ArtCardSpeedDream", CardFxKind.Swirl },
        { "ArtCardStartledSoul", CardFxKind.SoulRise },
        { "ArtCardUndying", CardFxKind.Swirl },
        { "ArtCardWander", CardFxKind.Bloom },
        { "ArtCardWillToLive", CardFxKind.Mist },
        { "DreamlordCardArt", CardFxKind.Surge },
        { "DreamweaverCardArt", CardFxKind.Surge },
        { "NightmareAbilityCardArt", CardFxKind.Surge },
    };
}
