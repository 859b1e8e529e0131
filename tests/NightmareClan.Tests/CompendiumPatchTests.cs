/*
 * Checks the Nightmare clan patches on compendium screens: moving its button in the champion
 * upgrades section, and hiding or cloning its block on the standard and DLC checklist pages.
 * Helpers build bare RectTransform hierarchies of the game's UI components, laid out the way the
 * game lays them out. Each test then calls the game's own InitializeImpl or Initialize and
 * inspects parents, sibling order, active flags, the section list and log lines. Repeated
 * initialization and inactive layouts are exercised because the patches have to undo or avoid
 * their earlier work.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NightmareClan.Tests;

[Collection("Plugin")]
public class CompendiumPatchTests
{
    /// <summary>
    /// Instance fields give every test fresh clan data, and the Nightmare clan is recognized by its
    /// name.
    /// </summary>
    private readonly ClassData _a = Clan("ClassHellhorned"), _b = Clan("ClassAwoken"), _night = Clan("ClassNightmare");

    public CompendiumPatchTests(PluginFixture fixture)
    {
    }

    private static ClassData Clan(string name) => new() { name = name, titleKey = name + "_TitleKey" };

    /// <summary>
    /// With a null parent the object stays a root; otherwise false keeps its local layout under the
    /// parent.
    /// </summary>
    private static T Ui<T>(string name, Component parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>();
    }

    // A clan button as the game lays it out: a ClanOptionUI with its ClanOptionButton below it.
    private static ClanOptionUI Option(LayoutGroup column, ClassData clan)
    {
        var item = Ui<ClanOptionUI>("ClanOption_" + clan.name, column);
        Ui<ClanOptionButton>("Button", item).ClassData = clan;
        return item;
    }

    // A checklist block: main and crew victory layouts, each with its victory items.
    private static ClanChecklistSection Block(LayoutGroup layout, ClassData clan)
    {
        var block = Ui<ClanChecklistSection>("ClanChecklistSection(Clone)", layout);
        block.classData = clan;
        block.subclanVictoryLayout = Ui<GridLayoutGroup>("SubclanVictoryLayout", block);
        block.subclanVictoryLayoutCrew = Ui<GridLayoutGroup>("SubclanVictoryLayoutCrew", block);
        // The main layout is listed twice, so each block carries two main victory items and one
        // crew item, three in total.
        foreach (var victories in new LayoutGroup[] { block.subclanVictoryLayout, block.subclanVictoryLayout, block.subclanVictoryLayoutCrew })
        {
            Ui<SubclanVictoryItem>("SubclanVictoryItem", victories).data = new SubclanVictoryData { subClassData = clan };
        }
        return block;
    }

    private CompendiumSectionChampUpgrades ChampSection(out ClanOptionUI nightmare)
    {
        var section = Ui<CompendiumSectionChampUpgrades>("ChampUpgrades", null);
        section.classesOptionRoot = Ui<LayoutGroup>("ClassesOptionRoot", section);
        section.crewClassesOptionRoot = Ui<LayoutGroup>("CrewClassesOptionRoot", section);
        Option(section.classesOptionRoot, _a);
        // The Nightmare button starts inactive between the two other clans in the main column,
        // while the crew column starts with one button.
        nightmare = Option(section.classesOptionRoot, _night);
        nightmare.gameObject.SetActive(false);
        Option(section.classesOptionRoot, _b);
        Option(section.crewClassesOptionRoot, Clan("ClassCrewOnly"));
        return section;
    }

    private DlcChecklistPage DlcPage(bool allActive, bool startingActive)
    {
        var page = Ui<DlcChecklistPage>("DlcChecklistPage", null);
        page.clanSectionsLayoutAllDlcClans = Ui<GridLayoutGroup>("ClanSectionsLayoutAllDlcClans", page);
        page.clanSectionsLayoutStartingDlcClans = Ui<GridLayoutGroup>("ClanSectionsLayoutStartingDlcClans", page);
        page.clanChecklistSections.Add(Block(page.clanSectionsLayoutAllDlcClans, _a));
        page.clanChecklistSections.Add(Block(page.clanSectionsLayoutAllDlcClans, _b));
        page.clanSectionsLayoutAllDlcClans.gameObject.SetActive(allActive);
        page.clanSectionsLayoutStartingDlcClans.gameObject.SetActive(startingActive);
        return page;
    }

    private SaveManager Save(bool withNightmare)
    {
        var save = new SaveManager();
        save.balanceData.classDatas.AddRange(withNightmare ? new[] { _a, _night, _b } : new[] { _a, _b });
        return save;
    }

    /// <summary>
    /// Clones are recognized by their name; passing true to GetComponentsInChildren also counts
    /// inactive ones.
    /// </summary>
    private static ClanChecklistSection[] Clones(DlcChecklistPage page) =>
        page.GetComponentsInChildren<ClanChecklistSection>(true).Where(s => s.name == "ClanChecklistSection_Nightmare").ToArray();

    [Fact]
    public void ChampUpgrades_InitializeImpl_MovesNightmareButtonToEndOfCrewColumn()
    {
        var section = ChampSection(out var nightmare);

        section.InitializeImpl();

        var crew = section.crewClassesOptionRoot.transform;
        // The crew column now holds its own button plus the Nightmare button as the last child,
        // active, and the main column is down to two.
        Assert.Equal(2, crew.childCount);
        Assert.Same(nightmare.transform, crew.GetChild(1));
        Assert.True(nightmare.gameObject.activeSelf);
        Assert.Equal(2, section.classesOptionRoot.transform.childCount);
    }

    [Fact]
    public void ChampUpgrades_EachInitializeRestoresButtonFirst_AndInactiveCrewColumnKeepsItLeft()
    {
        var section = ChampSection(out var nightmare);
        section.InitializeImpl();

        int mark = PluginFixture.Log.Mark();
        section.InitializeImpl();
        string log = PluginFixture.Log.Since(mark);
        // The restore-to-main-column log line has to come before the move-to-crew-column line,
        // showing each call first undoes the previous move.
        int restored = log.IndexOf("梦魇氏族按钮 → ClassesOptionRoot（进入前复原）");
        Assert.True(restored >= 0, log);
        Assert.True(log.IndexOf("梦魇氏族按钮 → CrewClassesOptionRoot（改到第二列）", restored) > restored, log);
        Assert.Same(section.crewClassesOptionRoot.transform, nightmare.transform.parent);

        section.crewClassesOptionRoot.gameObject.SetActive(false);
        section.InitializeImpl();
        // With the crew column inactive, the button stays in the main column, which is back to
        // three children.
        Assert.Same(section.classesOptionRoot.transform, nightmare.transform.parent);
        Assert.Equal(3, section.classesOptionRoot.transform.childCount);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StandardPage_Initialize_HidesNightmareBlockOfTheActiveLayoutOnly(bool startingActive)
    {
        var page = Ui<StandardChecklistPage>("StandardChecklistPage", null);
        var starting = page.clanSectionsLayoutStartingClans = Ui<GridLayoutGroup>("ClanSectionsLayoutStartingClans", page);
        var all = page.clanSectionsLayoutAllClans = Ui<GridLayoutGroup>("ClanSectionsLayoutAllClans", page);
        var (on, off) = startingActive ? (starting, all) : (all, starting);
        off.gameObject.SetActive(false);
        var others = new[] { Block(on, _a), Block(on, _b) };
        var shown = Block(on, _night);
        // One Nightmare block is nested in another block's victory layout and one sits in the
        // inactive layout; both must stay active.
        var nested = Block(others[0].subclanVictoryLayout, _night);
        var inactiveLayouts = Block(off, _night);

        page.Initialize(Save(true));

        // Only the Nightmare block placed directly in the active layout is hidden.
        Assert.False(shown.gameObject.activeSelf);
        Assert.All(others.Append(nested).Append(inactiveLayouts), b => Assert.True(b.gameObject.activeSelf));
    }

    [Fact]
    public void DlcPage_Initialize_AddsOneNightmareBlockClonedFromFirstRegisteredBlock()
    {
        var page = DlcPage(allActive: true, startingActive: false);
        var template = page.clanChecklistSections[0];

        page.Initialize(Save(true));

        var clone = Assert.Single(Clones(page));
        Assert.True(clone.gameObject.activeSelf);
        Assert.Same(page.clanSectionsLayoutAllDlcClans.transform, clone.transform.parent);
        Assert.Same(_night, clone.classData);
        // The clone keeps a single victory item under its main layout, while the template keeps
        // all three.
        Assert.Single(clone.GetComponentsInChildren<SubclanVictoryItem>(true));
        Assert.Same(clone.subclanVictoryLayout.transform, clone.GetComponentInChildren<SubclanVictoryItem>(true).transform.parent);
        // The clone is appended after the registered blocks, and the template keeps its own clan.
        Assert.Equal(new[] { template, page.clanChecklistSections[1], clone }, page.clanChecklistSections);
        Assert.Same(_a, template.classData);
        Assert.Equal(3, template.GetComponentsInChildren<SubclanVictoryItem>(true).Length);
    }

    [Fact]
    public void DlcPage_NeverShowsTwoNightmareBlocks()
    {
        var page = DlcPage(allActive: true, startingActive: false);
        page.Initialize(Save(true));
        page.clanSectionsLayoutAllDlcClans.gameObject.SetActive(false);
        page.clanSectionsLayoutStartingDlcClans.gameObject.SetActive(true);
        page.Initialize(Save(true));
        // After switching the active layout and initializing again, exactly one clone remains, now
        // under the starting layout.
        Assert.Same(page.clanSectionsLayoutStartingDlcClans.transform, Assert.Single(Clones(page)).transform.parent);
        Assert.Equal(3, page.clanChecklistSections.Count);
        // Unity's overloaded null check also treats destroyed objects as null, so this shows no
        // destroyed clone's entry is left in the list.
        Assert.All(page.clanChecklistSections, s => Assert.True(s != null));

        var shown = DlcPage(allActive: true, startingActive: false);
        Block(shown.clanSectionsLayoutAllDlcClans, _night);
        // A Nightmare block already present in the active layout means no clone is made and the
        // list stays at two.
        shown.Initialize(Save(true));
        Assert.Empty(Clones(shown));
        Assert.Equal(2, shown.clanChecklistSections.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DlcPage_WithNoLayoutActive_EnablesStartingLayoutOnlyWhenNightmareExists(bool withNightmare)
    {
        var page = DlcPage(allActive: false, startingActive: false);

        // With both layouts off, the starting layout is turned on and given a clone only when the
        // save's class data includes the Nightmare clan.
        page.Initialize(Save(withNightmare));

        Assert.Equal(withNightmare, page.clanSectionsLayoutStartingDlcClans.gameObject.activeSelf);
        Assert.False(page.clanSectionsLayoutAllDlcClans.gameObject.activeSelf);
        Assert.Equal(withNightmare ? 1 : 0, Clones(page).Length);
        if (withNightmare) Assert.Same(page.clanSectionsLayoutStartingDlcClans.transform, Clones(page)[0].transform.parent);
    }
}
