// Stand-in for the game (global namespace): card selection, card text numbers and the compendium pages
// and sections, as plain MonoBehaviours with the fields the game gives them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class CommonSelectionBehavior
{
    private CardState focusedCardState;
    private CardState selectedCardState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FocusCardInternal(CardState cardState)
    {
        focusedCardState = cardState;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnFocusCardInternal()
    {
        focusedCardState = null;
    }

    // Selects the focused card.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectCardInternal()
    {
        selectedCardState = focusedCardState;
    }

    public bool IsCardSelected() => selectedCardState != null;
}

public class TranslationToken
{
}

public class TranslationTokenCardTextElement
{
    public enum TranlationTokenCardTextElementType
    {
        Text,
        Number,
    }

    public TranlationTokenCardTextElementType ElementType;
}

public class TranslationTokenCardText : TranslationToken
{
    public List<TranslationTokenCardTextElement> elements = new();
}

public static class CardTextReplacements
{
    // The effect power's number for a token that holds a number, else null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int? GetCardTextReplacementIntegerValue(ILocalizationEffectPower localizationEffectPower, RelicManager relicManager, TranslationToken token, ref bool powerModified)
    {
        if (localizationEffectPower != null && token is TranslationTokenCardText cardText
            && cardText.elements.Exists(e => e.ElementType == TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Number))
        {
            return localizationEffectPower.GetParamInt();
        }
        return null;
    }
}

public class ClanOptionUI : MonoBehaviour
{
}

public class ClanOptionButton : MonoBehaviour
{
    public ClassData ClassData;
}

public class CompendiumSectionChampUpgrades : MonoBehaviour
{
    public LayoutGroup classesOptionRoot;
    public LayoutGroup crewClassesOptionRoot;

    // The game's rebuild of the clan buttons is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeImpl()
    {
    }
}

public class SubclanVictoryData
{
    public ClassData subClassData;
}

public class SubclanVictoryItem : MonoBehaviour
{
    public SubclanVictoryData data;
}

public class ClanChecklistSection : MonoBehaviour
{
    public ClassData classData;
    public LayoutGroup subclanVictoryLayout;
    public LayoutGroup subclanVictoryLayoutCrew;

    public void Set(ClassData classData, SaveManager saveManager, int index)
    {
        this.classData = classData;
    }

    // The crew column's own arrangement is not modelled.
    public void ReparentCrewVictoryItems()
    {
    }
}

public class StandardChecklistPage : MonoBehaviour
{
    public LayoutGroup clanSectionsLayoutStartingClans;
    public LayoutGroup clanSectionsLayoutAllClans;

    // The game's own page build is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(SaveManager saveManager)
    {
    }
}

public class DlcChecklistPage : MonoBehaviour
{
    public List<ClanChecklistSection> clanChecklistSections = new();
    public LayoutGroup clanSectionsLayoutAllDlcClans;
    public LayoutGroup clanSectionsLayoutStartingDlcClans;

    // The game's own page build is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(SaveManager saveManager)
    {
    }
}
