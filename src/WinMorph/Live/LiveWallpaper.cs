/*
 * Describes one wallpaper catalog entry that is either a built-in scene or a video, with German
 * and English text and helpers that locate and check its local video copy.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WinMorph.Core;

namespace WinMorph.Live
{
    public sealed class WallItem
    {
        public string Id, NameDe, NameEn, TagDe, TagEn, Group;
        public string Scene;      // built-in render (null → video)
        public string VideoUrl, ThumbUrl;
        public bool Interactive;
        public int SizeMb;
        public string Credit;

        public string Name(bool de) => de ? NameDe : NameEn;
        public string Tag(bool de) => de ? TagDe : TagEn;

        public bool IsVideo => VideoUrl != null;
        public string LocalVideo => Path.Combine(WallCatalog.VideoDir, Id + ".mp4");
        /// <summary>
        /// A video counts as downloaded only when the local file exists and is larger than 100000
        /// bytes.
        /// </summary>
        public bool Downloaded => IsVideo && File.Exists(LocalVideo) && new FileInfo(LocalVideo).Length > 100000;

        public string Spec => Scene != null ? "scene:" + Scene : "video:" + LocalVideo;
    }
}
