/*
 * Serves as the Prepare check for patches: returns true only when AccessTools finds the named
 * method, otherwise logs a warning with the tag and consequence and returns false.
 */
using HarmonyLib;

namespace NightmareClan.Plugin.Patches;

internal static class PatchGuard
{
    internal static bool Method(System.Type type, string method, string logTag, string consequence)
    {
        try
        {
            if (AccessTools.Method(type, method) != null)
            {
                return true;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"{logTag} 自检 {type.Name}.{method} 抛异常：{e.Message}");
            return false;
        }
        Plugin.Logger.LogWarning($"{logTag} 找不到 {type.Name}.{method}，{consequence}");
        return false;
    }
}
