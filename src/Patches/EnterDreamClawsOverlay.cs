/*
 * Draws eight claw sprites on a top-most screen-space canvas; they slide in from the four screen
 * edges and pull back again. The static Show, Hide and Play only set targets on one instance,
 * which is created on first use and survives scene loads. Each Update eases a shared reach value
 * toward the target, offsets it by each claw's own delay, and then places, sizes, tilts and fades
 * every claw from the result. Play also starts a short lunge that pushes the claws deeper and then
 * decays. Once reach, target and lunge have all settled at zero, the instance sleeps and skips
 * Update until Show or Play wakes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches;

public sealed class EnterDreamClawsOverlay : MonoBehaviour
{
    private enum Edge { Left, Right, Top, Bottom }

    /// <summary>
    /// Holds one claw's layout, set once in Awake. Along is a 0..1 position along its edge, Size is
    /// a fraction of screen height, Depth is a fraction of the claw's own size, Delay is a 0..1
    /// start point within the shared reach, and Tilt is extra rotation in degrees.
    /// </summary>
    private sealed class Claw
    {
        internal Edge Side;
        internal float Along;
        internal float Size;
        internal float Depth;
        internal float Delay;
        internal float Tilt;
        internal bool Mirror;
        internal RawImage Img;
        internal RectTransform Rect;
    }

    private const string ClawAFile = "FX_DreamClawA.png";
    private const string ClawBFile = "FX_DreamClawB.png";
    /// <summary>
    /// The very high sort order draws this canvas above canvases with lower sorting orders.
    /// </summary>
    private const int CanvasOrder = 32000;

    private static EnterDreamClawsOverlay _inst;
    private Canvas _canvas;

    /// <summary>
    /// Awake fills all eight slots through Init, and Update reads every slot each frame.
    /// </summary>
    private readonly Claw[] _claws = new Claw[8];

    /// <summary>
    /// Shared 0..1 progress that Update moves toward _target at 2.4 per second, so a full reach or
    /// retreat takes about 0.42 s.
    /// </summary>
    private float _reach;
    private float _target;
    /// <summary>
    /// Extra depth factor from Play, falling from 1 to 0. Update overwrites this initial value on
    /// its first frame.
    /// </summary>
    private float _lunge = 1f;
    private const float LungeSpan = 0.30f;
    /// <summary>
    /// Counts down from LungeSpan after Play. While it is positive, _lunge equals the fraction of
    /// the span still left.
    /// </summary>
    private float _lungeTimer;
    /// <summary>
    /// Update sets this once reach, target and lunge are all spent. Show and Play clear it so
    /// Update runs again.
    /// </summary>
    private bool _asleep;

    private static Texture2D _texA;
    private static Texture2D _texB;
    /// <summary>
    /// The textures are static and loaded once for all instances. The flag is set before loading,
    /// so a failed load is not retried.
    /// </summary>
    private static bool _texLoaded;

    /// <summary>
    /// Width-over-height ratio used for every claw. This default remains only when texture A is
    /// missing or has zero height.
    /// </summary>
    private float _aspect = 0.7592593f;

    /// <summary>
    /// Raises the target so the claws slide in, creating the overlay on first use and waking it
    /// from sleep. Exceptions are logged instead of reaching the caller.
    /// </summary>
    internal static void Show()
    {
        try
        {
            var overlay = Ensure();
            if (overlay == null) return;
            overlay._target = 1f;
            overlay._asleep = false;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[Claws] Show 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Only lowers the target. With no instance yet there is nothing to retract, so none is
    /// created.
    /// </summary>
    internal static void Hide()
    {
        try
        {
            if (_inst != null) _inst._target = 0f;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[Claws] Hide 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Works like Show and also restarts the lunge. _lunge jumps to 1 and the timer to LungeSpan,
    /// so the claws reach up to 0.115 of their size deeper and ease back over 0.30 s.
    /// </summary>
    internal static void Play()
    {
        try
        {
            var overlay = Ensure();
            if (overlay == null) return;
            overlay._target = 1f;
            overlay._lungeTimer = LungeSpan;
            overlay._lunge = 1f;
            overlay._asleep = false;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[Claws] Play 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// AddComponent runs Awake at once, and Awake already sets _inst. Unity's null check also
    /// counts a destroyed instance as missing, so a new one is built in that case.
    /// </summary>
    private static EnterDreamClawsOverlay Ensure()
    {
        if (_inst != null) return _inst;
        var go = new GameObject("NDreamClawsVfx");
        Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<EnterDreamClawsOverlay>();
        return _inst;
    }

    private void Awake()
    {
        _inst = this;

        var canvasGo = new GameObject(
            "Canvas",
            typeof(RectTransform),
            typeof(Canvas));
        canvasGo.transform.SetParent(transform, false);
        _canvas = canvasGo.GetComponent<Canvas>();
        // The canvas has no scaler, so the anchored positions set in Update are in screen pixels.
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = CanvasOrder;

        LoadTextures();

        // The aspect comes from texture A even for claws that are drawn with texture B.
        if (_texA != null && _texA.height > 0)
        {
            _aspect = (float)_texA.width / _texA.height;
        }

        // Two claws per edge, each edge pairing one mirrored claw with one unmirrored claw. Delays
        // from 0 to 0.34 stagger when each claw starts to move.
        Init(0, Edge.Left, 0.315f, 0.62f, 0.255f, 0f, -5f, false);
        Init(1, Edge.Left, 0.76f, 0.46f, 0.215f, 0.26f, 4f, true);
        Init(2, Edge.Right, 0.295f, 0.58f, 0.25f, 0.12f, 5f, true);
        Init(3, Edge.Right, 0.72f, 0.45f, 0.21f, 0.34f, -4f, false);
        Init(4, Edge.Top, 0.28f, 0.52f, 0.235f, 0.06f, -3f, false);
        Init(5, Edge.Top, 0.715f, 0.43f, 0.20f, 0.30f, 3f, true);
        Init(6, Edge.Bottom, 0.125f, 0.40f, 0.185f, 0.18f, 6f, true);
        Init(7, Edge.Bottom, 0.875f, 0.40f, 0.185f, 0.22f, -6f, false);
    }

    private void Init(
        int index,
        Edge side,
        float along,
        float size,
        float depth,
        float delay,
        float tilt,
        bool mirror)
    {
        // Mirrored claws prefer texture B and the others prefer A, and each falls back to
        // whichever texture loaded. If neither loaded, the image has no texture.
        var tex = mirror && _texB != null ? _texB : (_texA != null ? _texA : _texB);
        var claw = new Claw
        {
            Side = side,
            Along = along,
            Size = size,
            Depth = depth,
            Delay = delay,
            Tilt = tilt,
            Mirror = mirror,
        };

        var go = new GameObject(
            "Claw" + index,
            typeof(RectTransform),
            typeof(RawImage));
        go.transform.SetParent(_canvas.transform, false);

        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Placeholder size only; Update replaces it every frame using screen height and _aspect.
        rect.sizeDelta = new Vector2(100f, 130f);

        var img = go.GetComponent<RawImage>();
        img.texture = tex;
        img.raycastTarget = false;
        // Starts fully transparent, so nothing shows before the first Update positions the claw.
        img.color = new Color(1f, 1f, 1f, 0f);
        if (mirror)
        {
            // A negative UV width flips the texture horizontally.
            img.uvRect = new Rect(1f, 0f, -1f, 1f);
        }

        claw.Img = img;
        claw.Rect = rect;
        _claws[index] = claw;
    }

    private void Update()
    {
        try
        {
            if (_asleep) return;

            // Unscaled time keeps the animation running when the game's time scale is changed or
            // set to zero.
            float dt = Time.unscaledDeltaTime;
            float t = Time.unscaledTime;

            _reach = Mathf.MoveTowards(_reach, _target, dt * 2.4f);
            if (_lungeTimer > 0f)
            {
                _lungeTimer -= dt;
                _lunge = Mathf.Clamp01(_lungeTimer / LungeSpan);
            }
            else
            {
                _lunge = 0f;
            }

            float w = Screen.width;
            float h = Screen.height;

            for (int i = 0; i < _claws.Length; i++)
            {
                var c = _claws[i];
                if (c.Img == null || c.Rect == null) continue;

                // A claw's Delay marks where it starts within the shared reach, and the rest of
                // the range is stretched to 0..1. For example, Delay 0.26 at reach 0.5 gives local
                // (0.5 - 0.26) / 0.74 ≈ 0.32. The floor on span prevents division by zero.
                float span = Mathf.Max(1f - c.Delay, 0.001f);
                float local = Mathf.Clamp01((_reach - c.Delay) / span);

                float u = local - 1f;
                // The eased value is 0 at local 0 and 1 at local 1, following a cubic ease-out
                // curve.
                float eased = 1f + 2.70158f * u * u * u + 1.70158f * u * u;

                float size = h * c.Size;
                float endDepth = c.Depth + 0.115f * _lunge;
                // Mathf.Lerp clamps its factor to 0..1, so the claw moves from 0.62 of its size
                // behind the edge to endDepth. For example, claw 0 at 1080 px height at the start
                // of a lunge has size 669.6 and endDepth 0.37, about 248 px inward.
                float penetration = Mathf.Lerp(-0.62f, endDepth, eased) * size;

                // Adds a small sideways wobble of at most 2.5 units from two sines with a per-claw
                // phase. Multiplying by local makes the wobble vanish as the claw retracts.
                float jx = Mathf.Sin(t * 0.75f + i * 2.1f) * 1.6f
                         + Mathf.Sin(t * 1.31f + i * 1.3f) * 0.9f;
                jx *= local;

                Vector2 pos;
                float rot;
                // Positions are offsets from the screen centre. Each claw sits on its edge, moved
                // inward by penetration and along the edge by Along, and is rotated to point into
                // the screen.
                switch (c.Side)
                {
                    case Edge.Left:
                        pos = new Vector2(-w * 0.5f + penetration + jx,
                            (c.Along - 0.5f) * h);
                        rot = -90f;
                        break;
                    case Edge.Right:
                        pos = new Vector2(w * 0.5f - penetration - jx,
                            (c.Along - 0.5f) * h);
                        rot = 90f;
                        break;
                    case Edge.Top:
                        pos = new Vector2((c.Along - 0.5f) * w + jx,
                            h * 0.5f - penetration);
                        rot = 180f;
                        break;
                    default:
                        pos = new Vector2((c.Along - 0.5f) * w + jx,
                            -h * 0.5f + penetration);
                        rot = 0f;
                        break;
                }

                c.Rect.anchoredPosition = pos;
                c.Rect.sizeDelta = new Vector2(size * _aspect, size);
                // A claw that is not fully out carries up to 8 extra degrees of twist, which
                // straightens as local reaches 1.
                c.Rect.localRotation = Quaternion.Euler(
                    0f,
                    0f,
                    rot + c.Tilt + 8f * (1f - local));

                // Opacity is full once local passes about 0.59, and the final alpha is capped at
                // 0.97.
                float alpha = Mathf.Clamp01(local * 1.7f);
                c.Img.color = new Color(1f, 1f, 1f, alpha * 0.97f);
                // Near-transparent images are disabled so they are not drawn.
                c.Img.enabled = alpha > 0.004f;
            }

            // Sleeps only when fully retracted, with no show requested and no lunge left. Right
            // after Show, reach can still be 0 while target is 1, which keeps the overlay awake.
            _asleep = _reach <= 0f && _target <= 0f && _lungeTimer <= 0f;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[Claws] Update 出错: {ex.Message}");
        }
    }

    private static void LoadTextures()
    {
        if (_texLoaded) return;
        _texLoaded = true;
        _texA = Common.FxTexture.Load(ClawAFile, "NDreamClawA", "[Claws]", repeat: false);
        _texB = Common.FxTexture.Load(ClawBFile, "NDreamClawB", "[Claws]", repeat: false);
        int got = (_texA != null ? 1 : 0) + (_texB != null ? 1 : 0);
        Plugin.Logger.LogInfo($"[Claws] 贴图加载 {got}/2");
    }
}
