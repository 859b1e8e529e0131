/*
 * Loads PNG effect textures from a textures/fx folder beside the plugin assembly. It returns null
 * on any failure, so every caller must handle a missing texture.
 */
using System;
using System.IO;
using UnityEngine;

namespace NightmareClan.Plugin.Common
{
    /// <summary>本程序集共用的 FX 贴图加载入口 + 贴图位置解析。</summary>
    internal static class FxTexture
    {
        /// <summary>FX 贴图子目录,各组件再拼文件名。</summary>
        internal const string FxDir = "textures/fx";

        /// <summary>
        /// 从程序集同级 textures/fx/ 下读一张 PNG(双线性过滤;repeat=true 时用 Repeat 环绕,
        /// 否则 Clamp)。找不到文件或解码失败返回 null 并打 [logTag] 前缀的警告。
        /// </summary>
        internal static Texture2D Load(string fileName, string textureName, string logTag, bool repeat = false)
        {
            string path = Path.Combine(ResolveFxDir(), fileName);
            try
            {
                if (!File.Exists(path))
                {
                    Plugin.Logger.LogWarning($"{logTag} 找不到贴图: {path}");
                    return null;
                }
                // LoadImage replaces the 2x2 size with the PNG's own dimensions. Mipmaps are
                // disabled.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    Plugin.Logger.LogWarning($"{logTag} 贴图加载失败 {path}");
                    return null;
                }
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                tex.name = textureName;
                return tex;
            }
            catch (Exception ex)
            {
                // Read and decode exceptions are logged with the path and give null, the same
                // result as a missing file.
                Plugin.Logger.LogWarning($"{logTag} 贴图加载失败 {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 解析 textures/fx/ 的位置:程序集所在目录下的 textures/fx。
        /// </summary>
        private static string ResolveFxDir()
        {
            // If the assembly location has no directory part, the result is a relative path,
            // resolved against the current working directory.
            string assemblyDir = Path.GetDirectoryName(typeof(FxTexture).Assembly.Location) ?? string.Empty;
            return Path.Combine(assemblyDir, FxDir);
        }
    }
}
