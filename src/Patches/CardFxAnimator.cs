/*
 * Drives the effect layers that CardFxPatch creates. Rebind rebuilds a list of child RawImages by
 * parsing their names back into a kind and a spec index, and records each one's starting alpha and
 * position. Update then moves uv, alpha and position from those recorded bases every frame. It
 * uses unscaled time, so the animation keeps running when the game's time scale is zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches;

// 挂在 CardSprite 上，逐帧推进名为 "NFx_<种类>_<序号>" 的 RawImage 图层：uv 流动、透明度呼吸、位置抖动。
public class CardFxAnimator : MonoBehaviour
{
    private static bool _startupLogged;
    private float _nextRebindAt;
    private readonly List<LiveLayer> _layers = new();

    /// <summary>
    /// BaseAlpha and BasePos are the values read at Rebind, and pulse and jitter are always
    /// computed from them, so the effects don't build up from frame to frame.
    /// </summary>
    private sealed class LiveLayer
    {
        public RawImage Img;
        public float BaseAlpha;
        public Vector2 BasePos;
        public FxLayerSpec Spec = new();
    }

    private void Awake()
    {
        Rebind();
    }

    private void OnEnable()
    {
        if (_layers.Count == 0) Rebind();
    }

    // 重新收集子节点里的 NFx 图层；种类取自第一个合法图层名。
    public void Rebind()
    {
        // Clearing first lets Rebind run again after Awake without listing any layer twice.
        _layers.Clear();
        CardFxKind? kind = null;
        foreach (Transform child in transform)
        {
            if (!child.name.StartsWith(CardFxPatch.LayerPrefix, StringComparison.Ordinal)) continue;
            RawImage img = child.GetComponent<RawImage>();
            if (img == null) continue;

            string[] parts = child.name.Split('_');
            if (parts.Length < 3 || !int.TryParse(parts[2], out int index)) continue;

            if (!kind.HasValue)
            {
                // The kind is read only once. A name whose kind part doesn't parse falls back to
                // default(CardFxKind), and every later layer reuses that same kind.
                kind = Enum.TryParse(parts[1], out CardFxKind parsed) ? parsed : default;
            }
            if (CardFxPatch.Variants.TryGetValue(kind.Value, out FxLayerSpec[] specs) && index >= 0 && index < specs.Length)
            {
                _layers.Add(new LiveLayer
                {
                    Img = img,
                    Spec = specs[index],
                    BaseAlpha = img.color.a,
                    BasePos = img.rectTransform.anchoredPosition,
                });
            }
        }
    }

    // 返回 -1..1 的波形值。
    private static float Wave(FxLayerSpec spec, float now)
    {
        float t = now * spec.PulseSpeed + spec.PulsePhase;
        switch (spec.PulseShape)
        {
            case 1:
                // For the heartbeat shape, sin 1 gives 1, sin 0 gives 0.0625*2-1 = -0.875, and sin
                // -1 gives -1, so the value sits low and spikes briefly.
                return Mathf.Pow(0.5f + 0.5f * Mathf.Sin(t), 4f) * 2f - 1f;
            case 2:
                return Mathf.PerlinNoise(t, 0.37f) * 2f - 1f;
            default:
                return Mathf.Sin(t);
        }
    }

    private void Update()
    {
        if (_layers.Count == 0)
        {
            // 没有图层时每秒最多重试一次。
            if (Time.unscaledTime < _nextRebindAt) return;
            // _nextRebindAt starts at 0, so the first empty Update rebinds at once, and after that
            // at most once a second.
            _nextRebindAt = Time.unscaledTime + 1f;
            Rebind();
            if (_layers.Count == 0) return;
        }

        float dt = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;
        for (int i = 0; i < _layers.Count; i++)
        {
            LiveLayer layer = _layers[i];
            RawImage img = layer.Img;
            if (img == null) continue;
            FxLayerSpec spec = layer.Spec;

            if (spec.Speed.x != 0f || spec.Speed.y != 0f)
            {
                Rect uv = img.uvRect;
                uv.x = Mathf.Repeat(uv.x + spec.Speed.x * dt, 1f);
                uv.y = Mathf.Repeat(uv.y + spec.Speed.y * dt, 1f);
                img.uvRect = uv;
            }

            if (spec.PulseAmp > 0f)
            {
                Color color = img.color;
                // Example: a base alpha of 0.03825 with amp 0.55 and a sine wave moves alpha
                // between about 0.0172 and 0.0593.
                color.a = layer.BaseAlpha * (1f + spec.PulseAmp * Wave(spec, now));
                img.color = color;
            }

            if (spec.JitterAmp > 0f)
            {
                // Each axis mixes two sines whose weights add up to 1, so the offset stays within
                // JitterAmp units on each axis.
                float jx = 0.62f * Mathf.Sin(now * spec.JitterSpeed) + 0.38f * Mathf.Sin(now * spec.JitterSpeed * 2.31f + 1.7f);
                float jy = 0.58f * Mathf.Cos(now * spec.JitterSpeed * 1.43f) + 0.42f * Mathf.Sin(now * spec.JitterSpeed * 0.77f + 3.1f);
                img.rectTransform.anchoredPosition = layer.BasePos + new Vector2(jx, jy) * spec.JitterAmp;
            }
        }

        if (!_startupLogged)
        {
            _startupLogged = true;
            Plugin.Logger.LogInfo($"[CardFx] 动效已启动 layers={_layers.Count} on {transform.parent?.parent?.name}");
        }
    }
}
