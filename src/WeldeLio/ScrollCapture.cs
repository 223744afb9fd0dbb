/*
 * Stitches a tall image from a screen region by repeatedly grabbing it, sending a mouse event and
 * appending the newly revealed rows. Run drives the loop, FindShift measures how far the content
 * moved between consecutive grabs, and Append adds that many bottom rows of the new grab. Run
 * stops on Esc, on no movement, when no shift matches, at a size cap or after 24 steps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WeldeLio
{
    internal sealed class ScrollResult
    {
        public Bitmap Image;
        public string Note;
    }

    internal static class ScrollCapture
    {
        /// <summary>
        /// Returns how many rows the content moved up between two equal-sized grabs, or -1 if the
        /// sizes differ or no shift matches closely enough.
        /// </summary>
        public static int FindShift(Bitmap previous, Bitmap next)
        {
            if (previous.Size != next.Size) return -1;
            int w = previous.Width, h = previous.Height;
            double best = double.MaxValue;
            int bestShift = -1;
            // Compares next row y with previous row y+shift for each shift below 4/5 of the
            // height, and the strict less-than keeps the smallest shift on ties.
            for (int shift = 0; shift < h * 4 / 5; shift++)
            {
                double sum = 0; int count = 0;
                // With h=500 the margin is 20 rows, so shift 100 samples rows 20 to 379 every 11
                // rows, across the middle 10/12 of the width.
                int top = Math.Max(3, h / 25);
                int bottom = h - shift - Math.Max(3, h / 25);
                if (bottom <= top) continue;
                for (int y = top; y < bottom; y += Math.Max(1, (bottom - top) / 32))
                {
                    for (int x = Math.Max(1, w / 12); x < w * 11 / 12; x += Math.Max(1, w / 16))
                    {
                        var previousPixel = previous.GetPixel(x, y + shift);
                        var nextPixel = next.GetPixel(x, y);
                        sum += Math.Abs(previousPixel.R - nextPixel.R)
                            + Math.Abs(previousPixel.G - nextPixel.G)
                            + Math.Abs(previousPixel.B - nextPixel.B);
                        count += 3;
                    }
                }
                sum /= Math.Max(1, count);
                if (sum < best) { best = sum; bestShift = shift; }
            }
            // The best mean per-channel difference must be under 8 out of 255.
            return best < 8 ? bestShift : -1;
        }

        public static Bitmap Append(Bitmap combined, Bitmap frame, int shift)
        {
            // Combined at 800 rows, a 600-row frame and shift 120 give 920 rows, with frame rows
            // 480 to 599 drawn at rows 800 to 919.
            var result = new Bitmap(combined.Width, combined.Height + shift, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.DrawImageUnscaled(combined, 0, 0);
                g.DrawImage(frame, new Rectangle(0, combined.Height, frame.Width, shift),
                    new Rectangle(0, frame.Height - shift, frame.Width, shift), GraphicsUnit.Pixel);
            }
            return result;
        }

        public static async Task<ScrollResult> Run(Rectangle area)
        {
            var original = Cursor.Position;
            Bitmap combined = null;
            Bitmap previous = null;
            string note = "스크롤 캡처 완료";
            int frames = 1;
            try
            {
                Cursor.Position = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
                await Task.Delay(150).ConfigureAwait(true);
                previous = Native.Grab(area);
                combined = (Bitmap)previous.Clone();
                // Reads and discards the Esc state so that a press from before the loop does not
                // stop it.
                Native.GetAsyncKeyState(Keys.Escape);
                for (int step = 0; step < 24; step++)
                {
                    if ((Native.GetAsyncKeyState(Keys.Escape) & 0x8001) != 0) { note = "Esc로 중지 · 현재까지 캡처"; break; }
                    Native.mouse_event(0x0800u, 0, 0, unchecked((uint)-120), UIntPtr.Zero);
                    await Task.Delay(650).ConfigureAwait(true);
                    if ((Native.GetAsyncKeyState(Keys.Escape) & 0x8001) != 0) { note = "Esc로 중지 · 현재까지 캡처"; break; }
                    var next = Native.Grab(area);
                    try
                    {
                        int shift = await Task.Run(() => FindShift(previous, next)).ConfigureAwait(true);
                        if (shift == 0) { note = "스크롤 끝 또는 움직임 없음 · 현재까지 캡처"; break; }
                        if (shift < 0) { note = "화면 연결을 확인할 수 없어 중지했습니다. 고정 메뉴를 제외하고 다시 선택하세요."; break; }
                        // At width 1600 the 32-million-pixel cap stops growth at 20,000 rows.
                        if ((long)area.Width * (combined.Height + shift) > 32000000L || combined.Height + shift > 25000)
                        {
                            note = "이미지 크기 제한에 도달하여 중지했습니다."; break;
                        }
                        var joined = Append(combined, next, shift);
                        combined.Dispose();
                        combined = joined;
                        previous.Dispose();
                        // Cloned because next is disposed in the inner finally.
                        previous = (Bitmap)next.Clone();
                        frames++;
                    }
                    finally { if (next != null) next.Dispose(); }
                    // frames starts at 1, so 24 steps give at most 25 frames.
                    if (step == 23) note = "최대 25회 캡처에 도달했습니다.";
                }
                var result = combined;
                // Nulling combined keeps the outer finally from disposing the returned image.
                combined = null;
                return new ScrollResult { Image = result, Note = note + " (" + frames + "장 연결)" };
            }
            finally
            {
                if (previous != null) previous.Dispose();
                if (combined != null) combined.Dispose();
                Cursor.Position = original;
            }
        }
    }
}
