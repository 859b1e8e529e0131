/*
 * Moves the Nightmare clan's option button on the compendium champion-upgrade section between two
 * columns, around the game's InitializeImpl. A Harmony prefix puts the button back into the
 * classes column before the game rebuilds its clan list. A postfix then moves it into the crew
 * column when that column is active, and forces both columns and their parent to lay out again.
 * The button is found by the ClassData on its ClanOptionButton, using
 * CompendiumClanChecklistHelper.IsNightmare, not by its name or position. Both column roots are
 * read by reflection from private fields, and every step catches and logs its own exceptions so
 * none reach the game's method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches
{
    /// <summary>
    /// 英雄图鉴「升级页」的氏族列修正。
    ///
    /// 梦魇的胜利图标太多，留在左列（classesOptionRoot）会把布局撑长。
    ///
    /// 做法：在氏族列表重建之后，把梦魇的 ClanOptionUI 按钮挪到 Crew 列
    /// （crewClassesOptionRoot），重建之前先把它还回左列。这样：
    ///   • 游戏生成氏族按钮的逻辑一概不碰；
    ///   • 只移动梦魇这一个按钮，其他氏族完全不动；
    ///   • Crew 列未启用时不移动，梦魇留在左列。
    /// </summary>

    internal static class CompendiumChampClanColumnHelper
    {
        /// <summary>
        /// Looked up once, when the type is first used. If the game has no field by this name,
        /// AccessTools.Field returns null and GetClassesRoot yields null through the
        /// null-conditional.
        /// </summary>
        private static readonly FieldInfo ClassesRootField =
            AccessTools.Field(typeof(CompendiumSectionChampUpgrades), "classesOptionRoot");

        private static readonly FieldInfo CrewRootField =
            AccessTools.Field(typeof(CompendiumSectionChampUpgrades), "crewClassesOptionRoot");

        /// <summary>
        /// Returns null when the field is missing, holds null, or holds something that is not a
        /// LayoutGroup. Callers treat null as "skip".
        /// </summary>
        internal static LayoutGroup GetClassesRoot(CompendiumSectionChampUpgrades section)
        {
            try { return ClassesRootField?.GetValue(section) as LayoutGroup; }
            catch { return null; }
        }

        /// <summary>
        /// Same rules as GetClassesRoot. A null result makes MoveToSecondColumn log a warning and
        /// leave the button in place.
        /// </summary>
        internal static LayoutGroup GetCrewRoot(CompendiumSectionChampUpgrades section)
        {
            try { return CrewRootField?.GetValue(section) as LayoutGroup; }
            catch { return null; }
        }

        /// <summary>
        /// 按氏族身份查找：挂着梦魇 ClassData 的 ClanOptionButton，
        /// 返回它所在的 ClanOptionUI。
        /// </summary>
        private static ClanOptionUI FindNightmareItem(Component root)
        {
            if (root == null) { return null; }
            try
            {
                // includeInactive is true, so a button the game has switched off is still found.
                var buttons = root.GetComponentsInChildren<ClanOptionButton>(true);
                for (int i = 0; i < buttons.Length; i++)
                {
                    var btn = buttons[i];
                    // Buttons with no ClassData are skipped, because IsNightmare could not
                    // classify them.
                    if (btn == null || btn.ClassData == null) { continue; }
                    // Only the first Nightmare button in hierarchy order is used. Any later match
                    // is ignored.
                    if (CompendiumClanChecklistHelper.IsNightmare(btn.ClassData))
                    {
                        // GetComponentInParent checks the button's own object first and then its
                        // ancestors. The ClanOptionUI returned is the object that gets reparented,
                        // not the button itself.
                        var item = btn.GetComponentInParent<ClanOptionUI>(true);
                        if (item != null) { return item; }
                        return btn.GetComponent<ClanOptionUI>();
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[ChampClanColumn] 查找梦魇氏族按钮失败：" + ex.Message);
            }
            return null;
        }

        private static bool MoveTo(ClanOptionUI item, LayoutGroup target, string reason)
        {
            try
            {
                if (item == null || target == null) { return false; }
                // Returns false when the item is already under the target. Callers use that to
                // skip a needless layout rebuild.
                if (item.transform.parent == target.transform) { return false; }
                // worldPositionStays is false, so the column's layout positions the item by its
                // local values instead of keeping its old world coordinates.
                item.transform.SetParent(target.transform, false);
                // Puts Nightmare last in the target column.
                item.transform.SetAsLastSibling();
                // Reactivated in case the game's rebuild had turned it off.
                item.gameObject.SetActive(true);
                Plugin.Logger.LogInfo("[ChampClanColumn] 梦魇氏族按钮 → " + target.name + "（" + reason + "）。");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[ChampClanColumn] 移动梦魇氏族按钮失败：" + ex);
                return false;
            }
        }

        private static void Rebuild(LayoutGroup layout)
        {
            try
            {
                if (layout == null) { return; }
                var rect = layout.transform as RectTransform;
                // Lays out the column at once rather than waiting for Unity's deferred pass, so
                // sizes are right on the first visible frame.
                if (rect != null) { LayoutRebuilder.ForceRebuildLayoutImmediate(rect); }
                // 列尺寸变了，父布局也重算一次。
                var parent = layout.transform.parent as RectTransform;
                if (parent != null) { LayoutRebuilder.ForceRebuildLayoutImmediate(parent); }
            }
            catch { /* 排版重算失败不影响功能 */ }
        }

        /// <summary>
        /// 把梦魇按钮还回 classesOptionRoot。先在左列里找，找不到再在整页里找；
        /// 已经在左列时不动。
        /// </summary>
        internal static void RestoreToClassesColumn(CompendiumSectionChampUpgrades section)
        {
            var classes = GetClassesRoot(section);
            if (classes == null) { return; }
            var item = FindNightmareItem(classes);
            // Falls back to a search of the whole section. This covers the button still sitting in
            // the crew column from the previous postfix.
            if (item == null) { item = FindNightmareItem(section.transform); }
            if (item == null) { return; }
            // The rebuild runs only if a move actually happened.
            if (MoveTo(item, classes, "进入前复原"))
            {
                Rebuild(classes);
            }
        }

        /// <summary>
        /// 游戏重建完成后执行：把梦魇按钮搬进 Crew 列，并强制重排两列，确保布局即时生效。
        /// 找不到梦魇按钮或 Crew 列未启用时什么也不做。
        /// </summary>
        internal static void MoveToSecondColumn(CompendiumSectionChampUpgrades section)
        {
            var classes = GetClassesRoot(section);
            var crew = GetCrewRoot(section);
            if (classes == null || crew == null)
            {
                Plugin.Logger.LogWarning("[ChampClanColumn] 取不到氏族列布局，跳过。");
                return;
            }
            // activeSelf checks only the crew object's own flag, not whether its parents are
            // active.
            if (!crew.gameObject.activeSelf)
            {
                Plugin.Logger.LogInfo("[ChampClanColumn] Crew 列未启用，梦魇留在左列。");
                return;
            }

            var item = FindNightmareItem(classes);
            // The crew column is searched second. This finds a button that is already there, in
            // which case MoveTo returns false but both rebuilds below still run.
            if (item == null) { item = FindNightmareItem(crew); }
            if (item == null)
            {
                Plugin.Logger.LogWarning("[ChampClanColumn] 找不到梦魇氏族按钮，跳过。");
                return;
            }

            // The result is ignored on purpose: both columns are rebuilt either way.
            MoveTo(item, crew, "改到第二列");
            Rebuild(classes);
            Rebuild(crew);
            Plugin.Logger.LogInfo(
                "[ChampClanColumn] 左列 " + classes.transform.childCount + " 项 / " +
                "右列 " + crew.transform.childCount + " 项，" +
                "梦魇 active=" + item.gameObject.activeSelf + " 父节点=" +
                item.transform.parent?.name);
        }
    }

    /// <summary>进图鉴升级页。Prefix 里复原、Postfix 里挪动；两端夹住游戏重建的瞬间。</summary>
    [HarmonyPatch(typeof(CompendiumSectionChampUpgrades), "InitializeImpl")]
    internal static class ChampUpgradesClanColumnPatch
    {
        /// <summary>
        /// Harmony applies this patch class only when Prepare returns true. Here that result comes
        /// from PatchGuard.Method, given the target method, a log tag and a message.
        /// </summary>
        private static bool Prepare()
        {
            return PatchGuard.Method(typeof(CompendiumSectionChampUpgrades), "InitializeImpl",
                "[ChampClanColumn]", "图鉴升级页氏族列排版修正关闭");
        }

        [HarmonyPrefix]
        private static void Prefix(CompendiumSectionChampUpgrades __instance)
        {
            // Runs before InitializeImpl, so the game's rebuild finds the button back in the
            // classes column.
            try { CompendiumChampClanColumnHelper.RestoreToClassesColumn(__instance); }
            catch (Exception ex) { Plugin.Logger.LogWarning("[ChampClanColumn] 进入前处理失败：" + ex); }
        }

        [HarmonyPostfix]
        private static void Postfix(CompendiumSectionChampUpgrades __instance)
        {
            // Runs after InitializeImpl has filled the columns, then moves the button out again.
            try { CompendiumChampClanColumnHelper.MoveToSecondColumn(__instance); }
            catch (Exception ex) { Plugin.Logger.LogWarning("[ChampClanColumn] 填充后处理失败：" + ex); }
        }
    }
}
