/*
 * Numbers each card art effect kind with an explicit value.
 */
namespace NightmareClan.Plugin.Patches;

/// <summary>
/// Card art effect categories.
/// </summary>
public enum CardFxKind
{
    Mist       = 0,
    Spark      = 1,
    Bloom      = 2,
    Tremor     = 3,
    Surge      = 4,
    Ember      = 5,
    SoulRise   = 6,
    AshFall    = 7,
    /// <summary>
    /// No member uses 8.
    /// </summary>
    Swirl      = 9,
    Heartbeat  = 10,
    Glitter    = 11,
}
