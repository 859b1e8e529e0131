/*
 * Runs after the card art decorator's Setup. For card roots whose CardSprite Image keeps its
 * aspect, it inserts one stretched black Image named CardArtBacking as the root's first child, so
 * the backing draws behind the art.
 */
using HarmonyLib;
using TrainworksReloaded.Base.Prefab;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches;

// TRW 的 GameObjectCardArtDecorator.Setup 会替换 CardSprite 的 sprite，而 CardSprite 的 Image
// 设了 preserveAspect=true，立绘按比例缩放后槽位里会留出空白。
// 这里在卡面根节点下垫一块铺满的黑色底板（放在最底层），让空出来的部分显示为黑色。

[HarmonyPatch(typeof(GameObjectCardArtDecorator), nameof(GameObjectCardArtDecorator.Setup))]
internal static class CardArtFillSlotPatch
{
    // [PatchGuard] 装内自检：连同本体一起守住，防止它偷偷失效后画面走样却无日志可查。
    private static bool Prepare()
    {
        // Harmony calls Prepare before patching and skips this class when it returns false, so the
        // backing is only added when PatchGuard.Method reports true.
        return PatchGuard.Method(typeof(GameObjectCardArtDecorator), nameof(GameObjectCardArtDecorator.Setup),
            "[CardArt]", "卡面槽位垫底关闭（卡面上缘可能露白）");
    }

    // 只处理 CardSprite 的 Image 开了 preserveAspect 的卡面；黑色底板不接收射线。
    [HarmonyPostfix]
    private static void Postfix(IDefinition<GameObject> definition)
    {
        try
        {
            if (definition?.Data == null) return;
            Transform root = definition.Data.transform;
            Transform sprite = root.Find("CardSprite");
            Image img = sprite != null ? sprite.GetComponent<Image>() : null;
            if (sprite == null || img == null || !img.preserveAspect) return;
            if (root.Find("CardArtBacking") != null) return;   // 同一 GameObject 只有一次 Setup，但箍住重入

            var backing = new GameObject("CardArtBacking");
            backing.transform.SetParent(root, false);
            backing.layer = 5;   // UI 层
            var rt = backing.AddComponent<RectTransform>();
            // Anchors of 0..1 with zero offsets make the backing match the root's rect at any card
            // size.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var bg = backing.AddComponent<Image>();
            bg.color = Color.black;
            bg.raycastTarget = false;
            // The first sibling renders first in UI order, which puts the backing behind
            // CardSprite and every other child of the root.
            backing.transform.SetAsFirstSibling();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"[CardArt] 槽位垫底失败：{e}");
        }
    }
}
