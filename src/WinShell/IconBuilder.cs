using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using log4net;

namespace Elvidor.WinShell
{
    /// <summary>
    /// 生成带可升级应用数角标的图标文件（桌面快捷方式、“我的电脑”）
    /// </summary>
    public static class IconBuilder
    {
        private static ILog _logger = LogManager.GetLogger("WinShell");

        private const int IconSize = 48;

        /// <summary>
        /// 程序图标加角标，返回生成的 .ico 路径；失败返回 null
        /// </summary>
        public static string BuildLogo(int count)
        {
            string exePath = Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath(), "MisaVan.exe");
            return Build(exePath, "logo_" + count + ".ico", count);
        }

        /// <summary>
        /// “我的电脑”默认图标加角标，返回生成的 .ico 路径；失败返回 null
        /// </summary>
        public static string BuildMyComputerLogo(int count)
        {
            return Build(Elvidor.Directory.ModuleInterface.DirectoryService.GetDefaultMycomputerIcon(), "mycomputer_" + count + ".ico", count);
        }

        private static string Build(string iconLocation, string fileName, int count)
        {
            try
            {
                string iconDir = Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "icons");
                System.IO.Directory.CreateDirectory(iconDir);
                string iconFile = Path.Combine(iconDir, fileName);

                using (Bitmap baseImage = LoadIcon(iconLocation))
                using (var image = new Bitmap(IconSize, IconSize, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        g.DrawImage(baseImage, 0, 0, IconSize, IconSize);
                        DrawBadge(g, count > 99 ? "99+" : count.ToString());
                    }
                    SaveAsIcon(image, iconFile);
                }
                return iconFile;
            }
            catch (Exception e)
            {
                _logger.Error("Build icon " + fileName + " from '" + iconLocation + "' failed. " + e.Message);
                return null;
            }
        }

        // iconLocation 形如 "文件" 或 "文件,序号"（负数为资源 ID）
        private static Bitmap LoadIcon(string iconLocation)
        {
            string file = iconLocation;
            int index = 0;
            int comma = iconLocation.LastIndexOf(',');
            if (comma > 0 && int.TryParse(iconLocation.Substring(comma + 1).Trim(), out index))
            {
                file = iconLocation.Substring(0, comma);
            }
            file = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));

            IntPtr large, small;
            int hr = NativeMethods.SHDefExtractIcon(file, index, 0, out large, out small, (uint)((16 << 16) | IconSize));
            if (hr != 0 || large == IntPtr.Zero)
            {
                throw new IOException("No icon in " + iconLocation);
            }
            try
            {
                using (Icon icon = Icon.FromHandle(large))
                {
                    return icon.ToBitmap();
                }
            }
            finally
            {
                NativeMethods.DestroyIcon(large);
                if (small != IntPtr.Zero)
                {
                    NativeMethods.DestroyIcon(small);
                }
            }
        }

        // 右上角红底白字的圆角标
        private static void DrawBadge(Graphics g, string text)
        {
            using (var font = new Font("Arial", text.Length > 2 ? 10f : 12f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                SizeF textSize = g.MeasureString(text, font);
                float height = 20f;
                float width = Math.Max(height, textSize.Width + 6f);
                var badge = new RectangleF(IconSize - width, 0, width, height);
                using (var path = new GraphicsPath())
                {
                    path.AddArc(badge.Left, badge.Top, height, height, 90, 180);
                    path.AddArc(badge.Right - height, badge.Top, height, height, 270, 180);
                    path.CloseFigure();
                    using (var fill = new SolidBrush(Color.FromArgb(0xE6, 0x2E, 0x2E)))
                    using (var border = new Pen(Color.White, 1.5f))
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(border, path);
                    }
                }
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(text, font, Brushes.White, badge, format);
                }
            }
        }

        // 单幅 PNG 压缩的 .ico（Vista 起支持）
        private static void SaveAsIcon(Bitmap image, string iconFile)
        {
            byte[] png;
            using (var memory = new MemoryStream())
            {
                image.Save(memory, ImageFormat.Png);
                png = memory.ToArray();
            }
            using (var writer = new BinaryWriter(File.Create(iconFile)))
            {
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write((byte)IconSize);
                writer.Write((byte)IconSize);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(png.Length);
                writer.Write(22);
                writer.Write(png);
            }
        }
    }
}
