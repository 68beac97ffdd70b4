/*
 * Paints the current Frame bitmap scaled into the control, then a temporary feedback box, then a
 * caption band near the bottom edge. ImageBounds decides the image rectangle from Aspect and Fill;
 * OnPaint uses it and reads the public fields on every paint, so a change shows at the next
 * repaint. ShowFeedback stores the box's text and level and sets a deadline 1.5 s ahead.
 * AnimateFeedback must then be called repeatedly so the box fades out and is finally erased.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MovieSeeD
{
    internal sealed class ScreenPanel : Control
    {
        public Bitmap Frame;
        public bool Smooth = true;
        public bool HighContrast;
        /// <summary>
        /// Width-to-height ratio to display; zero or negative falls back to the frame's own pixel
        /// ratio.
        /// </summary>
        public double Aspect;
        /// <summary>
        /// True scales the image to cover the whole control, cropping overflow; false fits it
        /// inside with black bars.
        /// </summary>
        public bool Fill;
        public string Caption = "";
        private string feedbackTitle = "";
        private string feedbackValue = "";
        private double feedbackLevel;
        private bool feedbackVolume;
        private DateTime feedbackUntil;

        /// <summary>
        /// Visibility is purely time-based: it turns false on its own once the deadline passes.
        /// </summary>
        public bool FeedbackVisible { get { return DateTime.UtcNow < feedbackUntil; } }
        public void ShowFeedback(string title, string value, double level, bool volume)
        {
            feedbackTitle = title;
            feedbackValue = value;
            // Clamped to 0..1 so the bar never lights fewer than 0 or more than 24 segments; 1.4
            // lights all 24.
            feedbackLevel = Math.Max(0, Math.Min(1, level));
            feedbackVolume = volume;
            feedbackUntil = DateTime.UtcNow.AddSeconds(1.5);
            Invalidate();
        }

        public void AnimateFeedback()
        {
            // Repaints while the box fades; the first call after expiry repaints once more to
            // erase it, then clears the title so later calls do nothing.
            if (feedbackTitle.Length > 0) { Invalidate(); if (!FeedbackVisible) feedbackTitle = ""; }
        }

        private void DrawFeedback(Graphics g)
        {
            if (!FeedbackVisible) return;
            // Opacity stays full until the last 0.3 s; with 0.15 s left, fade is 0.5, so the
            // background alpha is 115.
            float fade = (float)Math.Min(1, (feedbackUntil - DateTime.UtcNow).TotalSeconds / .3);
            int width = Math.Min(360, Width - 32);
            // Skips drawing when the control is too small to hold the 122-pixel box.
            if (width < 80 || Height < 130) return;
            Rectangle box = new Rectangle((Width - width) / 2, Math.Max(16, Height / 5), width, 122);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = new GraphicsPath())
            {
                // Four 22-pixel corner arcs joined and closed form the rounded rectangle.
                int r = 22; path.AddArc(box.X, box.Y, r, r, 180, 90); path.AddArc(box.Right - r, box.Y, r, r, 270, 90);
                path.AddArc(box.Right - r, box.Bottom - r, r, r, 0, 90); path.AddArc(box.X, box.Bottom - r, r, r, 90, 90); path.CloseFigure();
                using (SolidBrush bg = new SolidBrush(Color.FromArgb((int)(230 * fade), 18, 30, 40))) g.FillPath(bg, path);
                using (Pen border = new Pen(Color.FromArgb((int)(180 * fade), 75, 230, 180))) g.DrawPath(border, path);
            }
            using (Font title = new Font("Segoe UI", 10, FontStyle.Bold))
            using (Font value = new Font("Segoe UI", feedbackVolume ? 26 : 18, FontStyle.Bold))
            using (SolidBrush white = new SolidBrush(Color.FromArgb((int)(255 * fade), 240, 250, 255)))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb((int)(255 * fade), 75, 230, 180)))
            using (SolidBrush track = new SolidBrush(Color.FromArgb((int)(255 * fade), 48, 67, 78)))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.DrawString(feedbackTitle, title, accent, new RectangleF(box.X, box.Y + 12, width, 22), format);
                g.DrawString(feedbackValue, value, white, new RectangleF(box.X, box.Y + 36, width, 42), format);
                for (int i = 0; i < 24; i++)
                {
                    // With width 360, each segment is 316/24 ≈ 13.2 px, drawn 3 px narrower to
                    // leave a gap; level 0.5 lights 12.
                    float segment = (width - 44) / 24f;
                    g.FillRectangle(i < Math.Round(feedbackLevel * 24) ? accent : track, box.X + 22 + i * segment, box.Y + 92, segment - 3, 10);
                }
            }
        }
        public ScreenPanel()
        {
            DoubleBuffered = true;
            // Redraws on resize so the image rectangle and caption are recomputed.
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
            Dock = DockStyle.Fill;
            AccessibleName = "Video display";
            TabStop = true;
        }

        public Rectangle ImageBounds()
        {
            if (Frame == null) return ClientRectangle;
            // Example: an 800×600 control with aspect 16/9 gives w 800, h 450. When fitting, 450 ≤
            // 600 keeps that size at y 75. With Fill, 450 < 600 switches to h 600 and w ≈ 1067, so
            // x ≈ −133. Ceiling rounds the size up so no one-pixel gap remains.
            double a = Aspect > 0 ? Aspect : Frame.Width / (double)Frame.Height;
            double w = Width, h = w / a;
            if (Fill ? h < Height : h > Height) { h = Height; w = h * a; }
            return new Rectangle((int)((Width - w) / 2), (int)((Height - h) / 2), (int)Math.Ceiling(w), (int)Math.Ceiling(h));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.Black);
            // Without a frame, only the prompt and feedback are painted; the caption is skipped.
            if (Frame == null)
            {
                using (Font font = new Font("Segoe UI", 24, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, "MovieSeeD\nOpen a MovieCD to begin", font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                DrawFeedback(e.Graphics);
                return;
            }
            e.Graphics.InterpolationMode = Smooth ? InterpolationMode.Bilinear : InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(Frame, ImageBounds(), 0, 0, Frame.Width, Frame.Height, GraphicsUnit.Pixel);
            // Feedback is painted before the caption, so an overlapping caption band covers it.
            DrawFeedback(e.Graphics);
            if (!string.IsNullOrEmpty(Caption))
            {
                // The size is the height over 24, or over 18 in high contrast, clamped to 18..42;
                // at a height of 600 this gives 25 or about 33.3.
                float size = Math.Max(18, Math.Min(42, Height / (HighContrast ? 18f : 24f)));
                using (Font captionFont = new Font("Segoe UI", size, FontStyle.Bold))
                {
                    TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
                    Size measured = TextRenderer.MeasureText(e.Graphics, Caption, captionFont, new Size(Math.Max(50, Width - 80), Height / 2), flags);
                    // The band is the measured text plus 24 px, capped at Width−30 and centered;
                    // its bottom sits 24 px above the control's bottom.
                    Rectangle band = new Rectangle((Width - Math.Min(measured.Width + 24, Width - 30)) / 2, Height - measured.Height - 36, Math.Min(measured.Width + 24, Width - 30), measured.Height + 12);
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(220, 0, 0, 0))) e.Graphics.FillRectangle(brush, band);
                    TextRenderer.DrawText(e.Graphics, Caption, captionFont, band, Color.White, flags);
                }
            }
        }
    }
}
