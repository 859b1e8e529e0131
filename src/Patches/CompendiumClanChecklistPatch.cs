/*
 * Adjusts the compendium's clan checklist pages: it hides the Nightmare clan section on the
 * standard page and adds one to the DLC page. A section counts as Nightmare when its ClassData
 * asset name or title key contains "Nightmare", ignoring case; the champion-upgrade column patch
 * uses the same test. On the DLC page, a prefix destroys clones left by an earlier Initialize. The
 * postfix then clears stale list entries, and skips if a visible Nightmare section already exists.
 * Otherwise it clones a template section, trims its victory items to one, binds the clone to
 * Nightmare's ClassData through Set, and registers it in the page's private section list. Private
 * fields are reached by reflection, and failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NightmareClan.Plugin.Patches
{
    // 图鉴氏族清单：第 1 页隐藏梦魇块，第 2 页补上一个梦魇块。

    internal static class CompendiumClanChecklistHelper
    {
        /// <summary>
        /// Both fields are private to the game's types and are looked up once. A missing field
        /// stays null, and the methods that use it fall back or skip.
        /// </summary>
        private static readonly FieldInfo ClassDataField =
            AccessTools.Field(typeof(ClanChecklistSection), "classData");

        private static readonly FieldInfo PageSectionsField =
            AccessTools.Field(typeof(DlcChecklistPage), "clanChecklistSections");

        private const string NightmareToken = "Nightmare";
        /// <summary>
        /// The clone's GameObject name. Both purge methods also require a Nightmare binding, so a
        /// differently bound object with this name is left alone.
        /// </summary>
        private const string CloneName = "ClanChecklistSection_Nightmare";

        internal static bool IsNightmare(ClassData cd)
        {
            if (cd == null) { return false; }
            try
            {
                // A case-insensitive substring test. For example, an asset named "ClassNightmare"
                // contains the token at index 5 and matches.
                if (cd.name != null && cd.name.IndexOf(NightmareToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                // The title key is checked only when the asset name has no match. Any exception
                // counts as not Nightmare.
                var title = cd.GetTitleKey();
                return !string.IsNullOrEmpty(title)
                    && title.IndexOf(NightmareToken, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static ClassData GetBoundClass(ClanChecklistSection section)
        {
            if (section == null || ClassDataField == null) { return null; }
            try { return ClassDataField.GetValue(section) as ClassData; }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first matching ClassData in balance-data order. It returns null when there
        /// is no save manager, no match, or an exception.
        /// </summary>
        internal static ClassData FindNightmareClass(SaveManager saveManager)
        {
            if (saveManager == null) { return null; }
            try
            {
                var balance = saveManager.GetBalanceData();
                var datas = balance.GetClassDatas();
                for (int i = 0; i < datas.Count; i++)
                {
                    var cd = datas[i];
                    if (IsNightmare(cd)) { return cd; }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("图鉴清单：取氏族数据失败：" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 把布局和它直属的各个氏族块写进日志，并隐藏其中的梦魇块；
        /// 清单为空时也照样记录。
        /// </summary>
        internal static void HideNightmareAndLog(Component layout)
        {
            if (layout == null) { return; }
            try
            {
                var sections = new List<ClanChecklistSection>();
                var all = layout.GetComponentsInChildren<ClanChecklistSection>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var s = all[i];
                    // Only direct children of the layout count. Sections nested deeper are neither
                    // logged nor hidden.
                    if (s == null || s.transform.parent != layout.transform) { continue; }
                    sections.Add(s);
                }

                var rt = layout.transform as RectTransform;
                var grid = layout.GetComponent<GridLayoutGroup>();
                // Grid cell, spacing and constraint settings are logged only for a
                // GridLayoutGroup. Any other layout logs just its type name.
                string gridInfo = grid == null
                    ? "布局类型 " + layout.GetType().Name
                    : "Grid cell=" + grid.cellSize + " spacing=" + grid.spacing +
                      " constraint=" + grid.constraint + " count=" + grid.constraintCount;
                Plugin.Logger.LogInfo(
                    "[CompendiumClan] 布局 " + layout.name + "：直属块 " + sections.Count +
                    "/子项 " + layout.transform.childCount + "，" +
                    "rect=" + (rt == null ? "?" : rt.rect.size.ToString()) + "，" + gridInfo);

                int hidden = 0;
                for (int i = 0; i < sections.Count; i++)
                {
                    var s = sections[i];
                    var cd = GetBoundClass(s);
                    // The explicit cast throws if the section has no RectTransform. The outer
                    // catch then logs the exception and ends the whole pass.
                    var rect = (RectTransform)s.transform;
                    Plugin.Logger.LogInfo(
                        "[CompendiumClan]   · name=" + (cd?.name ?? "(空)") +
                        " title=" + (cd?.GetTitleKey() ?? "-") +
                        " activeSelf=" + s.gameObject.activeSelf +
                        " visible=" + s.gameObject.activeInHierarchy +
                        " pos=" + rect.anchoredPosition + " size=" + rect.rect.size);

                    // IsNightmare(null) is false, so a section with no bound class stays visible.
                    if (IsNightmare(cd))
                    {
                        // The section is deactivated, not destroyed, so the game's own object and
                        // any references to it survive.
                        s.gameObject.SetActive(false);
                        hidden++;
                        Plugin.Logger.LogInfo("[CompendiumClan]     已从本页隐藏梦魇氏族块。");
                    }
                }

                // The layout is rebuilt only when something was hidden. Finding nothing only logs
                // a warning.
                if (hidden == 0)
                {
                    Plugin.Logger.LogWarning("[CompendiumClan] 本页没找到梦魇块，未做隐藏。");
                }
                else if (rt != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                    Plugin.Logger.LogInfo("[CompendiumClan] 隐藏后重排，布局 rect=" + rt.rect.size + "。");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 隐藏氏族块失败：" + ex);
            }
        }

        internal static void AddToDlcPage(DlcChecklistPage page, SaveManager saveManager)
        {
            if (page == null) { return; }

            // The Nightmare class is looked up before PickLayout, which can re-enable a layout.
            // With no Nightmare class, the page is left untouched.
            var nightmare = FindNightmareClass(saveManager);
            if (nightmare == null)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 找不到 ClassNightmare，第 2 页不补块。");
                return;
            }

            try
            {
                var layout = PickLayout(page);
                if (layout == null)
                {
                    Plugin.Logger.LogWarning("[CompendiumClan] 第 2 页找不到可用的布局。");
                    return;
                }

                // This is the page's own registry of sections. If it is null, a new list is stored
                // back into the page so the clone added below is tracked.
                var sections = PageSectionsField?.GetValue(page) as List<ClanChecklistSection>;
                if (sections == null)
                {
                    sections = new List<ClanChecklistSection>();
                    PageSectionsField?.SetValue(page, sections);
                }

                // 先把上次补的梦魇块从登记表和布局里删干净，再决定要不要补。
                int purged = PurgeStaleClones(layout, sections);
                if (purged > 0)
                {
                    Plugin.Logger.LogInfo("[CompendiumClan] 第 2 页清掉上次残留的梦魇块 " + purged + " 个。");
                }

                // The purge above removed only this code's clones. Any active Nightmare section
                // that remains was made by the game, so no second one is added.
                if (HasVisibleNightmare(layout))
                {
                    Plugin.Logger.LogInfo("[CompendiumClan] 第 2 页已有可见的梦魇块，跳过补块。");
                    return;
                }

                // The first registered section is the preferred template. Only when the list is
                // empty does FindTemplate search the layout and then the loaded scenes.
                var template = sections.Count > 0 ? sections[0] : FindTemplate(layout);
                if (template == null)
                {
                    Plugin.Logger.LogWarning("[CompendiumClan] 第 2 页找不到模板块。");
                    return;
                }

                // Instantiating with the layout as parent makes the clone its last child, which
                // the index passed to Set depends on. For example, 4 children after this line give
                // index 3.
                var go = UnityEngine.Object.Instantiate(template.gameObject, layout.transform);
                go.name = CloneName;
                // The template may be an inactive section, such as the one hidden on page 1, so
                // the clone is switched on explicitly.
                go.SetActive(true);

                var clone = go.GetComponent<ClanChecklistSection>();
                if (clone == null)
                {
                    Plugin.Logger.LogWarning("[CompendiumClan] 克隆体缺少 ClanChecklistSection，放弃。");
                    // DestroyImmediate removes the unusable clone at once, so it does not linger
                    // in childCount or later searches.
                    UnityEngine.Object.DestroyImmediate(go);
                    return;
                }

                // 模板里还留着按另一个氏族算出的胜利项；补块之前只留 1 个当
                // PopulateViewList 的克隆源，其余销毁。
                TrimStaleVictoryItems(clone);

                // 位置用布局现有的子项数：新克隆是最后一个子项。
                clone.Set(nightmare, saveManager, layout.transform.childCount - 1);

                // Wrapped separately so that a failure here does not stop the logging,
                // registration and rebuild that follow.
                try { clone.ReparentCrewVictoryItems(); }
                catch { /* 缺槽位或游戏接口变动时跳过，不影响主流程 */ }
                LogVictoryCounts("梦魇块重建完成", clone);

                // The Contains check keeps the same clone from being registered twice.
                if (!sections.Contains(clone)) { sections.Add(clone); }

                var rt = layout.transform as RectTransform;
                if (rt != null)
                {
                    // Forced at once so the new section's size is right in the logged rect and on
                    // the next frame.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                    Plugin.Logger.LogInfo(
                        "[CompendiumClan] 已在第 2 页补梦魇块，布局 " + layout.name +
                        " 尺寸 " + rt.rect.size + "，块数 " + layout.transform.childCount);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 第 2 页补块失败：" + ex);
            }
        }

        /// <summary>销毁布局下上一次我们补上的梦魇块，并从登记表里删掉对应表项。</summary>
        private static int PurgeStaleClones(LayoutGroup layout, List<ClanChecklistSection> sections)
        {
            // Returns how many clones were destroyed. A clone must be a direct child, carry
            // CloneName and be bound to Nightmare.
            int purged = 0;
            try
            {
                var roots = new List<ClanChecklistSection>();
                var all = layout.GetComponentsInChildren<ClanChecklistSection>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var s = all[i];
                    if (s == null || s.transform.parent != layout.transform) { continue; }
                    if (s.gameObject.name != CloneName) { continue; }
                    if (!IsNightmare(GetBoundClass(s))) { continue; }
                    roots.Add(s);
                }

                for (int i = 0; i < roots.Count; i++)
                {
                    var s = roots[i];
                    // The clone is removed from the registry before being destroyed, so the list
                    // never holds it as a live entry.
                    sections.Remove(s);
                    UnityEngine.Object.DestroyImmediate(s.gameObject);
                    purged++;
                }

                // 表项里可能留有已销毁的 null，一并修掉免得将来索引出问题。
                for (int i = sections.Count - 1; i >= 0; i--)
                {
                    if (sections[i] == null) { sections.RemoveAt(i); }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 清理残留块失败：" + ex.Message);
            }
            return purged;
        }

        /// <summary>
        /// Counts only direct children whose own activeSelf is true. A Nightmare section hidden by
        /// SetActive(false) does not count.
        /// </summary>
        private static bool HasVisibleNightmare(LayoutGroup layout)
        {
            var all = layout.GetComponentsInChildren<ClanChecklistSection>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null || s.transform.parent != layout.transform) { continue; }
                if (!s.gameObject.activeSelf) { continue; }
                if (IsNightmare(GetBoundClass(s))) { return true; }
            }
            return false;
        }

        /// <summary>Initialize 再跑一遍之前，清掉上次我们补的克隆，免得补出第二个梦魇块。
        /// 只认名字 + 挂着梦魇的块，不碰游戏自己生成的任何东西。</summary>
        internal static void PurgeClonesUnder(Component root)
        {
            // Searches the whole subtree, not just direct children, so clones under either DLC
            // layout are caught. The page's registry still holds the destroyed objects until
            // PurgeStaleClones removes those null entries.
            if (root == null) { return; }
            try
            {
                // Targets are collected first and destroyed afterwards, so nothing is destroyed
                // during the search.
                var doomed = new List<GameObject>();
                var all = root.GetComponentsInChildren<ClanChecklistSection>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var s = all[i];
                    if (s == null || s.gameObject.name != CloneName) { continue; }
                    if (!IsNightmare(GetBoundClass(s))) { continue; }
                    doomed.Add(s.gameObject);
                }
                for (int i = 0; i < doomed.Count; i++)
                {
                    UnityEngine.Object.DestroyImmediate(doomed[i]);
                }
                if (doomed.Count > 0)
                {
                    Plugin.Logger.LogInfo(
                        "[CompendiumClan] 进入前清掉上次补的梦魇块 " + doomed.Count + " 个（复原复用池）。");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 进入前清理失败：" + ex);
            }
        }

        private static LayoutGroup PickLayout(DlcChecklistPage page)
        {
            // Read afresh on every call, not cached like the fields at the top of this class.
            var all = AccessTools.Field(typeof(DlcChecklistPage), "clanSectionsLayoutAllDlcClans")
                ?.GetValue(page) as LayoutGroup;
            var starting = AccessTools.Field(typeof(DlcChecklistPage), "clanSectionsLayoutStartingDlcClans")
                ?.GetValue(page) as LayoutGroup;

            // Prefers the active all-DLC-clans layout, then the active starting one. Only when
            // neither is active does it re-enable a layout.
            if (all != null && all.gameObject.activeSelf) { return all; }
            if (starting != null && starting.gameObject.activeSelf) { return starting; }

            // 两个布局都没启用时，重新启用一个（优先起始 DLC 氏族布局），
            // 氏族块才会被摆出来。
            var layout = starting ?? all;
            if (layout != null)
            {
                layout.gameObject.SetActive(true);
                Plugin.Logger.LogInfo("[CompendiumClan] 第 2 页原本没有氏族，重新启用布局 " + layout.name + "。");
            }
            return layout;
        }

        /// <summary>
        /// 清掉克隆块里多余的胜利项，只留一个当 PopulateViewList 的克隆源。
        /// 优先留主布局里的那个；主布局里没有时，把 Crew 栏里的一个搬到主布局。
        /// </summary>
        private static void TrimStaleVictoryItems(ClanChecklistSection clone)
        {
            try
            {
                // Both victory layouts are private fields. A missing field leaves the matching
                // local null, which the steps below handle.
                var primary = AccessTools.Field(typeof(ClanChecklistSection), "subclanVictoryLayout")
                    ?.GetValue(clone) as LayoutGroup;
                var crew = AccessTools.Field(typeof(ClanChecklistSection), "subclanVictoryLayoutCrew")
                    ?.GetValue(clone) as LayoutGroup;

                // Child counts are taken before any change, for the summary log only.
                int primaryBefore = primary == null ? 0 : primary.transform.childCount;
                int crewBefore = crew == null ? 0 : crew.transform.childCount;

                // 先挑一个留下来当模板：优先留在主布局里；主布局为空时才把 Crew 栏里的搬过来。
                SubclanVictoryItem picked = null;
                if (primary != null)
                {
                    // includeInactive is true, and the first match in depth-first order is kept.
                    picked = primary.GetComponentInChildren<SubclanVictoryItem>(true);
                }
                if (picked == null && crew != null)
                {
                    picked = crew.GetComponentInChildren<SubclanVictoryItem>(true);
                    if (picked != null && primary != null)
                    {
                        // The crew item moves into the primary layout while keeping its world
                        // position. With no primary layout, it stays in the crew column.
                        picked.transform.SetParent(primary.transform, true);
                    }
                }
                if (picked == null)
                {
                    Plugin.Logger.LogWarning("[CompendiumClan] 模板块里找不到任何胜利项，无法给 PopulateViewList 留模板。");
                    return;
                }

                // 除留下的那个外，不论挂在哪里、是否激活，全部销毁。
                int destroyed = 0;
                // Searches the whole clone, so victory items outside both layouts are destroyed
                // too. For example, 3 primary items and 2 crew items keep the first primary item
                // and destroy 4.
                var all = clone.GetComponentsInChildren<SubclanVictoryItem>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var item = all[i];
                    // Only the picked item survives to serve as the clone source for
                    // PopulateViewList.
                    if (item == null || item == picked) { continue; }
                    UnityEngine.Object.DestroyImmediate(item.gameObject);
                    destroyed++;
                }

                Plugin.Logger.LogInfo(
                    "[CompendiumClan] 克隆体清理：主布局 " + primaryBefore + " 项 / Crew 栏 " + crewBefore + " 项" +
                    " → 销毁 " + destroyed + " 项，保留 1 项当模板。");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 清理克隆体胜利项失败：" + ex);
            }
        }

        /// <summary>
        /// Diagnostics only. Any failure is swallowed so that logging cannot affect the clone.
        /// </summary>
        private static void LogVictoryCounts(string tag, ClanChecklistSection section)
        {
            try
            {
                var primary = AccessTools.Field(typeof(ClanChecklistSection), "subclanVictoryLayout")
                    ?.GetValue(section) as LayoutGroup;
                var crew = AccessTools.Field(typeof(ClanChecklistSection), "subclanVictoryLayoutCrew")
                    ?.GetValue(section) as LayoutGroup;

                Plugin.Logger.LogInfo(
                    "[CompendiumClan] " + tag + "：主布局 " + (primary?.transform.childCount ?? 0) + " 项，" +
                    "Crew 栏 " + (crew?.transform.childCount ?? 0) + " 项。");

                var all = section.GetComponentsInChildren<SubclanVictoryItem>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var item = all[i];
                    if (item == null) { continue; }
                    string cls = "-";
                    // Guarded on its own, so one item with unreadable data still lets the rest be
                    // logged.
                    try { cls = item.data?.subClassData?.name ?? "(空)"; }
                    catch { cls = "(读取失败)"; }
                    Plugin.Logger.LogInfo(
                        "[CompendiumClan]     · " + cls + " active=" + item.gameObject.activeSelf +
                        " parent=" + item.transform.parent?.name);
                }
            }
            catch { /* 纯日志辅助，失败无关紧要 */ }
        }

        /// <summary>
        /// 找克隆模板：先取布局下的块；没有时找一个场景里的实例，
        /// 不用预制体资产。
        /// </summary>
        private static ClanChecklistSection FindTemplate(LayoutGroup layout)
        {
            // includeInactive is true, and the first section in hierarchy order is returned.
            var under = layout.GetComponentsInChildren<ClanChecklistSection>(true);
            if (under.Length > 0) { return under[0]; }

            // FindObjectsOfTypeAll also returns prefab assets. Keeping only objects whose scene is
            // valid restricts the result to instances in loaded scenes.
            var all = Resources.FindObjectsOfTypeAll<ClanChecklistSection>();
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null) { continue; }
                if (s.gameObject.scene.IsValid()) { return s; }
            }
            return null;
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 第 1 页：职业 + 氏族清单
    // ─────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(StandardChecklistPage), "Initialize")]
    internal static class StandardChecklistPageClanPatch
    {
        private static bool Prepare()
        {
            return PatchGuard.Method(typeof(StandardChecklistPage), "Initialize",
                "[CompendiumClan]", "图鉴第 1 页排版修正关闭");
        }

        [HarmonyPostfix]
        private static void Postfix(StandardChecklistPage __instance, SaveManager saveManager)
        {
            try
            {
                // Both clan layouts are read by reflection on every call. A missing field gives
                // null, and that layout is skipped.
                var starting = AccessTools.Field(typeof(StandardChecklistPage), "clanSectionsLayoutStartingClans")
                    ?.GetValue(__instance) as Component;
                var all = AccessTools.Field(typeof(StandardChecklistPage), "clanSectionsLayoutAllClans")
                    ?.GetValue(__instance) as Component;
                // Only active layouts are processed, so a Nightmare section in an inactive layout
                // is left as it is.
                if (starting != null && starting.gameObject.activeSelf)
                {
                    CompendiumClanChecklistHelper.HideNightmareAndLog(starting);
                }
                if (all != null && all.gameObject.activeSelf)
                {
                    CompendiumClanChecklistHelper.HideNightmareAndLog(all);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 第 1 页处理失败：" + ex);
            }
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 第 2 页：DLC 氏族清单
    // ─────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(DlcChecklistPage), "Initialize")]
    internal static class DlcChecklistPageClanPatch
    {
        private static bool Prepare()
        {
            return PatchGuard.Method(typeof(DlcChecklistPage), "Initialize",
                "[CompendiumClan]", "图鉴第 2 页补块关闭");
        }

        [HarmonyPrefix]
        private static void Prefix(DlcChecklistPage __instance)
        {
            // Runs before Initialize, so clones from the last visit are gone before the game
            // refills the page.
            try { CompendiumClanChecklistHelper.PurgeClonesUnder(__instance); }
            catch (Exception ex) { Plugin.Logger.LogWarning("[CompendiumClan] 第 2 页进入前处理失败：" + ex); }
        }

        [HarmonyPostfix]
        private static void Postfix(DlcChecklistPage __instance, SaveManager saveManager)
        {
            try
            {
                // Runs after Initialize has built the game's sections, using the same SaveManager
                // the game was given.
                CompendiumClanChecklistHelper.AddToDlcPage(__instance, saveManager);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[CompendiumClan] 第 2 页处理失败：" + ex);
            }
        }
    }
}
