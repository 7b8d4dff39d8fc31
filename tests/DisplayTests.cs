/*
 * Checks the per-channel transfer function and gamma ramp that Display builds, plus the backup
 * file and the saturation marker in the Kit data folder. T fills neutral defaults for all seven
 * settings, so each assertion moves one setting away from them; channels 0, 1 and 2 respond to r,
 * g and b.
 */
using System;
using System.IO;
using Xunit;

namespace RustColor.Tests
{
    public class DisplayTests : Kit
    {
        static double T(double x, int channel, int gamma = 100, int brightness = 100, int contrast = 100, int temperature = 0, int r = 100, int g = 100, int b = 100)
        { return Display.Transfer(x, channel, gamma, brightness, contrast, temperature, r, g, b); }

        [Fact]
        public void DefaultsGiveTheIdentity()
        {
            // Defaults map each sample to itself within nine decimals, and Curve then equals
            // Identity, i × 257 in each channel.
            for (int c = 0; c < 3; c++) foreach (double x in new[] { 0, .2, .5, 1 }) Assert.Equal(x, T(x, c), 9);
            using (var d = new Display())
                Assert.Equal(Identity, d.Curve(100, 100, 100, 0, 100, 100, 100));
        }

        [Fact]
        public void EachSettingShapesTheCurveItsOwnWay()
        {
            Assert.True(T(.5, 1, gamma: 130) > .5); Assert.True(T(.5, 1, gamma: 80) < .5); Assert.Equal(1, T(1, 1, gamma: 130), 9);
            // Brightness scales linearly: 0.5 × 1.10 = 0.55.
            Assert.Equal(.55, T(.5, 1, brightness: 110), 9);
            // Contrast pivots on 0.5, pushing higher values up and lower values down.
            Assert.True(T(.75, 1, contrast: 110) > .75); Assert.True(T(.25, 1, contrast: 110) < .25); Assert.Equal(.5, T(.5, 1, contrast: 110), 9);
            // Positive temperature raises channel 0, lowers channel 2 and leaves channel 1 alone.
            Assert.True(T(.5, 0, temperature: 10) > .5); Assert.Equal(.5, T(.5, 1, temperature: 10), 9); Assert.True(T(.5, 2, temperature: 10) < .5);
            // Channel gains scale their own channel only: 0.5 × 0.90 = 0.45 and 0.5 × 1.08 = 0.54.
            Assert.Equal(.45, T(.5, 0, r: 90), 9); Assert.Equal(.5, T(.5, 1, r: 90), 9); Assert.Equal(.54, T(.5, 2, b: 108), 9);
        }

        [Fact]
        public void CurveClampsToTheRampRange()
        {
            using (var d = new Display())
            {
                // These extreme settings overshoot, so the ramp must clamp to 0..65535 and stay
                // non-decreasing.
                ushort[] hot = d.Curve(150, 115, 115, 20, 110, 110, 110), dark = d.Curve(75, 85, 115, -20, 85, 85, 85);
                Assert.Equal(65535, hot[255]); Assert.Equal(0, dark[0]);
                for (int i = 1; i < 256; i++) Assert.True(hot[i] >= hot[i - 1]);
            }
        }

        [Fact]
        public void BackupOfTheWrongSizeIsDropped()
        {
            // A 10-byte backup can't hold 768 ushort entries (1536 bytes), so it is deleted and
            // Original stays the same array.
            File.WriteAllBytes(Program.Backup, new byte[10]);
            using (var d = new Display())
            {
                ushort[] original = d.Original;
                d.RestoreBackup();
                Assert.Same(original, d.Original);
                Assert.False(File.Exists(Program.Backup));
            }
        }

        [Fact]
        public void SaturationMarkerIsKeptUntilTheChangeIsUndone()
        {
            string marker = Path.Combine(Folder, "saturation-active.flag");
            using (var s = new Saturation())
            {
                Assert.True(s.Available);
                // Apply writes the marker, and Recover removes it.
                s.Apply(130); Assert.True(File.Exists(marker));
                s.Recover(); Assert.False(File.Exists(marker));
            }
        }
    }
}
