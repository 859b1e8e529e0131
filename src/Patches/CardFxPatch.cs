/*
 * Adds the clan's animated overlays to card art after the decorator's Setup. It strips a fixed
 * name prefix to get the art id and picks an effect kind from CardFxTable or from a hash-based
 * fallback. It then loads the three overlay textures once, creates one stretched RawImage per
 * layer spec under CardSprite, and finally attaches CardFxAnimator to animate them. Layer names
 * carry the kind and the spec index, which is how the animator finds each layer's spec again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using NightmareClan.Plugin.Common;
using TrainworksReloaded.Base.Prefab;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches;

// 给本氏族的卡面立绘（名字以 CardArt_ 前缀开头）在 CardSprite 下挂上 NFx 动效图层，
// 再挂一个 CardFxAnimator 驱动它们。
[HarmonyPatch(typeof(GameObjectCardArtDecorator), nameof(GameObjectCardArtDecorator.Setup))]
internal static class CardFxPatch
{
    private const string CardArtPrefix = "CardArt_TorsaLor.NightmareClan_";
    internal const string LayerPrefix = "NFx_";

    private static readonly Dictionary<string, Texture2D> Textures = new();

    // 没有在 CardFxTable 里登记的卡，按 id 哈希从这里挑一种。
    private static readonly CardFxKind[] FallbackPool =
    {
        CardFxKind.Mist, CardFxKind.Spark, CardFxKind.Bloom, CardFxKind.Tremor, CardFxKind.Surge, CardFxKind.Ember,
        CardFxKind.SoulRise, CardFxKind.AshFall, CardFxKind.Swirl, CardFxKind.Heartbeat, CardFxKind.Glitter,
    };

    private static Material _additiveMaterial;
    private static bool _additiveLookupDone;

    internal static Dictionary<CardFxKind, FxLayerSpec[]> Variants => CardFxVariants.Table;

    private static bool Prepare()
    {
        return PatchGuard.Method(typeof(GameObjectCardArtDecorator), nameof(GameObjectCardArtDecorator.Setup),
            "[CardFx]", "卡面动效关闭");
    }

    [HarmonyPostfix]
    private static void Postfix(IDefinition<GameObject> definition)
    {
        try
        {
            GameObject go = definition?.Data;
            if (go == null || !go.name.StartsWith(CardArtPrefix, StringComparison.Ordinal)) return;

            Transform sprite = go.transform.Find("CardSprite");
            Image img = sprite != null ? sprite.GetComponent<Image>() : null;
            if (sprite == null || img == null) return;
            if (HasFxChild(sprite)) return;   // 已经挂过

            // Example: "CardArt_TorsaLor.NightmareClan_ArtCardChain" gives the id "ArtCardChain",
            // which maps to Tremor.
            string id = go.name.Substring(CardArtPrefix.Length);
            CardFxKind kind = CardFxTable.Map.TryGetValue(id, out CardFxKind mapped) ? mapped : FallbackKind(id);

            LoadTextures();
            // Every kind in FallbackPool and in CardFxTable.Map has an entry in
            // CardFxVariants.Table. A kind without an entry would throw here and be logged by the
            // catch below.
            FxLayerSpec[] specs = Variants[kind];
            int added = 0;
            for (int i = 0; i < specs.Length; i++)
            {
                FxLayerSpec spec = specs[i];
                Texture2D tex = Textures.TryGetValue(spec.Tex, out Texture2D found) ? found : null;
                if (tex == null) continue;
                // The loop index, not the count of layers added, goes into the layer name, so a
                // skipped texture doesn't shift later layers off their spec.
                if (AddLayer(sprite, kind, i, tex, spec) != null) added++;
            }
            // No animator is attached when no layer could be created.
            if (added == 0) return;

            sprite.gameObject.AddComponent<CardFxAnimator>().Rebind();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("[CardFx] 挂载失败: " + e.Message);
        }
    }

    private static CardFxKind FallbackKind(string id)
    {
        int hash = 0;
        foreach (char ch in id)
        {
            hash = hash * 31 + ch;
        }
        // Clearing the sign bit keeps the modulo non-negative after the hash overflows. Example:
        // "ab" gives 97*31+98 = 3105, and 3105 % 11 = 3, which is Tremor; an empty id gives 0,
        // which is Mist.
        return FallbackPool[(hash & int.MaxValue) % FallbackPool.Length];
    }

    private static bool HasFxChild(Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child.name.StartsWith(LayerPrefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static RawImage AddLayer(Transform parent, CardFxKind kind, int index, Texture2D tex, FxLayerSpec spec)
    {
        // The name format "NFx_<kind>_<index>", for example NFx_Ember_0, is what
        // CardFxAnimator.Rebind splits on '_'.
        var layer = new GameObject(LayerPrefix + kind + "_" + index, typeof(RectTransform), typeof(RawImage));
        layer.transform.SetParent(parent, false);

        var rt = layer.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;

        var raw = layer.GetComponent<RawImage>();
        raw.texture = tex;
        raw.raycastTarget = false;
        raw.color = new Color(spec.Tint.r, spec.Tint.g, spec.Tint.b, spec.Alpha);
        // A uv size of Zoom maps that fraction of the texture across the whole rect, so 0.62 shows
        // 62% of it enlarged, and values above 1 sample past the texture's edge.
        raw.uvRect = new Rect(0f, 0f, spec.Zoom, spec.Zoom);
        if (spec.Additive)
        {
            Material mat = AdditiveMaterial();
            if (mat != null) raw.material = mat;
        }

        // Later siblings draw on top, so spec 0 ends up lowest among the effect layers.
        layer.transform.SetAsLastSibling();
        return raw;
    }

    // 只查找一次加色 shader；找不到就返回 null，图层保持普通混合。
    private static Material AdditiveMaterial()
    {
        if (_additiveLookupDone) return _additiveMaterial;
        // The flag is set before the lookup, so a missing shader is searched for and logged only
        // once, and every additive layer then shares the one material.
        _additiveLookupDone = true;

        Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
        if (shader == null)
        {
            Plugin.Logger.LogWarning("[CardFx] 找不到加色 shader，退回普通混合");
            return null;
        }

        _additiveMaterial = new Material(shader) { name = "NFxAdditive" };
        if (_additiveMaterial.HasProperty("_TintColor"))
        {
            _additiveMaterial.SetColor("_TintColor", Color.white);
        }
        return _additiveMaterial;
    }

    private static void LoadTextures()
    {
        // Each key is assigned whatever Load returns, so after a completed call the count is 3,
        // and a texture that failed to load is not tried again.
        if (Textures.Count > 0) return;

        Textures["fog"] = FxTexture.Load("FX_NightmareFog.png", "NFxFog", "[CardFx]", true);
        Textures["glow"] = FxTexture.Load("FX_NightmareGlow.png", "NFxGlow", "[CardFx]", true);
        Textures["spark"] = FxTexture.Load("FX_NightmareSpark.png", "NFxSpark", "[CardFx]", true);

        int loaded = 0;
        foreach (KeyValuePair<string, Texture2D> entry in Textures)
        {
            if (entry.Value != null) loaded++;
        }
        Plugin.Logger.LogInfo($"[CardFx] 贴图加载 {loaded}/3");
    }
}
