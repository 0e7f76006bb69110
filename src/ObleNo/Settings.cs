/*
 * Keeps the game's launch options as values under KeyPath in the current user's registry hive.
 * Every read and write goes through ReadDword and WriteDword, and each write is checked by reading
 * the value back. DetectHive reads four bytes of the game executable to report which hive it
 * names. ImportLegacyOptions copies values from the 32-bit machine-wide key into the user key, but
 * only while no display mode is stored there. Choices builds the screen-size list from a fixed
 * table, the desktop size and the stored size, and NormaliseTexture maps any stored texture value
 * to a quality and says whether LOW must be written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ObleNo
{
    internal enum DisplayMode { Fullscreen = 0, Windowed = 1 }

    internal enum OptionsHive { Unknown = 0, CurrentUser = 1, LocalMachine = 2 }

    internal enum TextureQuality { Auto = 0, High = 1, Low = 2 }

    internal static class GameSettings
    {
        public const string KeyPath = @"SOFTWARE\N-Log Soft\Bots";

        public const string DisplayValue = "Use Windows Mode";
        public const string TextureValue = "Graphic Texture";
        public const string WidthValue  = "Screen Width";
        public const string HeightValue = "Screen Height";

        public const int DefaultWidth  = 800;
        public const int DefaultHeight = 600;

        /// <summary>
        /// Returns Unknown for a missing path, a file that is too short, a short read, any
        /// exception, or a value other than the two recognised ones, so callers cannot tell these
        /// cases apart.
        /// </summary>
        public static OptionsHive DetectHive(string gameExePath)
        {
            try
            {
                if (string.IsNullOrEmpty(gameExePath) || !File.Exists(gameExePath))
                    return OptionsHive.Unknown;
                byte[] raw = new byte[4];
                using (FileStream fs = File.OpenRead(gameExePath))
                {
                    // The file needs the four bytes at HiveOffset through HiveOffset + 3, so its
                    // length must be at least HiveOffset + 4.
                    if (fs.Length < HiveOffset + 4) return OptionsHive.Unknown;
                    fs.Seek(HiveOffset, SeekOrigin.Begin);
                    if (fs.Read(raw, 0, 4) != 4) return OptionsHive.Unknown;
                }
                // The bytes are assembled little-endian, so bytes 01 00 00 80 give 0x80000001 and
                // map to CurrentUser.
                uint v = (uint)(raw[0] | (raw[1] << 8) | (raw[2] << 16) | (raw[3] << 24));
                if (v == 0x80000001u) return OptionsHive.CurrentUser;
                if (v == 0x80000002u) return OptionsHive.LocalMachine;
                return OptionsHive.Unknown;
            }
            catch { return OptionsHive.Unknown; }
        }

        private const long HiveOffset = 0x221E4L;

        /// <summary>
        /// Returns null for a missing key, a missing value or any failure, so every caller treats
        /// all three as "not recorded".
        /// </summary>
        private static int? ReadDword(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, false))
                {
                    if (k == null) return null;
                    object v = k.GetValue(name, null);
                    if (v == null) return null;
                    // A REG_SZ holding "2" reads back as the string "2"; a straight cast
                    // to int throws and silently reads as "no resolution recorded", which
                    // would hand the user back the launcher's default resolution with no
                    // indication why. Convert, rather than assume the value kind.
                    return Convert.ToInt32(v);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null on success and otherwise a message for the user. The value is always stored
        /// as a DWORD, whatever kind was there before.
        /// </summary>
        private static string WriteDword(string name, int value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    if (k == null) return "could not open the settings key";
                    k.SetValue(name, value, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { return "could not save the setting: " + ex.Message; }
            // Read it back rather than trust the write.
            int? back = ReadDword(name);
            // A read-back that fails also counts as not sticking, because ReadDword reports a
            // failure as null.
            if (back == null || back != value)
                return "the setting did not stick (wrote " + value + ", read back " + (back == null ? "nothing" : back.Value.ToString()) + ")";
            return null;
        }

        public static DisplayMode ReadDisplayMode()
        {
            int? v = ReadDword(DisplayValue);
            // Any nonzero stored value, not only 1, reads as Windowed. Missing or unreadable reads
            // as Fullscreen.
            if (v == null || v.Value == 0) return DisplayMode.Fullscreen;
            return DisplayMode.Windowed;
        }

        public static int? ReadTextureRaw() { return ReadDword(TextureValue); }

        public static string WriteDisplayMode(DisplayMode mode)
        {
            return WriteDword(DisplayValue, (int)mode);
        }

        public static string WriteTexture(TextureQuality q)
        {
            return WriteDword(TextureValue, (int)q);
        }

        public static Resolution ReadResolution()
        {
            int? w = ReadDword(WidthValue);
            int? h = ReadDword(HeightValue);
            // Each side falls back on its own, so a stored width of 1024 with no height gives
            // 1024x600. Zero or negative values also fall back.
            int width  = (w.HasValue && w.Value > 0) ? w.Value : DefaultWidth;
            int height = (h.HasValue && h.Value > 0) ? h.Value : DefaultHeight;
            return new Resolution(width, height, "");
        }

        public static string WriteResolution(Resolution r)
        {
            if (r.Width <= 0 || r.Height <= 0) return "not a usable screen size";
            // Height is written first. If it fails, width is left untouched, but if the width
            // write then fails, the new height is already stored.
            string e = WriteDword(HeightValue, r.Height);
            if (e != null) return e;
            return WriteDword(WidthValue, r.Width);
        }

        //
        // The sizes offered. Anything larger than the desktop is dropped.
        //
        public static Resolution[] Choices(int screenW, int screenH, Resolution current)
        {
            int[][] proposed = new int[][] {
                new int[] { 800,  600 },
                new int[] { 1024, 768 },
                new int[] { 1152, 864 },
                new int[] { 1280, 720 },
                new int[] { 1280, 960 },
                new int[] { 1280, 1024 },
                new int[] { 1366, 768 },
                new int[] { 1440, 900 },
                new int[] { 1600, 900 },
                new int[] { 1600, 1200 },
                new int[] { 1680, 1050 },
                new int[] { 1920, 1080 },
                new int[] { 1920, 1200 },
                new int[] { 2560, 1440 }
            };
            List<Resolution> list = new List<Resolution>();
            foreach (int[] p in proposed)
            {
                // A desktop size of zero or less on either side turns the filter off, so all
                // fourteen sizes are kept and no desktop entry is added.
                if (screenW > 0 && screenH > 0 && (p[0] > screenW || p[1] > screenH)) continue;
                list.Add(new Resolution(p[0], p[1], (p[0] == DefaultWidth && p[1] == DefaultHeight) ? "default" : ""));
            }
            // For a 1366x768 desktop with 800x600 stored, the kept sizes are 800x600 (default),
            // 1024x768, 1280x720 and 1366x768. 1152x864 and 1280x960 fail the height check.
            // 1366x768 matches the desktop, so it gets the "desktop" note instead of being added
            // again.
            if (screenW > 0 && screenH > 0)
            {
                Resolution desk = new Resolution(screenW, screenH, "desktop");
                int idx = IndexOf(list, desk);
                // A size that already has a note keeps it: an 800x600 desktop gives "default,
                // desktop".
                if (idx >= 0) { Resolution r = list[idx]; r.Note = string.IsNullOrEmpty(r.Note) ? "desktop" : r.Note + ", desktop"; list[idx] = r; }
                else list.Add(desk);
            }
            // Never offer fewer than what is recorded.
            if (IndexOf(list, current) < 0)
                list.Add(new Resolution(current.Width, current.Height, "current"));
            // Sorts by width and then by height, so 1280x720 comes before 1280x960 and the sizes
            // added at the end fall into place.
            list.Sort(delegate(Resolution a, Resolution b)
            {
                return a.Width == b.Width ? a.Height.CompareTo(b.Height) : a.Width.CompareTo(b.Width);
            });
            return list.ToArray();
        }

        private static int IndexOf(List<Resolution> list, Resolution r)
        {
            // Matching uses Same rather than list position, so the stored size and the desktop
            // size are each added at most once.
            for (int i = 0; i < list.Count; i++) if (list[i].Same(r)) return i;
            return -1;
        }

        // Returns the quality to run at; needsWrite is set when LOW should be
        // written over a missing, AUTO or unrecognised value.
        public static TextureQuality NormaliseTexture(out bool needsWrite, out string reason)
        {
            // Only 1 (High) and 2 (Low) are kept as they are. Missing, 0 (Auto) or any other
            // number such as 7 all give Low with needsWrite set.
            int? raw = ReadTextureRaw();
            if (raw == null)
            {
                needsWrite = true;
                reason = "no texture setting on this machine yet - defaulting to LOW, the compatible path";
                return TextureQuality.Low;
            }
            if (raw.Value == (int)TextureQuality.High)
            {
                needsWrite = false;
                reason = "keeping the existing HIGH setting";
                return TextureQuality.High;
            }
            if (raw.Value == (int)TextureQuality.Low)
            {
                needsWrite = false;
                reason = "keeping the existing LOW setting";
                return TextureQuality.Low;
            }
            if (raw.Value == (int)TextureQuality.Auto)
            {
                needsWrite = true;
                reason = "replacing the legacy AUTO probe with LOW";
                return TextureQuality.Low;
            }
            needsWrite = true;
            reason = "the stored value " + raw.Value + " is not a texture quality this client understands - writing LOW";
            return TextureQuality.Low;
        }

        //
        // Only ever copies *into* HKCU, and refuses to if a display mode is already
        // there.
        //
        public static bool ImportLegacyOptions()
        {
            try
            {
                // A display-mode value in the user key means options already exist there, so the
                // import is skipped and nothing is overwritten.
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(KeyPath, false))
                {
                    if (existing != null && Array.IndexOf(existing.GetValueNames(), DisplayValue) >= 0)
                        return false;
                }
            }
            catch { return false; }

            int copied = 0;
            try
            {
                // Registry32 opens the 32-bit view of the machine hive, so on 64-bit Windows the
                // copy reads the 32-bit key.
                using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey legacy = view.OpenSubKey(KeyPath, false))
                {
                    if (legacy == null) return false;
                    using (RegistryKey dest = Registry.CurrentUser.CreateSubKey(KeyPath))
                    {
                        if (dest == null) return false;
                        foreach (string name in legacy.GetValueNames())
                        {
                            // The unnamed default value is skipped. Each named value keeps its
                            // original registry kind.
                            if (String.IsNullOrEmpty(name)) continue;
                            dest.SetValue(name, legacy.GetValue(name), legacy.GetValueKind(name));
                            copied++;
                        }
                    }
                }
            }
            catch { return false; }
            // An exception partway through the copy returns false even though some values may
            // already have been written.
            return copied > 0;
        }
    }
}
