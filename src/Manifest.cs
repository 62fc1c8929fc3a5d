/*
 * Describes the manifest the Gallery serves and each wallpaper it lists. The properties are
 * init-only, so a manifest is not changed after it is built.
 */
using System.Text.Json.Serialization;

namespace CyteTec.WallChanger
{
    /// <summary>The manifest the Gallery serves.</summary>
    sealed partial class Manifest
    {
        public string Generator { get; init; } = "";
        public string Url { get; init; } = "";
        public List<Wallpaper> Wallpapers { get; init; } = new();

        /// <summary>The wallpapers by key - what state and the bags are filed under.</summary>
        public Dictionary<string, Wallpaper> ByKey { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One wallpaper in the manifest.</summary>
    sealed class Wallpaper
    {
        public string File { get; init; } = "";
        public string Url { get; init; } = "";

        /// <summary>The wallpaper's tags.</summary>
        public List<string> Tags { get; init; } = new();
        /// <summary>
        /// Identifies the wallpaper in State.Current, in the bags and in the downloaded file's
        /// name.
        /// </summary>
        public string Key { get; init; } = "";
        
        public bool Mature { get; init; }

        /// <summary>Bytes; <see cref="Gallery.Download"/> skips re-download if we have it already.</summary>
        public long Size { get; init; } = 0;
    }
}
