/*
 * Shows a pulsing veil and a drifting mist over the whole screen when a target card is focused.
 * When such a card is played, it flashes a face that swells, jitters and rises away. ShowVeil and
 * HideVeil only move a target opacity that Update eases toward. PlaySmile raises the veil, sets a
 * hold window and restarts a coroutine that drives the face. A HideVeil call that arrives during
 * the hold window is parked as a pending hide and applied once the window ends. The instance is
 * created on first use, survives scene loads, and sleeps when the veil is down and nothing is
 * pending.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches;

public sealed class EnterDreamOverlay : MonoBehaviour
{
    private const string VeilFile = "FX_EnterDreamVeil.png";
    private const string MistFile = "FX_EnterDreamMist.png";
    private const string FaceFile = "FX_EnterDreamFace.png";
    private const int CanvasOrder = 32000;

    private static EnterDreamOverlay _inst;
    private Canvas _canvas;
    private RawImage _veil;
    private RawImage _mist;
    private RawImage _face;
    private RectTransform _faceRect;

    /// <summary>
    /// Eased 0..1 veil strength that drives both the veil and the mist.
    /// </summary>
    private float _veilAlpha;
    private float _veilTarget;
    /// <summary>
    /// Unscaled time before which HideVeil only marks a pending hide. PlaySmile sets it, and the
    /// smile coroutine resets it to 0.
    /// </summary>
    private float _holdUntil;
    private bool _pendingHide;

    /// <summary>
    /// Last screen size seen by Update. Starting at 0 forces a face resize on the first awake
    /// frame.
    /// </summary>
    private int _lastW;
    private int _lastH;

    private static Texture2D _veilTex;
    private static Texture2D _mistTex;
    private static Texture2D _faceTex;
    private static bool _texLoaded;

    private bool _asleep;
    private Coroutine _smileRoutine;
    /// <summary>
    /// Starts well in the past so the first PlaySmile passes the 0.6 s throttle.
    /// </summary>
    private float _lastSmileAt = -10f;

    /// <summary>
    /// Raises the veil target, cancels any pending hide and wakes the overlay, creating it on first
    /// use.
    /// </summary>
    internal static void ShowVeil()
    {
        try
        {
            var overlay = Ensure();
            if (overlay == null) return;
            overlay._pendingHide = false;
            overlay._veilTarget = 1f;
            overlay._asleep = false;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[EnterDream] ShowVeil 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// During the hold window this only records the request, so the veil stays up for the smile.
    /// Without an instance there is no veil to lower.
    /// </summary>
    internal static void HideVeil()
    {
        try
        {
            var overlay = _inst;
            if (overlay == null) return;
            if (Time.unscaledTime < overlay._holdUntil)
            {
                overlay._pendingHide = true;
                return;
            }
            overlay._veilTarget = 0f;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[EnterDream] HideVeil 失败: {ex.Message}");
        }
    }

    internal static void PlaySmile()
    {
        try
        {
            var overlay = Ensure();
            if (overlay == null) return;
            // Without a face there is no smile, so the veil is neither raised nor held for one.
            if (overlay._face == null || overlay._faceRect == null) return;
            // Plays at most once per 0.6 s; calls within that span are ignored entirely.
            if (Time.unscaledTime - overlay._lastSmileAt < 0.6f) return;
            overlay._lastSmileAt = Time.unscaledTime;
            overlay._veilTarget = 1f;
            overlay._pendingHide = false;
            overlay._asleep = false;
            // Holds the veil for 1.3 s, longer than the roughly 1.07 s that the three smile phases
            // take.
            overlay._holdUntil = Time.unscaledTime + 1.3f;
            // Restarting instead of stacking keeps a single coroutine driving the face.
            if (overlay._smileRoutine != null) overlay.StopCoroutine(overlay._smileRoutine);
            overlay._smileRoutine = overlay.StartCoroutine(overlay.SmileRoutine());
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[EnterDream] PlaySmile 失败: {ex.Message}");
        }
    }

    private static EnterDreamOverlay Ensure()
    {
        if (_inst != null) return _inst;
        var go = new GameObject("NDreamEnterVfx");
        Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<EnterDreamOverlay>();
        return _inst;
    }

    private void Awake()
    {
        _inst = this;

        var canvasGo = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas));
        canvasGo.transform.SetParent(transform, false);
        _canvas = canvasGo.GetComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = CanvasOrder;

        LoadTextures();

        // Each layer is optional: AddLayer returns null when its texture failed to load, and all
        // later code checks for that.
        _veil = AddLayer(canvasGo.transform, "Veil", _veilTex, repeat: true);
        _mist = AddLayer(canvasGo.transform, "Mist", _mistTex, repeat: true);
        _face = AddLayer(canvasGo.transform, "Face", _faceTex, repeat: false);

        if (_veil != null) SetAlpha(_veil, 0f);
        if (_mist != null)
        {
            // Tiles the mist texture 2.2 times across the screen; Update scrolls its offset.
            _mist.uvRect = new Rect(0f, 0f, 2.2f, 2.2f);
            SetAlpha(_mist, 0f);
        }
        if (_face != null)
        {
            _faceRect = _face.rectTransform;
            _faceRect.anchorMin = new Vector2(0.5f, 0.5f);
            _faceRect.anchorMax = new Vector2(0.5f, 0.5f);
            _faceRect.pivot = new Vector2(0.5f, 0.5f);
            SetAlpha(_face, 0f);
            // The face stays disabled until SmileRoutine turns it on.
            _face.enabled = false;
        }

        ResizeFace();
    }

    /// <summary>
    /// Builds a full-screen, transparent RawImage that ignores raycasts. Repeat wrapping is set on
    /// the shared texture so UV rects outside 0..1 tile instead of stretching the edge pixels.
    /// </summary>
    private static RawImage AddLayer(Transform parent, string name, Texture2D tex, bool repeat)
    {
        if (tex == null) return null;
        if (repeat) tex.wrapMode = TextureWrapMode.Repeat;

        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);

        var img = go.GetComponent<RawImage>();
        img.texture = tex;
        img.raycastTarget = false;
        img.color = new Color(1f, 1f, 1f, 0f);
        return img;
    }

    private void ResizeFace()
    {
        if (_faceRect == null) return;
        // The face is 58% of screen height, with width from the texture's aspect or the fallback
        // ratio. At 1080 px it is 626.4 px tall.
        float h = Screen.height * 0.58f;
        float aspect = _faceTex != null && _faceTex.height > 0
            ? (float)_faceTex.width / _faceTex.height
            : 1.0526316f;
        _faceRect.sizeDelta = new Vector2(h * aspect, h);
        _faceRect.anchoredPosition = Vector2.zero;
    }

    private void Update()
    {
        try
        {
            if (_asleep) return;

            float t = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // Applies a hide that HideVeil deferred during the hold window.
            if (_pendingHide && t >= _holdUntil)
            {
                _pendingHide = false;
                _veilTarget = 0f;
            }
            if (Screen.width != _lastW || Screen.height != _lastH)
            {
                _lastW = Screen.width;
                _lastH = Screen.height;
                ResizeFace();
            }

            // At 1.6 per second, a full fade in or out takes 0.625 s.
            _veilAlpha = Mathf.MoveTowards(_veilAlpha, _veilTarget, dt * 1.6f);

            if (_veil != null)
            {
                // Veil opacity breathes between 90% and 100% of 0.95 × _veilAlpha.
                float pulse = 0.9f + 0.1f * Mathf.Sin(t * 1.45f);
                SetAlpha(_veil, _veilAlpha * 0.95f * pulse);
                float dx = 0.006f * Mathf.Sin(t * 0.65f);
                // Shifts the UV origin by (-dx, dx) and widens the rect by 2dx, giving a slow
                // drift of under 1% of the texture.
                _veil.uvRect = new Rect(-dx, dx, 1f + 2f * dx, 1f + 2f * dx);
                _veil.enabled = _veilAlpha > 0.002f;
            }
            if (_mist != null)
            {
                // The mist is fainter, at 0.40 of the veil strength with its own 82–100% pulse. It
                // scrolls at a different rate on each axis, wrapped by Mathf.Repeat.
                SetAlpha(_mist, _veilAlpha * 0.40f * (0.82f + 0.18f * Mathf.Sin(t * 0.90f)));
                _mist.uvRect = new Rect(
                    Mathf.Repeat(t * 0.012f, 1f),
                    Mathf.Repeat(-t * 0.008f, 1f),
                    2.2f,
                    2.2f);
                _mist.enabled = _veilAlpha > 0.002f;
            }

            // Stays awake while a smile coroutine runs or a hide is pending, so the veil raised by
            // PlaySmile keeps animating.
            _asleep = _veilAlpha <= 0f && _veilTarget <= 0f
                && !_pendingHide && _smileRoutine == null;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"[EnterDream] Update 出错: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs three phases on unscaled time. First comes a 0.10 s cubic ease-out pop-in from 0.86 to
    /// full scale. Next is a 0.42 s hold with flicker, jitter and growth to 1.04. Last is a 0.55 s
    /// quadratic fade that grows to 1.62 and rises by a tenth of screen height.
    /// </summary>
    private IEnumerator SmileRoutine()
    {
        if (_face == null || _faceRect == null) yield break;

        _face.enabled = true;
        _faceRect.localScale = Vector3.one;

        float appear = 0.10f;
        float t = 0f;
        while (t < appear)
        {
            float k = Mathf.Clamp01(t / appear);
            float e = 1f - Mathf.Pow(1f - k, 3f);
            SetAlpha(_face, 0.94f * e);
            _faceRect.localScale = new Vector3(Mathf.Lerp(0.86f, 1f, e), Mathf.Lerp(0.86f, 1f, e), 1f);
            yield return null;
            // Time advances after the yield, so each phase's first frame uses t = 0.
            t += Time.unscaledDeltaTime;
        }

        float hold = 0.42f;
        t = 0f;
        while (t < hold)
        {
            float k = Mathf.Clamp01(t / hold);
            // Fast flicker between 90% and 100% of the 0.94 peak opacity.
            SetAlpha(_face, 0.94f * (0.90f + 0.10f * Mathf.Sin(t * 38f)));
            float s = Mathf.Lerp(1f, 1.04f, k);
            _faceRect.localScale = new Vector3(s, s, 1f);
            // Shake of at most 1.8 units horizontally and 2.4 vertically, from paired sines.
            float jx = (Mathf.Sin(t * 61f) + Mathf.Sin(t * 97f)) * 0.9f;
            float jy = (Mathf.Sin(t * 53f) + Mathf.Sin(t * 89f)) * 1.2f;
            _faceRect.anchoredPosition = new Vector2(jx, jy);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        float fade = 0.55f;
        // The rise distance is fixed from the screen height when the fade starts.
        float rise = Screen.height * 0.10f;
        t = 0f;
        while (t < fade)
        {
            float k = Mathf.Clamp01(t / fade);
            float e = k * k;
            SetAlpha(_face, 0.94f * (1f - e));
            float s = Mathf.Lerp(1.04f, 1.62f, e);
            _faceRect.localScale = new Vector3(s, s, 1f);
            _faceRect.anchoredPosition = new Vector2(0f, rise * e);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        // Resets the face so the next smile starts from a clean state.
        SetAlpha(_face, 0f);
        _face.enabled = false;
        _faceRect.localScale = Vector3.one;
        _faceRect.anchoredPosition = Vector2.zero;

        // Ending the hold lets a parked hide fire on the next Update. With no hide parked, the
        // veil is lowered here, so it falls either way unless ShowVeil raises it again.
        _holdUntil = 0f;
        if (!_pendingHide) _veilTarget = 0f;
        // Clearing the handle lets Update go to sleep and lets PlaySmile skip StopCoroutine.
        _smileRoutine = null;
    }

    /// <summary>
    /// Forces a white tint so the texture shows in its own colours, and clamps alpha to 0..1.
    /// </summary>
    private static void SetAlpha(RawImage img, float a)
    {
        var c = img.color;
        c.r = 1f; c.g = 1f; c.b = 1f;
        c.a = Mathf.Clamp01(a);
        img.color = c;
    }

    private static void LoadTextures()
    {
        // Loads once per process, even when loads fail. Repeat is requested for the veil and mist,
        // which are tiled.
        if (_texLoaded) return;
        _texLoaded = true;
        _veilTex = Common.FxTexture.Load(VeilFile, "NDreamVeil", "[EnterDream]", repeat: true);
        _mistTex = Common.FxTexture.Load(MistFile, "NDreamMist", "[EnterDream]", repeat: true);
        _faceTex = Common.FxTexture.Load(FaceFile, "NDreamFace", "[EnterDream]", repeat: false);
        int got = (_veilTex != null ? 1 : 0) + (_mistTex != null ? 1 : 0) + (_faceTex != null ? 1 : 0);
        Plugin.Logger.LogInfo($"[EnterDream] 贴图加载 {got}/3");
    }
}
