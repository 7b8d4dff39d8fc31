using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RustColor
{
    /// <summary>
    /// The screen's gamma ramp: 768 entries, 256 each for red, green and blue.
    /// </summary>
    internal sealed class Display : IDisposable
    {
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool GetDeviceGammaRamp(IntPtr dc, ushort[] ramp);
        [DllImport("gdi32.dll")] private static extern bool SetDeviceGammaRamp(IntPtr dc, ushort[] ramp);

        internal ushort[] Original;
        internal bool Changed;

        internal Display()
        {
            // A screen that will not report its ramp is taken to have the identity ramp.
            Original = new ushort[768];
            if (!OnScreen(GetDeviceGammaRamp, Original)) for (int i = 0; i < 768; i++) Original[i] = (ushort)(i % 256 * 257);
        }

        /// <summary>
        /// Runs a gamma call on the screen's device context; false when there is none or the call fails.
        /// </summary>
        private static bool OnScreen(Func<IntPtr, ushort[], bool> call, ushort[] ramp)
        {
            IntPtr dc = GetDC(IntPtr.Zero);
            try { return dc != IntPtr.Zero && call(dc, ramp); }
            finally { if (dc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, dc); }
        }

        internal static double Clamp(double n) { return Math.Max(0, Math.Min(1, n)); }

        /// <summary>
        /// One output level for input x (0..1) on channel 0, 1 or 2 (red, green, blue). Gamma above
        /// 100 raises the mid-tones, brightness scales, contrast steepens about the middle, positive
        /// temperature warms (red up, blue down) and r, g, b scale their own channel; the defaults
        /// 100, 100, 100, 0, 100, 100, 100 give x back.
        /// </summary>
        internal static double Transfer(double x, int channel, int gamma, int brightness, int contrast, int temperature, int r, int g, int b)
        {
            double v = Math.Pow(Clamp(x), 100.0 / gamma) * brightness / 100.0;
            v = (v - 0.5) * contrast / 100.0 + 0.5;
            if (channel == 0) v *= 1 + temperature / 200.0;
            if (channel == 2) v *= 1 - temperature / 200.0;
            return v * (channel == 0 ? r : channel == 1 ? g : b) / 100.0;
        }

        internal ushort[] Curve(int gamma, int brightness, int contrast, int temperature, int r, int g, int b)
        {
            ushort[] ramp = new ushort[768];
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < 256; i++) ramp[c * 256 + i] = (ushort)Math.Round(Clamp(Transfer(i / 255.0, c, gamma, brightness, contrast, temperature, r, g, b)) * 65535);
            return ramp;
        }

        private static void Set(ushort[] ramp)
        {
            if (!OnScreen(SetDeviceGammaRamp, ramp)) throw new Exception("Windows отклонил гамма-кривую. Уменьшите значения или проверьте драйвер видеокарты.");
        }

        /// <summary>
        /// The original ramp is written to the backup file before the screen changes, so a crash
        /// leaves a way back for the next start.
        /// </summary>
        internal void Apply(ushort[] ramp)
        {
            byte[] bytes = new byte[Original.Length * 2];
            Buffer.BlockCopy(Original, 0, bytes, 0, bytes.Length);
            File.WriteAllBytes(Program.Backup, bytes);
            Set(ramp);
            Changed = true;
        }

        internal void Reset()
        {
            Set(Original);
            Changed = false;
            File.Delete(Program.Backup);
        }

        /// <summary>
        /// An earlier run's backup is set back and becomes the original; a backup of the wrong size
        /// is dropped.
        /// </summary>
        internal void RestoreBackup()
        {
            byte[] bytes = File.ReadAllBytes(Program.Backup);
            if (bytes.Length == 1536)
            {
                ushort[] ramp = new ushort[768];
                Buffer.BlockCopy(bytes, 0, ramp, 0, bytes.Length);
                Set(ramp);
                Original = ramp;
            }
            File.Delete(Program.Backup);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Full-screen saturation through the Magnification API's colour matrix.
    /// </summary>
    internal sealed class Saturation : IDisposable
    {
        [DllImport("Magnification.dll")] private static extern bool MagInitialize();
        [DllImport("Magnification.dll")] private static extern bool MagUninitialize();
        [DllImport("Magnification.dll")] private static extern bool MagSetFullscreenColorEffect(float[] matrix);

        private static readonly string Marker = Path.Combine(Path.GetDirectoryName(Program.Profile), "saturation-active.flag");
        internal readonly bool Available;

        internal Saturation()
        {
            try { Available = MagInitialize(); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// 100 leaves the colours unchanged and 0 is grey; the matrix keeps the luminance of each
        /// colour.
        /// </summary>
        internal void Apply(int percent)
        {
            if (!Available) return;
            float s = percent / 100f, r = 0.2126f * (1 - s), g = 0.7152f * (1 - s), b = 0.0722f * (1 - s);
            float[] m = {
                r + s, r, r, 0, 0,
                g, g + s, g, 0, 0,
                b, b, b + s, 0, 0,
                0, 0, 0, 1, 0,
                0, 0, 0, 0, 1 };
            // The marker is written first so that Recover can undo the change after a crash.
            if (percent != 100) File.WriteAllText(Marker, "active");
            if (!MagSetFullscreenColorEffect(m)) throw new Exception("Windows отклонил изменение насыщенности.");
            if (percent == 100) File.Delete(Marker);
        }

        internal void Reset() { if (Available) Apply(100); }

        internal void Recover() { if (File.Exists(Marker)) Reset(); }

        public void Dispose() { if (Available) MagUninitialize(); }
    }
}
