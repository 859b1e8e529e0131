/*
 * Drives the card-art decorator and the on-screen card overlays through a simulated engine loop
 * and checks what ends up on screen. Art builds a card-art object shaped the way the framework
 * builds one, Setup runs a fresh decorator over it, and Frames advances EngineLoop so that
 * animators and fades make progress. The overlay tests focus, select or play cards by id through
 * CommonSelectionBehavior and CardManager. They then look up the overlay component of a given type
 * through Resources and read the RawImage alpha, enabled state, position and rotation of named
 * children. Find requires exactly one live instance of the overlay type it is asked for.
 */
using System;
using System.Linq;
using NightmareClan.Plugin.Patches;
using TrainworksReloaded.Base.Prefab;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NightmareClan.Tests;

/// <summary>
/// Being in the Plugin collection makes xUnit share one PluginFixture across these tests and keeps
/// them from running in parallel with the other tests of that collection.
/// </summary>
[Collection("Plugin")]
public class CardArtAndOverlayTests
{
    /// <summary>
    /// The decorator acts on this prefix; the theory below shows that art named for another clan
    /// gets no layers at all.
    /// </summary>
    private const string Prefix = "CardArt_TorsaLor.NightmareClan_";

    /// <summary>
    /// Taking the fixture makes xUnit build the shared PluginFixture before any test here runs; the
    /// body needs nothing from it.
    /// </summary>
    public CardArtAndOverlayTests(PluginFixture fixture)
    {
    }

    // The framework's definition of a built card-art object.
    private sealed class Definition : IDefinition<GameObject>
    {
        public GameObject Data { get; init; }
    }

    // A card-art object as the framework builds it: a root with a CardSprite child holding an Image.
    private static GameObject Art(string name, bool preserveAspect = true)
    {
        var root = new GameObject(name, typeof(RectTransform));
        var sprite = new GameObject("CardSprite", typeof(RectTransform), typeof(Image));
        // Passing false keeps the child's local layout instead of preserving its world position
        // under the new parent.
        sprite.transform.SetParent(root.transform, false);
        // The first test depends on this flag: art with preserveAspect off must get no backing.
        sprite.GetComponent<Image>().preserveAspect = preserveAspect;
        return root;
    }

    /// <summary>
    /// Each call uses a new decorator, so the once-only behaviour checked below has to rest on what
    /// is already on the object, not on state kept inside a decorator.
    /// </summary>
    private static void Setup(GameObject art) => new GameObjectCardArtDecorator().Setup(new Definition { Data = art });

    /// <summary>
    /// Steps the loop about seconds / DefaultStep times; the floating-point accumulation in t can
    /// add one extra step.
    /// </summary>
    private static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += EngineLoop.DefaultStep) EngineLoop.Step();
    }

    private static Transform Find<T>(params string[] path) where T : Component
    {
        // FindObjectsOfTypeAll also returns inactive objects, and Single throws when there are
        // zero or several instances. Transform.Find returns null for a missing name, so a wrong
        // path fails with a null reference on the next hop.
        Transform t = Resources.FindObjectsOfTypeAll<T>().Single().transform;
        foreach (string n in path) t = t.Find(n);
        return t;
    }

    private static RawImage Img<T>(params string[] path) where T : Component => Find<T>(path).GetComponent<RawImage>();

    /// <summary>
    /// Name and id both get the given string, so code keyed on either one sees the same value.
    /// </summary>
    private static CardState Card(string id) => new(new CardData { name = id, id = id });

    private static CardState InHand(CardManager cards, string id)
    {
        CardState card = Card(id);
        // Plays only succeed for cards that are in the hand pile; the played-card test shows a
        // card outside the hand being refused.
        cards.piles[CardPile.Hand].Add(card);
        return card;
    }

    [Fact]
    public void Setup_PutsOneBlackNonRaycastBackingBehindAspectKeptArt()
    {
        GameObject art = Art(Prefix + "ArtCardDreamMachine");
        Setup(art);
        // A second Setup on the same object must not add a second backing.
        Setup(art);

        // The backing is expected as child 0, so it draws before, and therefore behind, the
        // CardSprite sibling.
        var backing = (RectTransform)art.transform.GetChild(0);
        Image img = backing.GetComponent<Image>();
        Assert.Equal("CardArtBacking", backing.name);
        Assert.Single(art.transform.Cast<Transform>(), c => c.name == "CardArtBacking");
        Assert.Equal(Color.black, img.color);
        Assert.False(img.raycastTarget);
        // Anchors spanning 0 to 1 with zero offsets stretch the backing over the whole root.
        Assert.Equal((Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero),
            (backing.anchorMin, backing.anchorMax, backing.offsetMin, backing.offsetMax));

        GameObject plain = Art(Prefix + "ArtCardDreamMachine", preserveAspect: false);
        Setup(plain);
        Assert.Null(plain.transform.Find("CardArtBacking"));
    }

    [Fact]
    public void Setup_AddsTheKindsLayersOnceAndFramesMoveThem()
    {
        GameObject heart = Art(Prefix + "ArtCardDreamMachine");
        GameObject chain = Art(Prefix + "ArtCardChain");
        Setup(heart);
        Setup(chain);
        // Running the heart art twice checks that its two layers and its single animator are added
        // only once.
        Setup(heart);

        Transform sprite = heart.transform.Find("CardSprite");
        Assert.Equal(new[] { "NFx_Heartbeat_0", "NFx_Heartbeat_1" }, sprite.Cast<Transform>().Select(c => c.name));
        Assert.All(sprite.GetComponentsInChildren<RawImage>(true), r => Assert.Equal(("NFxGlow", 4), (r.texture.name, r.texture.width)));
        Assert.Single(sprite.GetComponentsInChildren<CardFxAnimator>(true));
        Assert.Equal(new[] { "NFx_Tremor_0", "NFx_Tremor_1" }, chain.transform.Find("CardSprite").Cast<Transform>().Select(c => c.name));

        // Captures alpha, uv x and anchored position for each RawImage in hierarchy order, so the
        // four rows line up as Heartbeat_0, Heartbeat_1, Tremor_0, Tremor_1.
        static (float a, float u, Vector2 p)[] Snap(GameObject art) => art.GetComponentsInChildren<RawImage>(true)
            .Select(r => (r.color.a, r.uvRect.x, r.rectTransform.anchoredPosition)).ToArray();
        var before = Snap(heart).Concat(Snap(chain)).ToArray();
        Frames(0.25f);
        var after = Snap(heart).Concat(Snap(chain)).ToArray();

        // Heartbeat only pulses; Tremor's fog flows and shakes, its glow pulses and shakes.
        var moved = before.Zip(after, (b, a) => (b.a != a.a, b.u != a.u, b.p.x != a.p.x || b.p.y != a.p.y));
        // Each tuple reads (alpha changed, uv x changed, position changed); Tremor_0 is the
        // flowing fog and Tremor_1 the glow.
        Assert.Equal(new[] { (true, false, false), (true, false, false), (false, true, true), (true, false, true) }, moved);
    }

    [Theory]
    [InlineData(Prefix + "ArtCardNewDream", "NFx_Glitter_0")]   // unlisted; its hash is negative and picks Glitter
    [InlineData("CardArt_OtherClan_ArtCardChain", null)]
    public void Setup_PicksAKindByHashForUnlistedIdsAndSkipsOtherArt(string name, string firstLayer)
    {
        GameObject art = Art(name);
        Setup(art);

        Transform sprite = art.transform.Find("CardSprite");
        // With no layers added, the first child name compares as null against the skipped-art row.
        Assert.Equal(firstLayer, sprite.childCount > 0 ? sprite.GetChild(0).name : null);
        // The animator is attached exactly when layers were added.
        Assert.Equal(firstLayer != null, sprite.GetComponent<CardFxAnimator>() != null);
    }

    [Fact]
    public void DevilCardFocus_FadesTheVeilInAndUnfocusOutUnlessSelected()
    {
        var sel = new CommonSelectionBehavior();
        var other = new CommonSelectionBehavior();
        Frames(2f);

        sel.FocusCardInternal(Card("SpellDevilVoice"));
        Frames(0.1f);
        RawImage veil = Img<EnterDreamOverlay>("Canvas", "Veil"), mist = Img<EnterDreamOverlay>("Canvas", "Mist");
        float early = veil.color.a;
        Frames(0.5f);
        // The early alpha is above 0.01 but no more than half the alpha half a second later, which
        // shows a gradual fade-in rather than a jump.
        Assert.InRange(early, 0.01f, veil.color.a / 2f);
        Assert.True(veil.enabled && mist.enabled && mist.color.a > 0.2f);

        // The unfocus comes from a different behaviour instance than the one that focused, yet it
        // still clears the veil.
        other.UnFocusCardInternal();
        Frames(1f);
        // Both alphas must reach zero and both images must be disabled, not merely made
        // transparent.
        Assert.Equal((0f, 0f, false, false), (veil.color.a, mist.color.a, veil.enabled, mist.enabled));

        // Selecting the focused card raises it again; losing focus while selected keeps it.
        sel.SelectCardInternal();
        sel.UnFocusCardInternal();
        Frames(1f);
        Assert.True(veil.color.a > 0.5f);

        other.UnFocusCardInternal();
        Frames(1f);
    }

    [Fact]
    public void DevilCardPlayed_ShowsTheFaceThroughItsSmileOnlyWhenThePlaySucceeds()
    {
        var cards = new CardManager(new CombatManager(), null);
        Frames(2f);

        Assert.True(cards.PlayAnyCard(InHand(cards, "SpellDevilVoice"), 0));
        Frames(0.3f);
        RawImage face = Img<EnterDreamOverlay>("Canvas", "Face"), veil = Img<EnterDreamOverlay>("Canvas", "Veil");
        // At 0.3 s after a successful play, the face is shown almost opaque over a partly raised
        // veil.
        Assert.True(face.enabled && face.color.a > 0.8f && veil.color.a > 0.3f);
        Frames(2f);
        // Two seconds later everything has faded out and the face is disabled.
        Assert.Equal((false, 0f, 0f), (face.enabled, face.color.a, veil.color.a));

        // The same card id played from outside the hand is refused and shows nothing, and a
        // successful play of a different card leaves the face hidden.
        Assert.False(cards.PlayAnyCard(Card("SpellDevilVoice"), 0));
        Assert.True(cards.PlayAnyCard(InHand(cards, "SpellGhostKill"), 0));
        Frames(0.3f);
        Assert.Equal((false, 0f), (face.enabled, veil.color.a));
    }

    [Fact]
    public void GhostHauntFocus_ReachesTheClawsInAPlayLungesThemAndUnfocusRetracts()
    {
        var sel = new CommonSelectionBehavior();
        var cards = new CardManager(new CombatManager(), null);
        Frames(2f);

        sel.FocusCardInternal(Card("SpellGhostHaunt"));
        EngineLoop.Step();
        // The eight claws are looked up by name under the claws overlay's canvas.
        RawImage[] claws = Enumerable.Range(0, 8).Select(i => Img<EnterDreamClawsOverlay>("Canvas", "Claw" + i)).ToArray();
        // Distance of each claw from the screen centre.
        float[] Dist() => claws.Select(c => MathF.Sqrt(c.rectTransform.anchoredPosition.x * c.rectTransform.anchoredPosition.x
            + c.rectTransform.anchoredPosition.y * c.rectTransform.anchoredPosition.y)).ToArray();
        float[] start = Dist();
        Frames(1f);
        float[] rest = Dist();
        // After a second of focus, every claw sits more than 100 units nearer the centre than on
        // the first frame, enabled and nearly opaque.
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(rest[i] < start[i] - 100f && claws[i].enabled && claws[i].color.a > 0.9f));

        Assert.True(cards.PlayAnyCard(InHand(cards, "SpellGhostHaunt"), 0));
        // A single step right after the play captures the claws at the start of their lunge.
        EngineLoop.Step();
        float[] lunge = Dist();
        Frames(0.35f);
        float[] after = Dist();
        // The lunge brings each claw more than 20 units nearer than its resting distance, and
        // within 0.35 s it is back within 6 units of rest.
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(lunge[i] < rest[i] - 20f && Math.Abs(after[i] - rest[i]) < 6f));

        sel.UnFocusCardInternal();
        Frames(1f);
        float[] back = Dist();
        // Unfocusing pulls every claw beyond its resting distance by more than 100 units and
        // disables it.
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(back[i] > rest[i] + 100f && !claws[i].enabled));
    }

    [Fact]
    public void DreamMachineFocus_TurnsTheGearRingAndAPlayRunsTheClockOnce()
    {
        var sel = new CommonSelectionBehavior();
        var cards = new CardManager(new CombatManager(), null);
        Frames(2f);

        sel.FocusCardInternal(Card("UnitDreamMachine"));
        Frames(0.1f);
        RawImage[] gears = Enumerable.Range(0, 12).Select(i => Img<DreamMachineOverlay>("Canvas", "Gears", "Gear" + i)).ToArray();
        var early = gears.Select(g => (g.color.a, g.transform.localRotation)).ToArray();
        Frames(0.9f);
        // At 0.1 s every gear is still faint (alpha under 0.25); by 1 s each one is above 0.5 and
        // has rotated.
        Assert.All(Enumerable.Range(0, 12), i => Assert.True(gears[i].enabled && gears[i].color.a > 0.5f
            && early[i].a < 0.25f && !early[i].localRotation.Equals(gears[i].transform.localRotation)));

        sel.UnFocusCardInternal();
        Frames(1f);
        Assert.All(gears, g => Assert.Equal((false, 0f), (g.enabled, g.color.a)));

        // Transform.Find also reaches inactive children, so the clock can be located before any
        // play has shown it.
        Transform clock = Find<DreamMachineOverlay>("Canvas", "Clock");
        Assert.True(cards.PlayAnyCard(InHand(cards, "UnitDreamMachine"), 0));
        Frames(0.5f);
        Assert.True(clock.gameObject.activeSelf);
        // Half a second after the play, the clock is active and its minute hand has left the
        // identity rotation.
        Assert.NotEqual(Quaternion.identity, clock.Find("HandMin").localRotation);

        // A second play within 0.9 s leaves the running clock alone (a restart resets the hands).
        Assert.True(cards.PlayAnyCard(InHand(cards, "UnitDreamMachine"), 0));
        EngineLoop.Step();
        Assert.NotEqual(Quaternion.identity, clock.Find("HandHour").localRotation);
        Frames(2.5f);
        // Three seconds after the first play, the clock has switched itself off.
        Assert.False(clock.gameObject.activeSelf);
    }
}
