/*
 * Card-to-id matching helper: IsTarget tries three string views of a card in order and stops at
 * the first hit, so the later getters aren't called once one matches.
 */
namespace NightmareClan.Plugin;

// 三键 OR 匹配：资产名、CardDataID、标题键，任一包含 ids 中的某一项（忽略大小写）即命中。
// 每个取值都包在 Probe 里，取值抛异常时按空串处理。
static class CardIdMatcher
{
    internal static bool IsTarget(CardState card, string[] ids)
    {
        if (card == null || ids == null || ids.Length == 0) return false;
        return Matches(Probe(card.GetAssetName), ids)
            || Matches(Probe(card.GetCardDataID), ids)
            || Matches(Probe(card.GetTitleKey), ids);
    }

    static bool Matches(string value, string[] ids)
    {
        if (string.IsNullOrEmpty(value)) return false;
        for (int i = 0; i < ids.Length; i++)
            if (value.IndexOf(ids[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    static string Probe(System.Func<string> getter)
    {
        try { return getter() ?? string.Empty; }
        catch (System.Exception) { return string.Empty; }
    }
}
