using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Microsoft.Extensions.Configuration;
using TrainworksReloaded.Core;
using TrainworksReloaded.Core.Extensions;
using TrainworksReloaded.Core.Interfaces;

namespace NightmareClan.Plugin;

/// <summary>
/// The same "TorsaLor.NightmareClan" string is also the log source, the Railhead builder key and
/// the Harmony id below; change them together.
/// </summary>
[BepInPlugin("TorsaLor.NightmareClan", "NightmareClan", "0.5.0")]
[BepInDependency(TrainworksGuid)]
public class Plugin : BaseUnityPlugin
{
    // Hard dependency: if TRW is missing, BepInEx refuses to load us at all.
    internal const string TrainworksGuid = "TrainworksReloaded.Plugin";

    // Static access to the log for code that holds no plugin instance.
    internal static ManualLogSource Logger = new("TorsaLor.NightmareClan");

    public void Awake()
    {
        // Until here the static field holds a standalone source; from now on static callers log
        // through the source BepInEx created for this plugin.
        Logger = base.Logger;

        // ----- 数据资产：JSON 里的卡牌 / 英雄 / 遗物 / 状态效果等。-----
        // TRW 得按照“依赖顺序”读 — 后面的 JSON 可能引用前面定义的 id，所以顺序要小心。
        try
        {
            // The files are merged in list order, so a file that refers to an id must come after
            // the file that defines it.
            Railhead.GetBuilder().Configure(
                "TorsaLor.NightmareClan",
                c => c.AddMergedJsonFile(new()
                {
                    // 全局设定（翻译表 / 本地化）
                    "json/global.json",
                    // 氏族基础（氏族、徽章、卡框、子类型）
                    "json/clan/clan.json",
                    "json/clan/clan_banner.json",
                    "json/clan/clan_card_frame.json",
                    "json/clan/clan_subtypes.json",
                    // 英雄
                    "json/champions/dreamlord.json",
                    "json/champions/dreamweaver.json",
                    // 卡牌（按稀有度拆分）
                    "json/spells/starter.json",
                    "json/spells/common.json",
                    "json/spells/uncommon.json",
                    "json/spells/rare.json",
                    // 单位（战场 + 草稿召唤）
                    "json/units/banner_units.json",
                    "json/units/draft_units.json",
                    // 状态 / 装备 / 房间 / 诅咒 / 附魔 / 文物
                    "json/equipment/models.json",
                    "json/rooms/rooms.json",
                    "json/curse/bells.json",
                    "json/enhancers/phantom_stone.json",
                    "json/relics/artifacts.json",
                })
            );
            Logger.LogInfo("NightmareClan v0.5.0 数据已注册");
        }
        catch (System.Exception ex)
        {
            // 数据跑丢了就没戏了，至少让玩家看到日志。
            Logger.LogError($"数据注册失败，梦魇氏族不会出现在游戏里：{ex}");
        }

        // ----- 代码补丁：所有 [HarmonyPatch] 类都在 Patches/ 里，PatchAll 会自动收集。-----
        try
        {
            // This block is separate from the data block, so a failed data registration still
            // leaves the visual patches applied.
            var harmony = new Harmony("TorsaLor.NightmareClan");
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // [PatchCheck] 统计被 patch 的方法数，并把几个关键钩子逐个打到日志里，
            // 这样只看 LogOutput.log 就能判断这些钩子有没有真的接上游戏。
            int patched = 0;
            // Only methods patched under this Harmony id are listed, so the count covers this
            // plugin's patches alone.
            foreach (MethodBase method in harmony.GetPatchedMethods())
            {
                patched++;
                string n = method.Name;
                // These names are only logged; if one is absent from the log, that hook was not
                // patched.
                if (n == "FocusCardInternal" || n == "UnFocusCardInternal" || n == "PlayAnyCard")
                {
                    Logger.LogInfo($"[PatchCheck] 已装 {method.DeclaringType?.Name}.{n}");
                }
            }
            Logger.LogInfo($"[PatchCheck] 共 {patched} 个方法被 patch");
        }
        catch (System.Exception ex)
        {
            Logger.LogError($"Harmony 补丁应用失败，部分功能会缺失：{ex}");
        }
    }
}
