using System;
using System.Text;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Tests share the plug-in's patches, its static log and the engine's objects, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NightmareClan.Tests;

/// <summary>
/// Loads the plug-in once for the test run, as the mod loader does: adds Plugin to a new GameObject
/// and the engine runs its Awake.
/// </summary>
public sealed class PluginFixture
{
    public static readonly LogCapture Log = LogCapture.Install();

    public PluginFixture()
    {
        LoadLog = Load();
    }

    public string LoadLog { get; }

    /// <summary>
    /// PatchAll patches again on every load, so the plug-in's earlier patches are removed first.
    /// Returns what the load logged.
    /// </summary>
    public static string Load()
    {
        int mark = Log.Mark();
        new Harmony("TorsaLor.NightmareClan").UnpatchAll("TorsaLor.NightmareClan");
        new GameObject("NightmareClan").AddComponent<NightmareClan.Plugin.Plugin>();
        return Log.Since(mark);
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}

/// <summary>
/// Keeps everything written to standard output, where the loader's log writes.
/// </summary>
public sealed class LogCapture : TextWriter
{
    private readonly StringBuilder _text = new();

    public override Encoding Encoding => Encoding.UTF8;

    public static LogCapture Install()
    {
        var capture = new LogCapture();
        Console.SetOut(capture);
        return capture;
    }

    public override void Write(char value)
    {
        lock (_text) _text.Append(value);
    }

    public override void Write(string value)
    {
        lock (_text) _text.Append(value);
    }

    public int Mark()
    {
        lock (_text) return _text.Length;
    }

    public string Since(int mark)
    {
        lock (_text) return _text.ToString(mark, _text.Length - mark);
    }
}
