/*
 * Static helpers for a slide-viewing WPF program. They cover angle arithmetic, rotating points
 * about a center, reading flip and rotation transforms off WPF elements, registering a file
 * association, looking up screen DPI, and clipping GDI+ bitmaps and converting them to WPF image
 * sources. The flip helpers start from a slide box grid: GetSlideBoxFlipValue reads the ±1 scale
 * factors of its "gFlipBox" child, or of the grid itself. FlipAngle, FlipDelta and FlipPoint then
 * apply those factors to angles, deltas and points. SetRegedit can relaunch the program with
 * elevation and end the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CommonClassLibrary
{
    public static class PublicMethods
    {
        /// <summary>
        /// Frees a GDI object; here it releases the HBITMAP handles returned by Bitmap.GetHbitmap
        /// in the two conversion methods.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns the first other running process with this process's name, in the order
        /// GetProcessesByName yields them, or null when there is none or enumeration throws.
        /// </summary>
        public static Process GetCurrentExeProcess()
        {
            Process examProcess = null;
            Process currentProcess = Process.GetCurrentProcess();
            string expectExeName = string.Format("{0}.exe", currentProcess.ProcessName);
            try
            {
                Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process tmpProcess in processes)
                {
                    // GetProcessesByName also returns the current process, so its Id is excluded.
                    if (tmpProcess.Id != currentProcess.Id &&
                        tmpProcess.ProcessName == currentProcess.ProcessName)
                    {
                        examProcess = tmpProcess;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
            }
            return examProcess;
        }

        public static List<string> listCurrentLanguage = new List<string>();

        /// <summary>
        /// Accepts only an integer from 0 to 360 inclusive. Empty, non-numeric or overflowing text
        /// makes int.Parse throw, and the empty catch sends it to the same path as out-of-range
        /// values. That path shows a message box, resets the box to "15" and returns false, so
        /// "400" and "abc" both end up as "15".
        /// </summary>
        public static bool CheckNumber(System.Windows.Controls.TextBox tMinDelta)
        {
            try
            {
                int num = int.Parse(tMinDelta.Text);
                if ((num >= 0) && (num <= 360))
                {
                    return true;
                }
            }
            catch
            {
            }
            System.Windows.MessageBox.Show("请输入0~360之间的整数");
            tMinDelta.Text = "15";
            return false;
        }

        /// <summary>
        /// 以<see cref="pRotateCenter"/>为中心，计算pOldPoint逆时针旋转后的坐标
        /// </summary>
        /// <param name="pOldPoint">原始点</param>
        /// <param name="iDegrees">逆时针旋转角度</param>
        /// <param name="pRotateCenter">旋转中心点</param>
        /// <returns></returns>
        public static System.Windows.Point GetRotatePoint(System.Windows.Point pOldPoint, int iDegrees, System.Windows.Point pRotateCenter)
        {
            double cos = 0;
            double sin = 0;
            // Multiples of 90 use exact cos/sin values, so quarter turns give exact coordinates
            // instead of the tiny errors Math.Cos and Math.Sin produce. Normalizing with
            // RemainderAngle first maps -90 to 270 and 450 to 90, so every multiple of 90 lands on
            // one of the four cases.
            if (iDegrees % 90 == 0)
            {
                int degrees = RemainderAngle(iDegrees, 360);
                switch (degrees)
                {
                    case 0:
                        cos = 1;
                        sin = 0;
                        break;
                    case 90:
                        cos = 0;
                        sin = 1;
                        break;
                    case 180:
                        cos = -1;
                        sin = 0;
                        break;
                    case 270:
                        cos = 0;
                        sin = -1;
                        break;
                }
            }
            else
            {
                double dRadians = iDegrees * Math.PI / 180;
                cos = Math.Cos(dRadians);
                sin = Math.Sin(dRadians);
            }
            // The offset from the center is rotated with the 2D rotation matrix and shifted back.
            // Example: point (2,1) about center (1,1) by 90 gives offset (1,0), rotated to (0,1),
            // so the result is (1,2).
            double dNewPointX = cos * (pOldPoint.X - pRotateCenter.X) - sin * (pOldPoint.Y - pRotateCenter.Y) + pRotateCenter.X;
            double dNewPointY = sin * (pOldPoint.X - pRotateCenter.X) + cos * (pOldPoint.Y - pRotateCenter.Y) + pRotateCenter.Y;
            return new System.Windows.Point(dNewPointX, dNewPointY);
        }

        /// <summary>
        /// 在有主模数（除数）的情况下求余，得到商的余数。
        /// </summary>
        /// <param name="iNumber"></param>
        /// <param name="iModulo">主模数（除数）</param>
        /// <returns></returns>
        public static int RemainderAngle(int iNumber, int iModulo)
        {
            // C# % keeps the dividend's sign, so -90 % 360 is -90; adding the modulus gives 270.
            // For a positive modulus the result lies in 0..iModulo-1, and a zero modulus throws
            // DivideByZeroException.
            int iRemainder = iNumber % iModulo;
            if (iRemainder < 0)
            {
                iRemainder += iModulo;
            }
            return iRemainder;
        }

        /// <summary>
        /// 获得锐角，若<paramref name="iAngle"/>在第一象限，则直接返回<paramref name="iAngle"/>
        /// </summary>
        public static int GetAcuteAngle(int iAngle)
        {
            // This is the angle's distance from the nearest horizontal axis, which is 90 minus its
            // distance from the nearest vertical axis. For example, 120 gives 60, 200 gives 20,
            // and 300 gives 60. Input is expected to be in 0..360.
            int iAcuteAngle;//锐角
            if (iAngle <= 90)
            {
                iAcuteAngle = iAngle;
            }
            else if (iAngle <= 180)
            {
                iAcuteAngle = 90 - (iAngle - 90);
            }
            else if (iAngle <= 270)
            {
                iAcuteAngle = iAngle - 180;
            }
            else
            {
                iAcuteAngle = 90 - (iAngle - 270);
            }
            return iAcuteAngle;
        }

        /// <summary>
        /// Returns the grandparent grid when the image's parent grid sits inside another grid,
        /// otherwise the parent grid. mSlide's parent is expected to be a Grid, because the first
        /// cast is dereferenced directly.
        /// </summary>
        public static System.Windows.Controls.Grid FindSlideBox(MultilayerZoom.Controls.MultiScaleImage mSlide)
        {
            System.Windows.Controls.Grid gSlideBox = (mSlide.Parent as System.Windows.Controls.Grid).Parent as System.Windows.Controls.Grid;
            if (gSlideBox == null)
            {
                gSlideBox = mSlide.Parent as System.Windows.Controls.Grid;
            }
            return gSlideBox;
        }

        /// <summary>
        /// Assumes a fixed nesting of canvas, then mark-bar grid, then canvas-box grid, then
        /// slide-box grid. It yields null if the top parent is not a Grid, and expects both
        /// intermediate parents to be Grids.
        /// </summary>
        public static System.Windows.Controls.Grid FindSlideBox(System.Windows.Controls.Canvas cMarkBox)
        {
            Grid gMarkBar = cMarkBox.Parent as Grid;
            Grid gCanvasBox = gMarkBar.Parent as Grid;
            Grid gSlideBox = gCanvasBox.Parent as Grid;
            return gSlideBox;
        }

        /// <summary>
        /// A flip on exactly one axis gives a scale product of -1 and mirrors rotation direction,
        /// so the angle becomes 360 minus the angle. The mod 360 keeps 0 at 0 rather than 360.
        /// Example: 30 with flip (-1,1) gives 330, while flips on both axes or on neither leave it
        /// unchanged.
        /// </summary>
        public static int FlipAngle(System.Windows.Point pTransform, int iFlipAngle)
        {
            int iTempFlipAngle = iFlipAngle;
            if (pTransform.X * pTransform.Y == -1)
            {
                iTempFlipAngle = 360 - iFlipAngle;
                iTempFlipAngle %= 360;
            }
            return iTempFlipAngle;
        }

        public static System.Windows.Point GetSlideBoxFlipValue(Grid gSlideBox)
        {
            // FindName searches the grid's name scope. If no "gFlipBox" is found, the slide box's
            // own transform supplies the flip.
            Grid gFlipBox = gSlideBox.FindName("gFlipBox") as Grid;
            if (gFlipBox == null)
            {
                gFlipBox = gSlideBox;
            }
            return GetElementFlipValue(gFlipBox);
        }

        /// <summary>
        /// Casting the scale factors to int truncates toward zero, so -0.5 becomes 0 and 1.5
        /// becomes 1. Callers comparing against -1 therefore detect only exact flips. Any other
        /// render transform, including a TransformGroup, yields (1,1).
        /// </summary>
        public static System.Windows.Point GetElementFlipValue(System.Windows.UIElement uiElement)
        {
            System.Windows.Media.ScaleTransform stFlip = null;
            if (uiElement.RenderTransform is System.Windows.Media.ScaleTransform)
            {
                stFlip = uiElement.RenderTransform as System.Windows.Media.ScaleTransform;
                return new System.Windows.Point((int)stFlip.ScaleX, (int)stFlip.ScaleY);
            }
            else
                return new System.Windows.Point(1, 1);
        }

        /// <summary>
        /// 根据玻片箱中的翻转设置，获取真实角度
        /// </summary>
        /// <param name="gSlideBox"></param>
        /// <param name="iRelativeAngle"></param>
        /// <returns></returns>
        public static int RelativeAngleToActualAngle(Grid gSlideBox, int iRelativeAngle)
        {
            // Reflecting 360 minus the angle is its own inverse for 0..359: 30 becomes 330, which
            // becomes 30 again. The same FlipAngle call therefore also serves the opposite
            // conversion in GetElemenRelativeAngle.
            System.Windows.Point efGridFlip = GetSlideBoxFlipValue(gSlideBox);
            return FlipAngle(efGridFlip, iRelativeAngle);
        }

        /// <summary>
        /// The angle is truncated toward zero, so 45.9 becomes 45. Only 360 is folded to 0; other
        /// values outside 0..359 are returned as they are, and a non-rotate transform yields 0.
        /// </summary>
        public static int GetElementActualAngle(System.Windows.FrameworkElement feElement)
        {
            int iActualAngle;
            if (feElement.RenderTransform is System.Windows.Media.RotateTransform)
            {
                iActualAngle =(int)(feElement.RenderTransform as System.Windows.Media.RotateTransform).Angle;
                if (iActualAngle == 360)
                {
                    iActualAngle = 0;
                }
            }
            else
            {
                iActualAngle = 0;
            }
            return iActualAngle;
        }

        /// <summary>
        /// Reads the element's rotation and reflects it through the flip of its parent grid, which
        /// is expected to be a Grid.
        /// </summary>
        public static int GetElemenRelativeAngle(System.Windows.FrameworkElement feElement)
        {
            int iAngle = GetElementActualAngle(feElement);
            Grid gBox = feElement.Parent as Grid;
            System.Windows.Point pFlip = GetSlideBoxFlipValue(gBox);
            return FlipAngle(pFlip, iAngle);
        }

        /// <summary>
        /// Each component is multiplied by its axis flip factor. Example: delta (5,-3) under flip
        /// (-1,1) becomes (-5,-3).
        /// </summary>
        public static System.Windows.Point FlipDelta(System.Windows.Controls.Grid gSlideBox, System.Windows.Point pFlipDelta)
        {
            System.Windows.Point pFlipedDelta = pFlipDelta;
            System.Windows.Point pFlip = GetSlideBoxFlipValue(gSlideBox);
            pFlipedDelta.X = pFlipDelta.X * pFlip.X;
            pFlipedDelta.Y = pFlipDelta.Y * pFlip.Y;
            return pFlipedDelta;
        }

        /// <summary>
        /// Each flipped axis mirrors the coordinate across the slide box's actual size. Example:
        /// with ActualWidth 400 and X flipped, x = 100 becomes 300; unflipped axes pass through.
        /// </summary>
        public static System.Windows.Point FlipPoint(Grid gSlideBox, System.Windows.Point pNormalPoint)
        {
            System.Windows.Point pFlipPoint = pNormalPoint;
            System.Windows.Point pFlip = GetSlideBoxFlipValue(gSlideBox);
            if (pFlip.X == -1)
            {
                pFlipPoint.X = gSlideBox.ActualWidth - pNormalPoint.X;
            }
            if (pFlip.Y == -1)
            {
                pFlipPoint.Y = gSlideBox.ActualHeight - pNormalPoint.Y;
            }

            return pFlipPoint;
        }

        /// <summary>
        /// 为指定文件类型添加 打开方式至右键菜单栏
        /// </summary>
        public static void SetRegedit()
        {
            // The existing registration is checked first and the method returns if it matches.
            // Otherwise a non-administrator process relaunches elevated, and an administrator
            // process writes the keys.
            try
            {
                //注册表信息
                string menuName = System.Windows.Forms.Application.ExecutablePath;        //菜单项名称
                string regPath = ".zyp";                             //要添加的文件类型
                string fileType = "Slide";                            //文件类型描述
                string contentType = "text/plain";                   //内容类型

                Microsoft.Win32.RegistryKey key = null;
                try
                {
                    // If the ZYP key or any of its subkeys is missing, OpenSubKey returns null and
                    // the next call throws. The empty catch treats that as "not registered" and
                    // falls through to registration.
                    key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("ZYP");
                    Microsoft.Win32.RegistryKey tmp_key = key.OpenSubKey("shell").OpenSubKey("open").OpenSubKey("command");
                    object app = tmp_key.GetValue("");
                    // Registration is skipped only when the stored command already equals this
                    // executable path plus "%1", both quoted, compared without regard to case.
                    if (string.Equals(app.ToString(), "\"" + menuName + "\" \"%1\"", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                catch { }

                //判断是否以管理员权限运行
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Only an administrator process writes under HKEY_CLASSES_ROOT here; any other
                // process relaunches itself elevated.
                bool elevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                if (!elevated)
                {
                    string commandline = "";
                    // Rebuilds the argument string from the command-line arguments, skipping index
                    // 0 (the executable) and joining the rest with single spaces.
                    if (Environment.GetCommandLineArgs().Length > 1)
                    {
                        commandline = Environment.GetCommandLineArgs()[1];
                        for (int i = 2; i < Environment.GetCommandLineArgs().Length; i++)
                        {
                            commandline = commandline + " " + Environment.GetCommandLineArgs()[i];
                        }
                    }
                    // 没有权限，重新启动应用程序
                    string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    // Removing ".vshost" makes the relaunch target the real executable rather than
                    // the Visual Studio hosting process.
                    string assemblyName = AppDomain.CurrentDomain.SetupInformation.ApplicationName.Replace(".vshost", "");
                    ProcessStartInfo startInfo = new ProcessStartInfo(path + assemblyName, commandline);
                    startInfo.UseShellExecute = true;
                    // The "runas" verb with shell execute shows the UAC prompt. This process then
                    // exits, so the elevated copy must call SetRegedit again to write the keys.
                    startInfo.Verb = "runas";
                    Process.Start(startInfo);
                    System.Environment.Exit(0);
                }
                else
                {
                    //设置文件类型
                    key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(regPath);
                    key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(regPath, true);
                    key.SetValue("", "ZYP");
                    key.SetValue("文件类型", fileType);
                    key.SetValue("Content Type", contentType);
                    //设置添加的菜单项
                    key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("ZYP");
                    key = key.CreateSubKey(@"shell\open\command");
                    // "%1" is replaced by the clicked file's path when the file is opened. Both are
                    // quoted, so a path with spaces stays one argument.
                    key.SetValue("", "\"" + menuName + "\" \"%1\"");
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the program with exit code 0, including Process.Start throwing
                // when the UAC prompt is declined.
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// The window's horizontal DPI divided by the 96 DPI baseline; for example, 144 DPI gives
        /// 1.5.
        /// </summary>
        public static float GetScreenRatio(Window mainWindow)
        {
            Graphics g = System.Drawing.Graphics.FromHwnd(new WindowInteropHelper(mainWindow).Handle);
            float curDpi = g.DpiX / 96;
            g.Dispose();
            return curDpi;
        }

        public static System.Windows.Media.ImageSource ChangeBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI bitmap handle that the caller of GetHbitmap owns, so it is
            // deleted once the image source holds a copy of its pixels.
            IntPtr hBitmap = bitmap.GetHbitmap();
            System.Windows.Media.ImageSource wpfBitmap =
             System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                 hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                                         System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            return wpfBitmap;
        }

        /// <summary>
        /// Scales the rec region of img into a bitmap of the given size and paints only the ellipse
        /// inscribed in that bitmap; the rest stays as the new bitmap's initial pixels. Clamp keeps
        /// the texture from tiling past rec's edges.
        /// </summary>
        public static Bitmap CutEllipse(System.Drawing.Image img, Rectangle rec, System.Drawing.Size size)
        {
            Bitmap bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                using (TextureBrush b = new TextureBrush(img, WrapMode.Clamp, rec))
            {
                // Maps texture space onto the output. Example: rec 200×100 into a 100×100 size
                // gives factors 0.5 and 1.
                b.ScaleTransform((float)bitmap.Width / rec.Width, (float)bitmap.Height / rec.Height);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(b, new Rectangle(System.Drawing.Point.Empty, size));
            }
            return bitmap;
        }

        /// <summary>
        /// Draws srcImg clipped to polygon p into a bitmap sized by fScreenRatio. Vertices are in
        /// display coordinates scaled by fRatio, so each is divided by fRatio and multiplied by
        /// fScreenRatio. Example: vertex (300,150) with fRatio 1.5 and screen ratio 1.25 maps to
        /// (250,125).
        /// </summary>
        public static Bitmap cutPolygonImage(System.Drawing.Image srcImg, System.Windows.Point[] p, float fRatio, float fScreenRatio)
        {
            Bitmap outputImg = new Bitmap((int)(srcImg.Width * fScreenRatio), (int)(srcImg.Height * fScreenRatio));
            //创建Graphics对象，用于高质量呈现图片
            Graphics g = Graphics.FromImage(outputImg);
            //创建GraphicsPath对象，并向其添加图形
            GraphicsPath path = new GraphicsPath();  //封闭的曲线  
            System.Drawing.PointF[] points = new System.Drawing.PointF[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                float X = (float)(p[i].X / fRatio * fScreenRatio);
                float Y = (float)(p[i].Y / fRatio * fScreenRatio);
                points[i] = new System.Drawing.PointF(X, Y);   //图片显示是缩放，所以需要使用缩放坐标  
            }
            path.AddPolygon(points);
            //将GraphicsPath设置为Graphics的裁剪区域
            g.SetClip(path);
            //绘制图片，输出为不规则图像。
            g.DrawImage(srcImg, new System.Drawing.Point(0, 0));
            path.Dispose();
            g.Dispose();
            return outputImg;
        }

        /// <summary>
        /// Extension form of the bitmap conversion. The finally block frees the GDI handle even
        /// when CreateBitmapSourceFromHBitmap throws.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bmp)
        {
            IntPtr ptr = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ptr);
            }

        }
    }
}
