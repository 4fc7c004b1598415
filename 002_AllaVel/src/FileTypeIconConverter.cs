/*
 * Maps a file name to an icon for WPF bindings: the extension picks a category, and the category
 * picks either a geometry resource named "IconFile" plus a suffix or a palette brush key. Convert
 * sends the bound value through GeometryFor or BrushFor depending on the converter parameter. Both
 * go through KindOf, which relies on ExtensionOf and IsVolumeNumber, and then look the key up in
 * the current Application's resources through TryRes. No state is kept between calls, so the
 * static helpers can be called directly without a converter instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AllaVel
{
    public sealed class FileTypeIconConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter,
                              CultureInfo culture)
        {
            // A value that is not a string becomes null here, which ExtensionOf turns into an
            // empty extension, so it gets the Generic icon or brush instead of an exception.
            var fileName = value as string;
            // Only the parameter "brush", in any letter case, selects the brush; any other
            // parameter, including none, selects the geometry.
            if (string.Equals(parameter as string, "brush", StringComparison.OrdinalIgnoreCase))
                return BrushFor(fileName);
            return GeometryFor(fileName);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter,
                                  CultureInfo culture)
        {
            // One-way only: an icon cannot be turned back into a file name, so a TwoWay binding on
            // this converter would throw here.
            throw new NotSupportedException();
        }

        private enum Kind
        {
            /// <summary>
            /// Generic is listed first so it is default(Kind), and it is the category for no
            /// extension or one not in the table.
            /// </summary>
            Generic,
            Image, Video, Audio, Pdf, Archive, Disc, Doc, Sheet, Slide, Code,
            Script, Json, Text, Subtitle, Font, Database, Book, Torrent, Design,
            Game, Package, Key, Exe, Apk, Mac
        }

        public static Geometry GeometryFor(string fileName)
        {
            // Generic has the suffix "", so its key is "IconFile" itself; for example "clip.mkv"
            // gives "IconFileVideo".
            var key = "IconFile" + KindSuffix(fileName);
            var g = TryRes<Geometry>(key, null);
            if (g != null) return g;
            // Falls back to the plain "IconFile" geometry when no category-specific resource
            // exists, and returns null if that is missing too.
            return TryRes<Geometry>("IconFile", null);
        }

        public static Brush BrushFor(string fileName)
        {
            // For example "report.PDF" gives Pdf and then "DangerBrush"; an unknown extension
            // gives "TextTertiaryBrush".
            var key = BrushKeyOf(KindOf(fileName));
            // If the category brush is not defined, the neutral "TextTertiaryBrush" is tried, so
            // the result is null only when both are missing.
            return TryRes<Brush>(key, null)
                ?? TryRes<Brush>("TextTertiaryBrush", null);
        }

        public static string BrushKeyFor(string fileName)
        {
            // Returns only the key, without any resource lookup, so it also works when there is no
            // current Application.
            return BrushKeyOf(KindOf(fileName));
        }

        /// <summary>把扩展名分类映射成几何键后缀。</summary>
        private static string KindSuffix(string fileName)
        {
            // Each suffix matches its enum name, so a new category needs a case here and an
            // "IconFile" resource with that suffix.
            switch (KindOf(fileName))
            {
                case Kind.Image: return "Image";
                case Kind.Video: return "Video";
                case Kind.Audio: return "Audio";
                case Kind.Pdf: return "Pdf";
                case Kind.Archive: return "Archive";
                case Kind.Disc: return "Disc";
                case Kind.Doc: return "Doc";
                case Kind.Sheet: return "Sheet";
                case Kind.Slide: return "Slide";
                case Kind.Code: return "Code";
                case Kind.Script: return "Script";
                case Kind.Json: return "Json";
                case Kind.Text: return "Text";
                case Kind.Subtitle: return "Subtitle";
                case Kind.Font: return "Font";
                case Kind.Database: return "Database";
                case Kind.Book: return "Book";
                case Kind.Torrent: return "Torrent";
                case Kind.Design: return "Design";
                case Kind.Game: return "Game";
                case Kind.Package: return "Package";
                case Kind.Key: return "Key";
                case Kind.Exe: return "Exe";
                case Kind.Apk: return "Apk";
                case Kind.Mac: return "Mac";
                default: return "";
            }
        }

        /// <summary>分类 → 调色板画笔键。</summary>
        private static string BrushKeyOf(Kind k)
        {
            // Several categories share a palette brush, for example Image, Sheet, Database,
            // Torrent and Apk all use "SuccessBrush", so colour alone does not identify a
            // category.
            switch (k)
            {
                case Kind.Image: return "SuccessBrush";
                case Kind.Video: return "PrimaryBrush";
                case Kind.Audio: return "WarningBrush";
                case Kind.Pdf: return "DangerBrush";
                case Kind.Archive: return "WarningBrush";
                case Kind.Disc: return "TextSecondaryBrush";
                case Kind.Doc: return "PrimaryBrush";
                case Kind.Sheet: return "SuccessBrush";
                case Kind.Slide: return "WarningBrush";
                case Kind.Code: return "TextSecondaryBrush";
                case Kind.Script: return "TextSecondaryBrush";
                case Kind.Json: return "WarningBrush";
                case Kind.Text: return "TextTertiaryBrush";
                case Kind.Subtitle: return "TextSecondaryBrush";
                case Kind.Font: return "PrimaryBrush";
                case Kind.Database: return "SuccessBrush";
                case Kind.Book: return "PrimaryBrush";
                case Kind.Torrent: return "SuccessBrush";
                case Kind.Design: return "DangerBrush";
                case Kind.Game: return "WarningBrush";
                case Kind.Package: return "WarningBrush";
                case Kind.Key: return "DangerBrush";
                case Kind.Exe: return "TextSecondaryBrush";
                case Kind.Apk: return "SuccessBrush";
                case Kind.Mac: return "TextSecondaryBrush";
                default: return "TextTertiaryBrush";
            }
        }

        private static Kind KindOf(string fileName)
        {
            // ExtensionOf returns lowercase text, so the case labels below only need lowercase
            // forms.
            var ext = ExtensionOf(fileName);
            if (ext.Length == 0) return Kind.Generic;
            // Checked before the table, so a split-archive part such as "backup.7z.001" (extension
            // "001") is an Archive.
            if (IsVolumeNumber(ext)) return Kind.Archive;
            // The extension is compared against the whole table; "ts" is treated as Video and
            // "key" as Slide.
            switch (ext)
            {
                case "jpg": case "jpeg": case "jpe": case "png": case "gif":
                case "bmp": case "webp": case "svg": case "ico": case "tif":
                case "tiff": case "heic": case "heif": case "avif": case "raw":
                case "cr2": case "nef": case "arw": case "dng":
                    return Kind.Image;

                case "mp4": case "mkv": case "avi": case "mov": case "wmv":
                case "flv": case "rmvb": case "rm": case "ts": case "m2ts":
                case "mts": case "webm": case "m4v": case "mpg": case "mpeg":
                case "3gp": case "vob": case "f4v": case "m2v": case "ogv":
                    return Kind.Video;

                case "mp3": case "flac": case "wav": case "aac": case "m4a":
                case "ogg": case "wma": case "ape": case "opus": case "aiff":
                case "mid": case "midi": case "amr": case "ac3": case "dts":
                case "dsf": case "wv": case "tta":
                    return Kind.Audio;

                case "pdf":
                    return Kind.Pdf;

                case "zip": case "rar": case "7z": case "tar": case "gz":
                case "tgz": case "bz2": case "xz": case "zst": case "lz4":
                case "cab": case "arj": case "lzh": case "z": case "lz":
                case "ace": case "r00":
                    return Kind.Archive;

                case "iso": case "img": case "nrg": case "mdf": case "mds":
                case "bin": case "cue": case "vcd": case "udf": case "toast":
                    return Kind.Disc;

                case "doc": case "docx": case "rtf": case "odt": case "pages":
                case "wps": case "dot": case "dotx": case "wpd": case "abw":
                    return Kind.Doc;

                case "epub": case "mobi": case "azw": case "azw3": case "fb2":
                case "djvu": case "cbz": case "cbr": case "ibooks":
                    return Kind.Book;

                case "xls": case "xlsx": case "csv": case "ods": case "numbers":
                case "et": case "tsv": case "xlsm": case "xlsb":
                    return Kind.Sheet;

                case "ppt": case "pptx": case "odp": case "key": case "dps":
                case "pps": case "ppsx": case "potx":
                    return Kind.Slide;

                case "txt": case "log": case "md": case "markdown": case "nfo":
                case "me": case "readme": case "rst": case "tex":
                    return Kind.Text;

                case "srt": case "ass": case "ssa": case "vtt": case "lrc":
                case "sub": case "idx": case "smi": case "ttml":
                    return Kind.Subtitle;

                case "ttf": case "otf": case "woff": case "woff2": case "eot":
                case "fon": case "fnt": case "ttc":
                    return Kind.Font;

                case "db": case "sqlite": case "sqlite3": case "mdb": case "accdb":
                case "dbf": case "sql": case "ldf": case "parquet": case "ndf":
                    return Kind.Database;

                case "json": case "jsonl": case "json5": case "plist":
                    return Kind.Json;

                case "cs": case "vb": case "js": case "mjs": case "tsx": case "jsx":
                case "py": case "java": case "c": case "h": case "cpp": case "cc":
                case "hpp": case "go": case "rs": case "php": case "rb": case "swift":
                case "kt": case "kts": case "scala": case "lua": case "pl": case "pm":
                case "dart": case "html": case "htm": case "css": case "scss":
                case "less": case "vue": case "svelte": case "zig": case "nim":
                case "hx": case "xml": case "xaml": case "xsd": case "xsl":
                case "svgz":
                    return Kind.Code;

                case "sh": case "bash": case "zsh": case "fish": case "ksh":
                case "bat": case "cmd": case "ps1": case "psm1": case "vbs":
                case "pyw": case "awk": case "sed": case "tcl": case "ahk":
                    return Kind.Script;

                // Configuration formats share the Json category, so they show the same icon and
                // brush as JSON files.
                case "yaml": case "yml": case "toml": case "ini": case "cfg":
                case "conf": case "properties": case "env": case "editorconfig":
                    return Kind.Json;

                case "torrent": case "magnet": case "metalink": case "mgt":
                    return Kind.Torrent;

                case "psd": case "psb": case "ai": case "sketch": case "fig":
                case "xd": case "cdr": case "afdesign": case "afphoto":
                case "aseprite": case "ase": case "tga": case "xcf":
                    return Kind.Design;

                case "nes": case "snes": case "smc": case "gba": case "gbc":
                case "nds": case "3ds": case "cia": case "nsp": case "xci":
                case "wbfs": case "wad": case "rom": case "save":
                    return Kind.Game;

                case "mcpack": case "mcworld": case "mcaddon": case "omod":
                case "pak": case "vpk": case "pbo": case "unity3d": case "bundle":
                    return Kind.Package;

                case "pem": case "crt": case "cer": case "p12": case "pfx":
                case "ppk": case "keystore": case "jks": case "asc":
                    return Kind.Key;

                case "apk": case "aab": case "apks": case "xapk": case "apkm":
                    return Kind.Apk;

                case "dmg": case "pkg": case "mpkg": case "app": case "ipa":
                    return Kind.Mac;

                case "exe": case "msi": case "appx": case "msix": case "msixbundle":
                case "deb": case "rpm": case "jar": case "flatpak": case "appimage":
                case "snap": case "run": case "elf": case "so":
                    return Kind.Exe;
            }
            // Any extension not in the table, such as "xyz", gets the Generic icon.
            return Kind.Generic;
        }

        private static string ExtensionOf(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            // The last dot is used, so "a.tar.gz" gives "gz" and ends up as Archive.
            int dot = fileName.LastIndexOf('.');
            // No dot, or a trailing dot as in "file.", means there is no extension.
            if (dot < 0 || dot == fileName.Length - 1) return "";
            // 同时排除隐藏文件：文件名以 '.' 开头的点不单位分隔扩展名
            if (dot == 0) return "";
            var ext = fileName.Substring(dot + 1);
            // Any extension longer than 12 characters, the longest in the table ("editorconfig"),
            // is treated as none. For example, "a.final-draft-v2" (14 characters) gives "".
            if (ext.Length > 12) return "";
            // Lowercasing happens after the length check, so "Photo.JPG" gives "jpg" while
            // overlong extensions are still dropped.
            return ext.ToLowerInvariant();
        }

        private static bool IsVolumeNumber(string ext)
        {
            // Only exactly three characters count, so "01" and "0001" are not volume numbers.
            if (ext == null || ext.Length != 3) return false;
            for (int i = 0; i < ext.Length; i++)
            {
                // Each character must be an ASCII digit; "3gp" fails on 'g' and stays Video.
                if (ext[i] < '0' || ext[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Every failure path returns the fallback: an empty key, no running Application (for
        /// example outside a WPF app), a missing resource, a resource of another type (the as-cast
        /// gives null), or an exception from the lookup.
        /// </summary>
        private static T TryRes<T>(string key, T fallback) where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(key)) return fallback;
                var app = System.Windows.Application.Current;
                if (app == null) return fallback;
                // TryFindResource searches the application's resources, including merged
                // dictionaries, and returns null instead of throwing when the key is not found.
                var r = app.TryFindResource(key) as T;
                return r ?? fallback;
            }
            catch
            {
                // Catching everything means a failed lookup only shows the fallback and never
                // breaks the binding.
                return fallback;
            }
        }
    }
}
