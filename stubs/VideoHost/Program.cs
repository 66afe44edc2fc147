// Stand-in for Connect.VideoHost.exe, the agent's video encoder helper (not rebuilt here): it
// speaks the helper's framed stream, but each frame is a JPEG screen capture, not an H.264 unit.
// --stream PID DISPLAY WIDTH BITRATE; reads "ping" and "key" lines; exits when the parent process
// or standard input goes.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Connect.VideoHost
{
    static class Program
    {
        static volatile bool running = true;
        static int Main(string[] args)
        {
            if (args.Length != 5 || args[0] != "--stream") { Console.Error.WriteLine("usage: --stream PID DISPLAY WIDTH BITRATE"); return 2; }
            int parent = int.Parse(args[1]), display = int.Parse(args[2]), target = int.Parse(args[3]);
            var screens = Screen.AllScreens;
            if (display < 0 || display >= screens.Length) { Console.Error.WriteLine("no such display"); return 3; }
            Rectangle bounds = screens[display].Bounds;
            // Sizes must be even and within 64..1920, as the agent's reader checks.
            int width = Math.Max(64, Math.Min(Math.Min(target, bounds.Width), 1920)) & ~1, height = Math.Max(64, Math.Min(1920, (int)((long)bounds.Height * width / bounds.Width))) & ~1;
            new Thread(() => { try { string line; while ((line = Console.In.ReadLine()) != null) Console.Error.WriteLine("helper got " + line); } catch { } running = false; }) { IsBackground = true }.Start();
            var output = new BinaryWriter(Console.OpenStandardOutput());
            output.Write(new byte[] { 67, 86, 72, 49 }); output.Write(width); output.Write(height); output.Write(false); output.Flush();
            var clock = Stopwatch.StartNew(); long sequence = 0, lastPts = -1;
            var encoder = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
            while (running && ParentAlive(parent))
            {
                byte[] frame;
                using (var full = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(full)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    using (var scaled = new Bitmap(full, width, height)) using (var stream = new MemoryStream()) { scaled.Save(stream, encoder, null); frame = stream.ToArray(); }
                }
                long pts = Math.Max(lastPts + 1, clock.ElapsedMilliseconds); lastPts = pts;
                // Every JPEG stands alone, so every frame is a key frame.
                try { output.Write(++sequence); output.Write(pts); output.Write(true); output.Write(frame.Length); output.Write(frame); output.Flush(); }
                catch (IOException) { return 0; }
                Thread.Sleep(100);
            }
            return 0;
        }
        static bool ParentAlive(int pid) { try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; } }
    }
}
