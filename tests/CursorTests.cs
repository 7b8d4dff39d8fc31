/*
 * Tests the cursor editor window and the CursorData pixel model, using files in the Kit data
 * folder. WithStudio builds a CursorStudio on a given CursorSettings and closes and disposes it
 * even when the body fails. CursorData is built by FromBitmap, checked by Validate, which returns
 * the decoded pixel bytes, and written out by CurBytes. Tests read the raw bytes of the .cur files
 * this produces to check size, hotspot, row order and mask.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RustColor.Tests
{
    public class CursorTests : Kit
    {
        static void WithStudio(CursorSettings settings, Action<CursorStudio> body)
        {
            var studio = new CursorStudio(new Palette(false), settings, new CommunitySession());
            try { studio.Show(); Application.DoEvents(); body(studio); }
            finally { studio.Close(); studio.Dispose(); }
        }
        /// <summary>
        /// Reads the native cursor handle the preview pad keeps in a private field; a new handle
        /// after a change shows the pad rebuilt its cursor.
        /// </summary>
        static IntPtr PadCursor(CursorStudio studio) { return Get<IntPtr>(Get<CursorPad>(studio, "pad"), "handle"); }
        /// <summary>
        /// A solid square of the given colour; the last FromBitmap arguments, 1 and 2, come back as
        /// the hotspot in the CUR header test below.
        /// </summary>
        static CursorData Square(int size, Color color)
        {
            using (var b = new Bitmap(size, size)) { using (var g = Graphics.FromImage(b)) g.Clear(color); return CursorData.FromBitmap(b, 1, 2); }
        }
        static void Import(CursorStudio studio, string path) { ChooseFile(() => Button(studio, "Загрузить PNG / CUR / ANI").PerformClick(), path); }

        [Fact]
        public void DrawnStylesGiveThePadANewCursorOnEachChange()
        {
            using (var settings = new CursorSettings()) WithStudio(settings, studio =>
            {
                IntPtr first = PadCursor(studio);
                Assert.NotEqual(IntPtr.Zero, first);
                // Index 2 picks another drawn style, and the combo writes straight into
                // settings.Style.
                Get<ComboBox>(studio, "type").SelectedIndex = 2;
                Assert.Equal(2, settings.Style);
                IntPtr second = PadCursor(studio);
                Assert.NotEqual(first, second);
                Get<NumericUpDown>(studio, "size").Value = 48;
                Get<NumericUpDown>(studio, "hx").Value = 0;
                Assert.NotEqual(second, PadCursor(studio));
                // The pad's preview file records the new values: byte 6 is the width in the CUR
                // directory entry, and bytes 10–11 are the hotspot x.
                byte[] cur = File.ReadAllBytes(Path.Combine(Folder, "cursor-preview.cur"));
                Assert.Equal(48, cur[6]);
                Assert.Equal(0, BitConverter.ToUInt16(cur, 10));
                Assert.Equal("Предпросмотр следует за мышью. Изменения Windows — только после «Применить».", StatusOf(studio));
            });
        }

        [Fact]
        public void ImportChecksPngAndTakesCurAndAniFiles()
        {
            using (var settings = new CursorSettings()) WithStudio(settings, studio =>
            {
                string big = Path.Combine(Folder, "big.png"), fake = Path.Combine(Folder, "fake.png"), wide = Path.Combine(Folder, "wide.png"), good = Path.Combine(Folder, "good.png");
                // 2097153 bytes is one over 2 MiB, so the file is refused on size alone.
                File.WriteAllBytes(big, new byte[2097153]);
                Import(studio, big); Assert.Equal("Файл не больше 2 МБ.", StatusOf(studio));
                // 100 zero bytes pass the size check but aren't a PNG.
                File.WriteAllBytes(fake, new byte[100]);
                Import(studio, fake); Assert.Equal("Некорректный PNG.", StatusOf(studio));
                // A width of 600 is over the 512 limit even though the height is small.
                using (var b = new Bitmap(600, 20)) b.Save(wide, System.Drawing.Imaging.ImageFormat.Png);
                Import(studio, wide); Assert.Equal("PNG максимум 512 × 512.", StatusOf(studio));
                using (var b = new Bitmap(40, 40)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(good, System.Drawing.Imaging.ImageFormat.Png); }
                Import(studio, good);
                // A valid 40×40 PNG switches the type combo to the custom-image entry.
                Assert.Equal("Свой PNG / из сообщества", Get<ComboBox>(studio, "type").Text);

                string cur = Path.Combine(Folder, "mine.cur"), bad = Path.Combine(Folder, "bad.cur"), ani = Path.Combine(Folder, "mine.ani");
                // 64 zero bytes fail when the cursor is loaded, and the status starts with the
                // loader failure prefix.
                File.WriteAllBytes(bad, new byte[64]);
                Import(studio, bad); Assert.StartsWith("Windows не смог загрузить курсор", StatusOf(studio));
                // A well-formed CUR from CurBytes is copied to cursor-native.cur in the data
                // folder, and NativePath names the copy, not the picked file.
                File.WriteAllBytes(cur, Square(32, Color.Blue).CurBytes());
                Import(studio, cur);
                Assert.Equal(Path.Combine(Folder, "cursor-native.cur"), settings.NativePath);
                Assert.Equal("Файл CUR / ANI", Get<ComboBox>(studio, "type").Text);
                // A native file fixes size and hotspot, so both inputs are disabled.
                Assert.False(Get<NumericUpDown>(studio, "size").Enabled);
                Assert.False(Get<NumericUpDown>(studio, "hx").Enabled);
                // The ANI import is copied under the .ani extension and reported with the CUR /
                // ANI status prefix.
                File.WriteAllBytes(ani, new byte[] { 82, 73, 70, 70, 4, 0, 0, 0, 65, 67, 79, 78 });
                Import(studio, ani);
                Assert.True(File.Exists(Path.Combine(Folder, "cursor-native.ani")));
                Assert.StartsWith("CUR / ANI:", StatusOf(studio));
            });
        }

        [Fact]
        public void ApplySetsTheSystemCursorAndRestorePutsTheSchemeBack()
        {
            // Marker file for an applied system cursor; MainFormTests checks that closing the main
            // window removes the same file.
            string marker = Path.Combine(Folder, "cursor-active.flag");
            using (var settings = new CursorSettings()) WithStudio(settings, studio =>
            {
                Button(studio, "Применить к Windows").PerformClick();
                Assert.Equal("Курсор Windows изменён. Игры с собственным курсором могут его не использовать.", StatusOf(studio));
                Assert.True(File.Exists(marker));
                Assert.True(settings.Active);
                Button(studio, "Вернуть стандартный").PerformClick();
                Assert.Equal("Схема курсоров Windows восстановлена.", StatusOf(studio));
                Assert.False(File.Exists(marker));
            });
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndLoadedAtTheNextStart()
        {
            using (var settings = new CursorSettings()) WithStudio(settings, studio =>
            {
                // Changes go through the controls, except Color, which is set on settings
                // directly.
                Get<ComboBox>(studio, "type").SelectedIndex = 3;
                Get<NumericUpDown>(studio, "thick").Value = 5;
                Get<NumericUpDown>(studio, "size").Value = 40;
                settings.Color = Color.FromArgb(255, 10, 200, 30);
            });
            // The native path file exists but is empty after close, which matches the null
            // NativePath read back below.
            Assert.Equal("", File.ReadAllText(Path.Combine(Folder, "cursor-native.txt")));
            using (var loaded = new CursorSettings())
            {
                Assert.Equal(3, loaded.Style); Assert.Equal(5, loaded.Thickness); Assert.Equal(40, loaded.Size);
                Assert.Equal(Color.FromArgb(255, 10, 200, 30).ToArgb(), loaded.Color.ToArgb());
                Assert.Null(loaded.NativePath);
            }
        }

        [Fact]
        public void ValidateRefusesSizesHotspotsAndPixelsOutOfBounds()
        {
            var good = Square(16, Color.White);
            // Four bytes per pixel: 16 × 16 × 4 = 1024.
            Assert.Equal(16 * 16 * 4, good.Validate().Length);
            // Each case breaks one bound: sizes 15 and 65 lie just outside the range, x 16 isn't
            // below the size, y is negative, and 22004 base64 characters decode to 16503 bytes,
            // more than 64 × 64 × 4 = 16384.
            foreach (var bad in new[] {
                new CursorData { size = 15, x = 0, y = 0, pixels = good.pixels }, new CursorData { size = 65, x = 0, y = 0, pixels = good.pixels },
                new CursorData { size = 16, x = 16, y = 0, pixels = good.pixels }, new CursorData { size = 16, x = 0, y = -1, pixels = good.pixels },
                new CursorData { size = 16, x = 0, y = 0, pixels = new string('A', 22004) } })
                Assert.Equal("Некорректный курсор.", Assert.Throws<Exception>(() => bad.Validate()).Message);
            // Size 17 is in range, but 1024 pixel bytes don't match 17 × 17 × 4 = 1156, which
            // gives a different message.
            Assert.Equal("Некорректные пиксели.", Assert.Throws<Exception>(() => new CursorData { size = 17, x = 0, y = 0, pixels = good.pixels }.Validate()).Message);
            // All alpha values zero fail with their own message.
            Assert.Equal("Курсор полностью прозрачный.", Assert.Throws<Exception>(() => Square(16, Color.Transparent).Validate()).Message);
        }

        [Fact]
        public void CurBytesWriteTheHeaderImageAndMask()
        {
            var data = Square(48, Color.FromArgb(255, 1, 2, 3));
            // Clears the alpha of the top-left pixel so the mask check below has a transparent
            // pixel to find.
            byte[] pixels = data.Validate(); pixels[3] = 0; data.pixels = Convert.ToBase64String(pixels);
            byte[] cur = data.CurBytes();
            // Reserved 0, type 2, one image; then width and height 48, two zero bytes, and hotspot
            // 1 and 2 as 16-bit values.
            Assert.Equal(new byte[] { 0, 0, 2, 0, 1, 0, 48, 48, 0, 0, 1, 0, 2, 0 }, cur.Take(14));
            // Resource size: 40-byte header + 9216 pixel bytes (48 × 48 × 4) + 384 mask bytes (48
            // bits padded to 8 bytes per row, × 48) = 9640.
            Assert.Equal(40 + 48 * 48 * 4 + 8 * 48, BitConverter.ToInt32(cur, 14));
            // Image data starts at 22: the 6-byte file header plus one 16-byte directory entry.
            Assert.Equal(22, BitConverter.ToInt32(cur, 18));
            // The bitmap header's height field is doubled to 96 because it covers the image and
            // the mask.
            Assert.Equal(96, BitConverter.ToInt32(cur, 22 + 8));
            Assert.Equal(22 + 40 + 48 * 48 * 4 + 8 * 48, cur.Length);
            // Rows go bottom-up: the top-left pixel is the first of the last row, in image and mask.
            int image = 22 + 40, mask = image + 48 * 48 * 4;
            // Pixels are stored blue, green, red, alpha, so colour (1, 2, 3) with alpha cleared
            // reads 3, 2, 1, 0.
            Assert.Equal(new byte[] { 3, 2, 1, 0 }, cur.Skip(image + 47 * 48 * 4).Take(4));
            // The high bit of a mask row's first byte belongs to its first pixel; it is set for
            // the transparent top-left pixel and clear at the start of the bottom image row, whose
            // pixels are opaque.
            Assert.Equal(0x80, cur[mask + 47 * 8]);
            Assert.Equal(0, cur[mask]);
        }

        [Fact]
        public void BitmapRoundTripKeepsThePixels()
        {
            using (var b = new Bitmap(16, 16))
            {
                // All four channels vary with position, so a swapped channel or flipped row would
                // show; alpha runs from 0 to 240.
                for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) b.SetPixel(x, y, Color.FromArgb(x * 16, y * 16, 255 - x, 7));
                using (var back = CursorData.FromBitmap(b, 3, 4).MakeBitmap())
                    for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) Assert.Equal(b.GetPixel(x, y), back.GetPixel(x, y));
            }
        }
    }
}
