/*
 * Checks the plug-in's load through the log it writes. The first test reads the log captured when
 * the shared collection fixture loaded the plug-in. It expects the registration line, no error
 * entries, three named patch targets, a total of 11 patched methods and one configuration value.
 * The second test loads again with a data file renamed away, and expects the data error while all
 * 11 patches still install.
 */
using System.IO;
using TrainworksReloaded.Core;
using Xunit;

namespace NightmareClan.Tests;

[Collection("Plugin")]
public class PluginLoadTests
{
    private readonly PluginFixture _fixture;

    public PluginLoadTests(PluginFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void Awake_RegistersTheDataAndPatchesAllElevenTargets()
    {
        string log = _fixture.LoadLog;

        Assert.Contains("NightmareClan v0.5.0 数据已注册", log);
        Assert.DoesNotContain("[Error", log);
        Assert.Contains("[PatchCheck] 已装 CommonSelectionBehavior.FocusCardInternal", log);
        Assert.Contains("[PatchCheck] 已装 CommonSelectionBehavior.UnFocusCardInternal", log);
        Assert.Contains("[PatchCheck] 已装 CardManager.PlayAnyCard", log);
        Assert.Contains("[PatchCheck] 共 11 个方法被 patch", log);
        // The colon path reads the id of entry 0 under character_trigger_types in the plug-in's
        // configuration.
        var data = Railhead.GetBuilder().configurations["TorsaLor.NightmareClan"];
        Assert.Equal("on_blight_played", data["character_trigger_types:0:id"]);
    }

    [Fact]
    public void Awake_WithADataFileMissing_LogsTheDataErrorAndStillPatches()
    {
        string dir = Path.GetDirectoryName(typeof(NightmareClan.Plugin.Plugin).Assembly.Location);
        string file = Path.Combine(dir, "json", "rooms", "rooms.json");
        // The rename makes the rooms data file missing for this load only. The finally block
        // renames it back, because later loads in the collection need the data present.
        File.Move(file, file + ".off");
        try
        {
            string log = PluginFixture.Load();

            Assert.Contains("数据注册失败", log);
            Assert.DoesNotContain("数据已注册", log);
            Assert.Contains("[PatchCheck] 共 11 个方法被 patch", log);
        }
        finally
        {
            File.Move(file + ".off", file);
        }
    }
}
