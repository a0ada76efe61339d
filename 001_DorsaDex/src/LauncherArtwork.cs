/*
 * Loads embedded PNG images, an icon and a TrueType font from the executing assembly's manifest
 * resources once, and releases them together in Dispose. Each resource stream is closed as soon as
 * its data is copied out. The font bytes go into unmanaged memory that the private font collection
 * uses, so that memory stays allocated until Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DorsaDex
{
    internal sealed class LauncherArtwork : IDisposable
    {
        internal readonly Bitmap Hero; internal readonly Bitmap Mark; internal readonly Bitmap Wordmark;
        internal readonly Bitmap BrandWordmark; internal readonly Icon Icon; internal readonly PrivateFontCollection Fonts = new PrivateFontCollection();
        /// <summary>
        /// Unmanaged copy of the font bytes; it has to outlive Fonts, so it is freed only after
        /// Fonts is disposed.
        /// </summary>
        private IntPtr fontMemory;
        internal LauncherArtwork()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Hero = LoadBitmap(assembly, "DorsaDex.Hero.png"); Mark = LoadBitmap(assembly, "DorsaDex.V.png"); Wordmark = LoadBitmap(assembly, "DorsaDex.VindictusWordmark.png");
            BrandWordmark = LoadBitmap(assembly, "DorsaDex.BrandWordmark.png");
            using (Stream icon = assembly.GetManifestResourceStream("DorsaDex.Icon.ico")) using (Icon loaded = new Icon(icon)) Icon = (Icon)loaded.Clone();
            using (Stream fontStream = assembly.GetManifestResourceStream("DorsaDex.Cinzel.ttf")) {
                byte[] font = new byte[fontStream.Length]; int copied = 0;
                // Read may return fewer bytes than asked, so this loops until the buffer is full;
                // a zero-byte read before then means the resource is truncated and throws.
                while (copied < font.Length) { int n = fontStream.Read(font, copied, font.Length - copied); if (n == 0) throw new EndOfStreamException(); copied += n; }
                fontMemory = Marshal.AllocCoTaskMem(font.Length); Marshal.Copy(font, 0, fontMemory, font.Length); Fonts.AddMemoryFont(fontMemory, font.Length);
            }
        }
        /// <summary>
        /// new Bitmap(image) copies the pixels, so the result no longer needs the stream that
        /// Image.FromStream otherwise keeps open.
        /// </summary>
        private static Bitmap LoadBitmap(Assembly assembly, string name) { using (Stream stream = assembly.GetManifestResourceStream(name)) using (Image image = Image.FromStream(stream)) return new Bitmap(image); }
        /// <summary>
        /// Zeroing the pointer after freeing it keeps a second Dispose from freeing the same memory
        /// twice.
        /// </summary>
        public void Dispose() { Hero.Dispose(); Mark.Dispose(); Wordmark.Dispose(); BrandWordmark.Dispose(); Icon.Dispose(); Fonts.Dispose(); if (fontMemory != IntPtr.Zero) { Marshal.FreeCoTaskMem(fontMemory); fontMemory = IntPtr.Zero; } }
    }
}
