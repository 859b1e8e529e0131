/*
 * Static configuration for the card effects. FxLayerSpec holds one overlay layer's texture key,
 * colour and motion settings, and CardFxVariants.Table lists, for each effect kind, the layers
 * that CardFxPatch creates and CardFxAnimator animates. A layer's position in its array is its
 * index in the layer name and also its draw order, with later entries drawn above earlier ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NightmareClan.Plugin.Patches;

// 每个 NFx 动效图层的参数。plain UI RawImage，没有任何时间逻辑，
// 动效全由 CardFxAnimator 逐帧推进。
internal sealed class FxLayerSpec
{
    /// <summary>
    /// Must be one of the keys that CardFxPatch.LoadTextures fills; a layer whose texture is
    /// unknown or failed to load is not created.
    /// </summary>
    public string Tex = "fog";        // fog / glow / spark
    /// <summary>
    /// This is also the base that the pulse scales, because Rebind reads it back from the image
    /// colour.
    /// </summary>
    public float Alpha = 0.30f;        // RawImage 基础透明度
    /// <summary>
    /// Zero on both axes skips uv updates entirely. Otherwise the offset wraps into 0..1, so 0.045
    /// advances about 0.00075 per frame at 60 fps.
    /// </summary>
    public Vector2 Speed = Vector2.zero;   // uv 流速（纹理单位/秒）
    public float Zoom = 1f;            // uv.width/height，<1 放大，>1 缩小
    public Color Tint = Color.white;   // RGB 染色（alpha 仍走 .Alpha）
    /// <summary>
    /// The animated alpha is Alpha*(1+PulseAmp*wave) with a sine wave in -1..1, so 0.55 swings
    /// alpha between 0.45 and 1.55 times Alpha.
    /// </summary>
    public float PulseAmp;             // 呼吸幅度 0..1，0 = 不呼吸
    /// <summary>
    /// Multiplies seconds before the wave function is applied: with the sine, 1.0 gives a period of
    /// about 6.28 s and 5.2 gives about 1.21 s.
    /// </summary>
    public float PulseSpeed = 1f;      // 呼吸速度
    public float PulsePhase;           // 相位（弧度），让同卡多层不同步
    /// <summary>
    /// Any value other than 1 or 2 uses the sine.
    /// </summary>
    public int PulseShape;             // 0 正弦 / 1 心跳 / 2 闪烁噪声（waveform）
    /// <summary>
    /// All additive layers share the one material that CardFxPatch builds once.
    /// </summary>
    public bool Additive = true;       // 加色混合（shader 找不到时退回普通混合）
    /// <summary>
    /// The jitter offset reaches at most this many units on each axis and is added to the anchored
    /// position read at Rebind.
    /// </summary>
    public float JitterAmp;            // 抖动像素
    public float JitterSpeed = 9f;     // 抖动速度
}

internal static class CardFxVariants
{
    /// <summary>
    /// As a trace of the Heartbeat entry, PulseSpeed 5.2 with shape 1 gives one spike about every
    /// 1.21 s, and the second layer's phase of 0.42 puts its spike about 0.08 s before the first
    /// layer's. Glitter's PulseShape 2 samples Perlin noise, so its alpha flickers irregularly
    /// instead of repeating.
    /// </summary>
    internal static readonly Dictionary<CardFxKind, FxLayerSpec[]> Table = new()
    {
        [CardFxKind.Mist] = new FxLayerSpec[]
        {
            new() { Tex = "fog",  Alpha = 0.019125f, Speed = new Vector2(0.045f, 0.014f) },
            new() { Tex = "fog",  Alpha = 0.01125f,  Speed = new Vector2(-0.022f, -0.009f), Tint = new Color(0.80f, 1.00f, 1.00f) },
            new() { Tex = "glow", Alpha = 0.03825f, PulseAmp = 0.55f, PulseSpeed = 1.0f },
        },
        [CardFxKind.Spark] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.069750f, Speed = new Vector2(0.012f, -0.085f), Zoom = 0.62f, PulseAmp = 0.18f, PulseSpeed = 0.9f, Tint = new Color(0.66f, 1.00f, 0.94f) },
            new() { Tex = "spark", Alpha = 0.045f, Speed = new Vector2(-0.016f, -0.048f), Zoom = 0.95f, PulseAmp = 0.22f, PulseSpeed = 0.63f, PulsePhase = 1.9f, Tint = new Color(0.78f, 1.00f, 0.96f) },
            new() { Tex = "glow", Alpha = 0.029250f, PulseAmp = 0.45f, PulseSpeed = 0.8f },
        },
        [CardFxKind.Bloom] = new FxLayerSpec[]
        {
            new() { Tex = "glow", Alpha = 0.056250f, PulseAmp = 0.72f, PulseSpeed = 1.15f, Zoom = 0.72f },
            new() { Tex = "glow", Alpha = 0.03750f,  PulseAmp = 0.55f, PulseSpeed = 0.82f, PulsePhase = 2.4f, Tint = new Color(0.80f, 1.00f, 1.00f) },
            new() { Tex = "fog",  Alpha = 0.018750f, Speed = new Vector2(0.030f, 0.010f) },
        },
        [CardFxKind.Tremor] = new FxLayerSpec[]
        {
            new() { Tex = "fog", Alpha = 0.031875f, Speed = new Vector2(0.01f, 0.003f), JitterAmp = 2.6f, JitterSpeed = 13 },
            new() { Tex = "glow", Alpha = 0.048750f, PulseAmp = 0.45f, PulseSpeed = 2.4f, JitterAmp = 2.0f, JitterSpeed = 11.5f, Tint = new Color(0.94f, 0.82f, 1.00f) },
        },
        [CardFxKind.Surge] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.056250f, Speed = new Vector2(0.010f, -0.072f), Zoom = 0.60f, PulseAmp = 0.20f, PulseSpeed = 1.05f, Tint = new Color(0.72f, 1.00f, 0.95f) },
            new() { Tex = "fog", Alpha = 0.013500f, Speed = new Vector2(0.038f, 0.011f) },
            new() { Tex = "glow", Alpha = 0.038250f, PulseAmp = 0.62f, PulseSpeed = 1.0f },
        },
        [CardFxKind.Ember] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.067500f, Speed = new Vector2(0.008f, -0.115f), Zoom = 0.55f, PulseAmp = 0.30f, PulseSpeed = 1.7f, Tint = new Color(1.00f, 0.62f, 0.28f) },
            new() { Tex = "spark", Alpha = 0.038250f, Speed = new Vector2(-0.013f, -0.058f), Zoom = 0.88f, PulseAmp = 0.28f, PulseSpeed = 1.1f, PulsePhase = 2.1f, Tint = new Color(1.00f, 0.44f, 0.18f) },
            new() { Tex = "glow", Alpha = 0.033750f, PulseAmp = 0.50f, PulseSpeed = 1.4f, Tint = new Color(1.00f, 0.68f, 0.42f) },
        },
        [CardFxKind.SoulRise] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.060750f, Speed = new Vector2(0.010f, -0.066f), Zoom = 0.58f, PulseAmp = 0.26f, PulseSpeed = 0.75f, Tint = new Color(0.60f, 0.98f, 1.00f) },
            new() { Tex = "fog", Alpha = 0.014625f, Speed = new Vector2(0.030f, 0.010f) },
            new() { Tex = "glow", Alpha = 0.027000f, PulseAmp = 0.40f, PulseSpeed = 0.85f, Tint = new Color(0.72f, 1.00f, 1.00f) },
        },
        [CardFxKind.AshFall] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.051750f, Speed = new Vector2(0.012f, 0.058f), Zoom = 0.78f, PulseAmp = 0.24f, PulseSpeed = 0.5f, Tint = new Color(0.70f, 0.76f, 0.86f) },
            new() { Tex = "fog", Alpha = 0.018000f, Speed = new Vector2(0.014f, -0.008f), Tint = new Color(0.72f, 0.82f, 1.00f) },
            new() { Tex = "glow", Alpha = 0.018000f, PulseAmp = 0.30f, PulseSpeed = 0.5f, Tint = new Color(0.6f, 0.7f, 0.92f) },
        },
        [CardFxKind.Swirl] = new FxLayerSpec[]
        {
            new() { Tex = "fog", Alpha = 0.022500f, Speed = new Vector2(0.055f, -0.030f), Zoom = 0.78f },
            new() { Tex = "fog", Alpha = 0.015750f, Speed = new Vector2(-0.048f, -0.034f), Zoom = 0.92f, Tint = new Color(0.80f, 0.92f, 1.00f) },
            new() { Tex = "fog", Alpha = 0.011250f, Speed = new Vector2(0.020f, 0.048f), Tint = new Color(0.88f, 0.86f, 1.00f) },
            new() { Tex = "glow", Alpha = 0.024750f, PulseAmp = 0.35f, PulseSpeed = 0.7f },
        },
        [CardFxKind.Heartbeat] = new FxLayerSpec[]
        {
            new() { Tex = "glow", Alpha = 0.042750f, PulseAmp = 0.85f, PulseSpeed = 5.2f, PulseShape = 1 },
            new() { Tex = "glow", Alpha = 0.027000f, PulseAmp = 0.70f, PulseSpeed = 5.2f, PulsePhase = 0.42f, PulseShape = 1, Tint = new Color(0.86f, 0.92f, 1.00f) },
        },
        [CardFxKind.Glitter] = new FxLayerSpec[]
        {
            new() { Tex = "spark", Alpha = 0.065250f, Speed = new Vector2(0.006f, -0.036f), Zoom = 0.66f, PulseAmp = 0.85f, PulseSpeed = 2.3f, PulseShape = 2, Tint = new Color(1.00f, 0.94f, 0.74f) },
            new() { Tex = "spark", Alpha = 0.038250f, Speed = new Vector2(-0.009f, -0.024f), Zoom = 1f, PulseAmp = 0.80f, PulseSpeed = 1.4f, PulseShape = 2, PulsePhase = 3.7f, Tint = new Color(0.86f, 1.00f, 1.00f) },
            new() { Tex = "glow", Alpha = 0.024750f, PulseAmp = 0.40f, PulseSpeed = 0.6f, Tint = new Color(1.00f, 0.92f, 0.72f) },
        },
    };
}
