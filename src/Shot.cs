using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolderOrg
{
    // 화면 찍기 — IZ_SHOT에 폴더가 있으면 창이 뜨자마자 정해진 크기로 찍어 "클래스이름.png"로 남기고 닫는다.
    internal static class Shot
    {
        private static string Dir { get { return Environment.GetEnvironmentVariable("IZ_SHOT"); } }
        public static bool On { get { return !string.IsNullOrEmpty(Dir); } }

        /// <summary>IZ_SCALE 배율. 없거나 잘못된 값이면 1.</summary>
        public static float ReadScale()
        {
            float v;
            return float.TryParse(Environment.GetEnvironmentVariable("IZ_SCALE"), NumberStyles.Float,
                                  CultureInfo.InvariantCulture, out v) && v > 0 ? v : 1f;
        }

        public static void Attach(Form f, Size size)
        {
            if (!On) return;
            f.Shown += async delegate
            {
                f.ClientSize = size;
                await Task.Delay(1500);            // 목록·글꼴이 다 그려질 때까지
                // 화면에 그려진 그대로 옮겨 온다(DrawToBitmap은 Mono에서 빈 그림을 준다).
                using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    using (var g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
                    Directory.CreateDirectory(Dir);
                    bmp.Save(Path.Combine(Dir, f.GetType().Name + ".png"), ImageFormat.Png);
                }
                f.Close();
            };
        }
    }
}
