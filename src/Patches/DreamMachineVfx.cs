/*
 * Shows a screen-space overlay of spinning gear images while a card from a fixed set of three card
 * ids is focused or selected, and plays a short clock animation when such a card is played
 * successfully. Harmony postfixes on the selection behaviour's focus, unfocus and select methods
 * and on CardManager.PlayAnyCard call the overlay's static entry points, which lazily create one
 * persistent GameObject holding the canvas. Each frame, Update moves the ring's alpha toward a
 * target value, while the clock runs as a coroutine whose hold window delays hide requests. Update
 * stops working once the ring has fully faded with no pending hide and no clock running, and
 * ShowRing or PlayClock wakes it again.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using NightmareClan.Plugin.Common;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches
{
    /// <summary>梦幻机械系列的 UI 叠加层：悬停/锁定时屏幕四周浮现旋转齿轮，出牌时播放一段齿轮时钟动画。</summary>
    public sealed class DreamMachineOverlay : MonoBehaviour
    {
        /// <summary>
        /// Texture file names passed to FxTexture.Load; an element whose texture fails to load is
        /// simply not built.
        /// </summary>
        private const string GearAFile   = "FX_DreamMachineGearA.png";
        private const string GearBFile   = "FX_DreamMachineGearB.png";
        private const string DialFile    = "FX_DreamMachineDial.png";
        private const string PlateFile   = "FX_DreamMachinePlate.png";
        private const string HourFile    = "FX_DreamMachineHandHour.png";
        private const string MinFile     = "FX_DreamMachineHandMin.png";
        /// <summary>
        /// A high sorting order, so this canvas draws above screen-space overlay canvases with a
        /// lower sortingOrder.
        /// </summary>
        private const int CanvasOrder    = 32000;

        /// <summary>
        /// The single live overlay, set in Awake and returned by Ensure.
        /// </summary>
        private static DreamMachineOverlay _inst;

        private RectTransform _ringRoot, _clockRoot;
        private RawImage _plate, _dial;
        private RectTransform _handHour, _handMin;
        /// <summary>
        /// _ring holds the screen-edge gears that Layout rebuilds, _dialGears holds the clock gears
        /// that Layout resizes, and _clockItems holds every clock element so SetClockAlpha can fade
        /// them together.
        /// </summary>
        private readonly List<Spin> _ring = new List<Spin>(), _dialGears = new List<Spin>(), _clockItems = new List<Spin>();
        /// <summary>
        /// _ringAlpha moves toward _ringTarget (0 or 1); _holdUntil is an unscaled time before
        /// which HideRing only sets _pendingHide.
        /// </summary>
        private float _ringAlpha, _ringTarget, _holdUntil;
        private bool _pendingHide;
        private Coroutine _clockRoutine;
        /// <summary>
        /// Starts at -10 so that the first PlayClock call passes the 0.9-second debounce.
        /// </summary>
        private float _lastClockAt = -10f;
        /// <summary>
        /// Last screen size seen; Update reruns Layout when the size changes.
        /// </summary>
        private int _lastW, _lastH;
        /// <summary>
        /// When true, Update returns at once and does nothing.
        /// </summary>
        private bool _asleep;

        /// <summary>
        /// Columns are u and v as fractions of screen width and height from the centre, size as a
        /// fraction of screen height, spin speed in degrees per second, and 1 for gear B or 0 for
        /// gear A. For example, row 0 on a 1920x1080 screen gives a 216-pixel gear placed at
        /// (-873.6, 464.4).
        /// </summary>
        private static readonly float[,] RingLayout = {
            {-0.455f, 0.430f, 0.200f, 14f, 0}, {-0.180f, 0.470f, 0.130f, -22f, 1}, { 0.150f, 0.480f, 0.110f, 30f, 0}, { 0.440f, 0.430f, 0.180f, -11f, 1},
            {-0.480f, 0.190f, 0.150f, 18f, 1}, {-0.470f, -0.090f, 0.110f, -26f, 0}, { 0.480f, 0.180f, 0.130f, 21f, 0}, { 0.470f, -0.120f, 0.160f, -15f, 1},
            {-0.420f, -0.430f, 0.170f, 25f, 0}, {-0.230f, -0.470f, 0.100f, -32f, 1}, { 0.230f, -0.475f, 0.100f, 12f, 1}, { 0.420f, -0.440f, 0.150f, -19f, 0}};
        /// <summary>
        /// Columns are x and y offsets as fractions of the clock size (y is negated when placed),
        /// size fraction, spin sign, and texture pick. Column 3 times 260 becomes Spin.Speed, and
        /// ClockRoutine divides the 260 back out, so each gear turns by that sign times the hand
        /// angle.
        /// </summary>
        private static readonly float[,] DialGears = { {-0.185f, 0.095f, 0.26f, 1, 1}, {0.18f, 0.185f, 0.21f, -1, 0}, {0.13f, -0.15f, 0.29f, 1, 1}, {-0.15f, -0.18f, 0.18f, -1, 0} };

        /// <summary>
        /// Animation state for one image: Speed turns it, Base caps its alpha, and Phase offsets
        /// both its shimmer and its starting angle.
        /// </summary>
        private sealed class Spin
        {
            public RawImage Img;
            public RectTransform Rt;
            public float Speed, Base, Phase;
            /// <summary>DialGears row of a dial gear; rows whose texture is missing are skipped.</summary>
            public int Row;
        }

        /// <summary>
        /// Static, so the textures are shared by every instance and loaded only once.
        /// </summary>
        private static Texture2D _gearA, _gearB, _plateTex, _dialTex, _hourTex, _minTex;
        private static bool _texLoaded;

        /// <summary>
        /// Creates the overlay if needed, cancels any pending hide and targets full alpha; Update
        /// then performs the fade-in.
        /// </summary>
        internal static void ShowRing()
        {
            try
            {
                var overlay = Ensure();
                if (overlay == null) return;
                overlay._pendingHide = false;
                overlay._ringTarget = 1f;
                overlay._asleep = false;
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] ShowRing 失败: " + e.Message); }
        }

        /// <summary>
        /// Never creates the overlay. During a clock's hold window it only marks the hide as
        /// pending, and the hide is applied later by Update or at the end of the routine.
        /// </summary>
        internal static void HideRing()
        {
            try
            {
                var overlay = _inst;
                if (overlay == null) return;
                if (Time.unscaledTime < overlay._holdUntil) { overlay._pendingHide = true; return; }
                overlay._ringTarget = 0f;
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] HideRing 失败: " + e.Message); }
        }

        internal static void PlayClock()
        {
            try
            {
                var overlay = Ensure();
                if (overlay == null) return;
                // Ignores calls within 0.9 s of the last accepted one. For example, calls at 5.0
                // and 5.5 leave the second dropped, while a call at 6.0 is accepted.
                if (Time.unscaledTime - overlay._lastClockAt < 0.9f) return;
                overlay._lastClockAt = Time.unscaledTime;
                overlay._ringTarget = 1f;
                overlay._pendingHide = false;
                overlay._asleep = false;

                // Hide requests are deferred for 2.1 s; the routine also resets _holdUntil to 0
                // when it finishes.
                overlay._holdUntil = Time.unscaledTime + 2.1f;
                // Stopping the previous run leaves only one routine driving the clock, and the new
                // run resets scale, hands and gear angles before animating.
                if (overlay._clockRoutine != null) overlay.StopCoroutine(overlay._clockRoutine);
                overlay._clockRoutine = overlay.StartCoroutine(overlay.ClockRoutine());
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] PlayClock 失败: " + e.Message); }
        }

        /// <summary>
        /// AddComponent runs Awake right away, which sets _inst and builds the canvas before this
        /// method returns. DontDestroyOnLoad keeps the overlay across scene loads.
        /// </summary>
        private static DreamMachineOverlay Ensure()
        {
            if (_inst != null) return _inst;
            var go = new GameObject("NDreamMachineVfx");
            Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<DreamMachineOverlay>();
            return _inst;
        }

        /// <summary>
        /// Textures must load before BuildClock and Layout, because NewImage returns null for a
        /// missing texture. BuildClock must run before Layout, because Layout sizes the clock items
        /// it creates.
        /// </summary>
        private void Awake()
        {
            _inst = this;
            var canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = CanvasOrder;

            LoadTextures();
            _ringRoot = NewFullScreen(canvasGo.transform, "Gears");
            _clockRoot = NewCenter(canvasGo.transform, "Clock");
            // The clock stays inactive until ClockRoutine switches it on.
            _clockRoot.gameObject.SetActive(false);
            BuildClock();
            Layout();
            _lastW = Screen.width; _lastH = Screen.height;
        }

        /// <summary>
        /// Stretches the new rect over the whole parent with zero offsets.
        /// </summary>
        private static RectTransform NewFullScreen(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        private static RectTransform NewCenter(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Returns null when the texture is missing, so callers skip that element. Images start
        /// fully transparent and are not raycast targets.
        /// </summary>
        private static RawImage NewImage(Transform parent, string name, Texture2D tex, Vector2 size)
        {
            if (tex == null) return null;
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var img = go.GetComponent<RawImage>();
            img.texture = tex; img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        /// <summary>构建时钟元件：底板、表盘齿轮、表盘、时针与分针。</summary>
        private void BuildClock()
        {
            if (_clockRoot == null) return;
            _dialGears.Clear(); _clockItems.Clear();

            // Vector2.one is only a placeholder size; Layout sets the real size.
            _plate = NewImage(_clockRoot, "Plate", _plateTex, Vector2.one);
            if (_plate != null) _clockItems.Add(new Spin { Img = _plate, Rt = _plate.rectTransform, Speed = 0f, Base = 0.95f });
            for (int i = 0; i < DialGears.GetLength(0); i++)
            {
                float dx = DialGears[i, 0], dy = DialGears[i, 1];
                bool gold = DialGears[i, 4] > 0.5f;
                var img = NewImage(_clockRoot, "DialGear" + i, gold ? _gearB : _gearA, Vector2.one);
                if (img == null) continue;
                // Row records the table row, because rows with a missing texture are skipped and
                // list index and row can then differ.
                var sp = new Spin { Img = img, Rt = img.rectTransform, Speed = DialGears[i, 3] * 260f, Base = 0.92f, Phase = i * 1.7f, Row = i };
                _dialGears.Add(sp);
                _clockItems.Add(sp);
                // A provisional position on a 100-unit scale; Layout replaces it using the real
                // clock size.
                sp.Rt.anchoredPosition = new Vector2(dx, -dy) * 100f;
            }

            _dial = NewImage(_clockRoot, "Dial", _dialTex, Vector2.one);
            if (_dial != null) _clockItems.Add(new Spin { Img = _dial, Rt = _dial.rectTransform, Speed = 0f, Base = 0.95f });

            var hr = NewImage(_clockRoot, "HandHour", _hourTex, Vector2.one);
            if (hr != null) { _handHour = hr.rectTransform; _clockItems.Add(new Spin { Img = hr, Rt = _handHour, Speed = 0f, Base = 0.98f }); }
            var mr = NewImage(_clockRoot, "HandMin", _minTex, Vector2.one);
            if (mr != null) { _handMin = mr.rectTransform; _clockItems.Add(new Spin { Img = mr, Rt = _handMin, Speed = 0f, Base = 0.98f }); }
        }

        /// <summary>
        /// Builds the ring gears again from scratch and resizes the existing clock parts for the
        /// current screen size.
        /// </summary>
        private void Layout()
        {
            float w = Screen.width, h = Screen.height;

            if (_ringRoot != null)
            {
                // Clears the old gears by walking the children in reverse; Destroy takes effect at
                // the end of the frame, so the list is cleared separately.
                for (int i = _ringRoot.childCount - 1; i >= 0; i--)
                    Object.Destroy(_ringRoot.GetChild(i).gameObject);
                _ring.Clear();
                for (int i = 0; i < RingLayout.GetLength(0); i++)
                {
                    float u = RingLayout[i, 0], v = RingLayout[i, 1], sz = RingLayout[i, 2];
                    bool gold = RingLayout[i, 4] > 0.5f;
                    float p = h * sz;
                    var img = NewImage(_ringRoot, "Gear" + i, gold ? _gearB : _gearA, new Vector2(p, p));
                    if (img == null) continue;
                    img.rectTransform.anchoredPosition = new Vector2(u * w, v * h);
                    // Base varies per gear between 0.78 and 0.98 through a sine of the index; for
                    // example, i = 0 gives 0.88.
                    _ring.Add(new Spin { Img = img, Rt = img.rectTransform, Speed = RingLayout[i, 3], Base = 0.88f + 0.10f * Mathf.Sin(i * 2.3f), Phase = i * 1.31f });
                }
            }

            // The clock's side is 54% of screen height, for example 583.2 pixels at a height of
            // 1080.
            float cs = h * 0.54f;
            if (_clockRoot != null) _clockRoot.sizeDelta = new Vector2(cs, cs);
            if (_plate != null) _plate.rectTransform.sizeDelta = new Vector2(cs, cs);
            if (_dial != null) _dial.rectTransform.sizeDelta = new Vector2(cs, cs);
            // For example, with cs = 583.2, row 0 gets a 151.6-pixel gear at (-107.9, -55.4).
            for (int i = 0; i < _dialGears.Count; i++) { int r = _dialGears[i].Row; float cp = DialGears[r, 2] * cs; _dialGears[i].Rt.sizeDelta = new Vector2(cp, cp); _dialGears[i].Rt.anchoredPosition = new Vector2(DialGears[r, 0], -DialGears[r, 1]) * cs; }
            if (_handHour != null) _handHour.sizeDelta = new Vector2(cs, cs);
            if (_handMin != null) _handMin.sizeDelta = new Vector2(cs, cs);
        }

        private void Update()
        {
            try
            {
                if (_asleep) return;
                float t = Time.unscaledTime, dt = Time.unscaledDeltaTime;
                if (Screen.width != _lastW || Screen.height != _lastH)
                { _lastW = Screen.width; _lastH = Screen.height; Layout(); }

                // Applies a deferred hide once the hold window has passed.
                if (_pendingHide && t >= _holdUntil) { _pendingHide = false; _ringTarget = 0f; }
                // At 1.9 per second, a full fade in or out takes about 0.53 s.
                _ringAlpha = Mathf.MoveTowards(_ringAlpha, _ringTarget, dt * 1.9f);

                for (int i = 0; i < _ring.Count; i++)
                {
                    var g = _ring[i];
                    // The alpha shimmers between 86% and 100% of _ringAlpha times Base, with a
                    // period of about 7.4 s.
                    float a = _ringAlpha * g.Base * (0.86f + 0.14f * Mathf.Sin(t * 0.85f + g.Phase));
                    SetAlpha(g.Img, a);
                    // Gears below the threshold are disabled, which also skips their rotation
                    // update.
                    g.Img.enabled = a > 0.004f;
                    // The angle is a fixed Phase offset plus Speed times absolute time, so a gear
                    // keeps its spin position after being hidden and shown again.
                    if (g.Img.enabled) g.Rt.localRotation = Quaternion.Euler(0f, 0f, g.Phase * 41f + g.Speed * t);
                }

                // Sleeps only when the ring is fully faded, targeted at zero, has no pending hide
                // and no clock routine is running.
                _asleep = _ringAlpha <= 0f && _ringTarget <= 0f && !_pendingHide && _clockRoutine == null;
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] Update 出错: " + e.Message); }
        }

        /// <summary>
        /// The routine runs four phases on unscaled time: a 0.2 s pop-in, a 1.35 s wind of the
        /// hands, a 0.18 s pause, and a 0.55 s fade-out.
        /// </summary>
        private IEnumerator ClockRoutine()
        {
            if (_clockRoot == null) yield break;

            _clockRoot.gameObject.SetActive(true);
            _clockRoot.localScale = Vector3.one;
            if (_handHour != null) _handHour.localRotation = Quaternion.identity;
            if (_handMin != null) _handMin.localRotation = Quaternion.identity;
            for (int i = 0; i < _dialGears.Count; i++) 
                _dialGears[i].Rt.localRotation = Quaternion.Euler(0f, 0f, _dialGears[i].Phase * 41f);

            float t = 0f;
            // An ease-out cubic over 0.2 s fades the clock in to 0.96 while its scale grows from
            // 0.88 to 1.
            while (t < 0.20f) { float u = Mathf.Clamp01(t / 0.20f), e = 1f - Mathf.Pow(1f - u, 3f); SetClockAlpha(0.96f * e); float s = Mathf.Lerp(0.88f, 1f, e); _clockRoot.localScale = new Vector3(s, s, 1f); yield return null; t += Time.unscaledDeltaTime; }

            const float windDur = 1.35f;
            t = 0f;
            while (t < windDur)
            {
                // A smoothstep curve, so the hands start and stop gently while sweeping one full
                // turn together.
                float u = Mathf.Clamp01(t / windDur), e = u * u * (3f - 2f * u);
                float deg = 360f * e;
                if (_handHour != null) _handHour.localRotation = Quaternion.Euler(0f, 0f, -deg);
                if (_handMin  != null) _handMin.localRotation  = Quaternion.Euler(0f, 0f, -deg);
                for (int i = 0; i < _dialGears.Count; i++) 
                { var dg = _dialGears[i]; dg.Rt.localRotation = Quaternion.Euler(0f, 0f, dg.Phase * 41f + dg.Speed / 260f * deg);  }
                // Flickers the multiplier between 0.92 and 1.0.
                SetClockAlpha(0.96f + 0.04f * Mathf.Sin(t * 34f));
                var popS = Mathf.Lerp(1.0f, 1.03f, e); _clockRoot.localScale = new Vector3(popS, popS, 1f);
                yield return null; t += Time.unscaledDeltaTime;
            }

            // Holds the final pose for 0.18 s.
            t = 0f; while (t < 0.18f) { yield return null; t += Time.unscaledDeltaTime; }

            t = 0f;
            while (t < 0.55f)
            {
                // An ease-in quadratic fade to zero while the scale grows from 1.03 to 1.12.
                float u = Mathf.Clamp01(t / 0.55f), e = u * u;
                SetClockAlpha(0.96f * (1f - e));
                var s = Mathf.Lerp(1.03f, 1.12f, e); _clockRoot.localScale = new Vector3(s, s, 1f);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            SetClockAlpha(0f);
            _clockRoot.localScale = Vector3.one;
            _clockRoot.gameObject.SetActive(false);
            // Clearing the hold lets later HideRing calls act at once. With or without a pending
            // hide, the ring then fades to zero, either here or in Update on the next frame.
            _holdUntil = 0f;
            if (!_pendingHide) _ringTarget = 0f;
            // Null allows Update to sleep again.
            _clockRoutine = null;
        }

        /// <summary>
        /// Scales each clock item's Base by mul and hides every item together once mul reaches
        /// about zero.
        /// </summary>
        private void SetClockAlpha(float mul)
        {
            for (int i = 0; i < _clockItems.Count; i++)
            {
                var e = _clockItems[i];
                SetAlpha(e.Img, Mathf.Clamp01(mul * e.Base));
                e.Img.enabled = mul > 0.004f;
            }
        }

        /// <summary>
        /// Forces a white tint so the texture's colours show unchanged, and clamps alpha to the
        /// range 0 to 1.
        /// </summary>
        private static void SetAlpha(RawImage img, float a) { var c = img.color; c.r = 1f; c.g = 1f; c.b = 1f; c.a = Mathf.Clamp01(a); img.color = c; }

        private static void LoadTextures()
        {
            if (_texLoaded) return;
            // The flag is set before loading, so failed textures are not retried.
            _texLoaded = true; 
            _gearA = FxTexture.Load(GearAFile, "NDreamGearA", "[DreamMachine]", false);
            _gearB = FxTexture.Load(GearBFile, "NDreamGearB", "[DreamMachine]", false);
            _plateTex = FxTexture.Load(PlateFile, "NDreamPlate", "[DreamMachine]", false);
            _dialTex = FxTexture.Load(DialFile, "NDreamDial", "[DreamMachine]", false);
            _hourTex = FxTexture.Load(HourFile, "NDreamHandHour", "[DreamMachine]", false);
            _minTex = FxTexture.Load(MinFile, "NDreamHandMin", "[DreamMachine]", false);
            int loaded = (_gearA != null ? 1 : 0) + (_gearB != null ? 1 : 0) + (_plateTex != null ? 1 : 0) + (_dialTex != null ? 1 : 0) + (_hourTex != null ? 1 : 0) + (_minTex != null ? 1 : 0);
            Plugin.Logger.LogInfo("[DreamMachine] 贴图加载 " + loaded + "/6");
        }
    }

    /// <summary>识别梦幻机械系列卡牌。</summary>
    internal static class DreamMachineVfx
    {
        /// <summary>
        /// Card ids that trigger the gear effects.
        /// </summary>
        private static readonly string[] TargetCardIds =
        {
            "UnitDreamMachine",
            "UnitDreamShatterer",
            "UnitRuinEngine",
        };

        internal static bool IsTargetCard(CardState card) => CardIdMatcher.IsTarget(card, TargetCardIds);
    }

    // ──── 悬停/锁定：齿轮风沉上屏 ────
    [HarmonyPatch(typeof(CommonSelectionBehavior), "FocusCardInternal")]
    internal static class DreamMachineFocusPatch
    {
        /// <summary>
        /// Reads the private focusedCardState field of the selection behaviour.
        /// </summary>
        private static readonly AccessTools.FieldRef<CommonSelectionBehavior, CardState> FocusedCard =
            AccessTools.FieldRefAccess<CommonSelectionBehavior, CardState>("focusedCardState");

        /// <summary>
        /// Harmony skips this patch class when Prepare returns false.
        /// </summary>
        private static bool Prepare() => Guard("FocusCardInternal");

        internal static bool GuardPublic(string method) => Guard(method);
        /// <summary>
        /// Returns null if reading the field throws.
        /// </summary>
        internal static CardState ReadFocused(CommonSelectionBehavior behavior)
        { try { return FocusedCard(behavior); } catch (System.Exception) { return null; } }

        private static bool Guard(string method) =>
            PatchGuard.Method(typeof(CommonSelectionBehavior), method, "[DreamMachine]", "齿轮环绕开关失效");

        [HarmonyPostfix]
        private static void Postfix(CommonSelectionBehavior __instance)
        {
            try
            {
                if (DreamMachineVfx.IsTargetCard(ReadFocused(__instance))) DreamMachineOverlay.ShowRing();
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] Focus 补丁失败: " + e.Message); }
        }
    }

    // ──── 取消聚焦：未锁定时隐藏 ────
    [HarmonyPatch(typeof(CommonSelectionBehavior), "UnFocusCardInternal")]
    internal static class DreamMachineUnfocusPatch
    {
        private static bool Prepare() => DreamMachineFocusPatch.GuardPublic("UnFocusCardInternal");

        /// <summary>
        /// Records whether the card was selected before unfocusing, so a locked card keeps its
        /// ring.
        /// </summary>
        private static void Prefix(CommonSelectionBehavior __instance, out bool __state) =>
            __state = SafeIsSelected(__instance);

        [HarmonyPostfix]
        private static void Postfix(bool __state)
        {
            try
            {
                if (__state) return;
                DreamMachineOverlay.HideRing();
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] UnFocus 补丁失败: " + e.Message); }
        }

        /// <summary>
        /// Returns false if the call throws, so the ring is hidden.
        /// </summary>
        private static bool SafeIsSelected(CommonSelectionBehavior behavior)
        { try { return behavior.IsCardSelected(); } catch (System.Exception) { return false; } }
    }

    // ──── 锁定：齿轮环绕 ────
    [HarmonyPatch(typeof(CommonSelectionBehavior), "SelectCardInternal")]
    internal static class DreamMachineSelectPatch
    {
        private static bool Prepare() => DreamMachineFocusPatch.GuardPublic("SelectCardInternal");

        [HarmonyPostfix]
        private static void Postfix(CommonSelectionBehavior __instance)
        {
            try
            {
                if (DreamMachineVfx.IsTargetCard(DreamMachineFocusPatch.ReadFocused(__instance))) DreamMachineOverlay.ShowRing();
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] Select 补丁失败: " + e.Message); }
        }
    }

    // ──── 出牌：齿轮时钟 ────
    [HarmonyPatch(typeof(CardManager), nameof(CardManager.PlayAnyCard))]
    internal static class DreamMachinePlayPatch
    {
        private static bool Prepare() => PatchGuard.Method(typeof(CardManager), nameof(CardManager.PlayAnyCard), "[DreamMachine]", "齿轮时钟关闭");

        [HarmonyPostfix]
        private static void Postfix(CardState cardState, bool __result)
        {
            try
            {
                // Acts only on plays where PlayAnyCard returned true.
                if (__result && DreamMachineVfx.IsTargetCard(cardState)) DreamMachineOverlay.PlayClock();
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("[DreamMachine] Play 补丁失败: " + e.Message); }
        }
    }
}
