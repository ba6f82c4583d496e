/*
 * Loads four font weights from embedded manifest resources into separate private font collections
 * and hands out Font objects with fallbacks. Initialize loads everything once, and Body and
 * Display call it themselves, so callers need not call it first. Each resource's bytes are pinned
 * and their handles kept in a static list, because GDI+ and GDI are both given a raw pointer into
 * the array. When a collection yields no usable family, the factory methods try the next
 * collection and finally an installed system font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RustPluginUpdaterNet48
{
    internal static class EmbeddedFonts
    {
        private static readonly PrivateFontCollection RegularCollection = new PrivateFontCollection();
        private static readonly PrivateFontCollection MediumCollection = new PrivateFontCollection();
        private static readonly PrivateFontCollection SemiBoldCollection = new PrivateFontCollection();
        private static readonly PrivateFontCollection ExtraBoldCollection = new PrivateFontCollection();
        /// <summary>
        /// Holds the pin handles so the font byte arrays stay fixed in memory; nothing in this
        /// class frees them.
        /// </summary>
        private static readonly List<GCHandle> Handles = new List<GCHandle>();
        private static bool _initialized;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);

        public static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before loading, so a resource that fails to load is not retried on
            // later calls.
            _initialized = true;
            AddFontResource("NewRust.Assets.Montserrat.Regular.ttf", RegularCollection);
            AddFontResource("NewRust.Assets.Montserrat.Medium.ttf", MediumCollection);
            AddFontResource("NewRust.Assets.Montserrat.SemiBold.ttf", SemiBoldCollection);
            AddFontResource("NewRust.Assets.Montserrat.ExtraBold.ttf", ExtraBoldCollection);
        }

        private static void AddFontResource(string resourceName, PrivateFontCollection collection)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A missing resource leaves its collection empty, and CreateFont then returns
                    // null for it.
                    if (stream == null) return;
                    var data = new byte[(int)stream.Length];
                    int offset = 0;
                    int read;
                    while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0) offset += read;
                    var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    Handles.Add(handle);
                    collection.AddMemoryFont(handle.AddrOfPinnedObject(), data.Length);
                    uint installed = 0;
                    // Also registers the same bytes with GDI; the returned handle and the
                    // installed count are ignored.
                    AddFontMemResourceEx(handle.AddrOfPinnedObject(), (uint)data.Length, IntPtr.Zero, ref installed);
                }
            }
            catch { }
        }

        public static Font Body(float size, bool strong)
        {
            Initialize();
            // For Body(10, true): SemiBold is tried with bold preferred, then Regular, then a
            // system font in bold.
            Font font = CreateFont(strong ? SemiBoldCollection : MediumCollection, size, strong) ?? CreateFont(RegularCollection, size, strong);
            if (font != null) return font;
            return new Font(strong ? "Segoe UI Semibold" : "Segoe UI", size, strong ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Font Display(float size)
        {
            Initialize();
            // Weights are tried from heaviest down, always preferring bold.
            Font font = CreateFont(ExtraBoldCollection, size, true)
                ?? CreateFont(SemiBoldCollection, size, true)
                ?? CreateFont(RegularCollection, size, true);
            if (font != null) return font;
            return new Font("Segoe UI Black", size, FontStyle.Bold, GraphicsUnit.Point);
        }

        private static Font CreateFont(PrivateFontCollection collection, float size, bool preferBold)
        {
            // Returns the first family whose Font builds; a family that throws is skipped.
            foreach (FontFamily family in collection.Families)
            {
                try
                {
                    // Bold if preferred and available, else Regular if available, else Bold as a
                    // last resort.
                    FontStyle style = preferBold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : (family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold);
                    return new Font(family, size, style, GraphicsUnit.Point);
                }
                catch { }
            }
            return null;
        }
    }
}
