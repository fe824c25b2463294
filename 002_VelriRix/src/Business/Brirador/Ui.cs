using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelriRix.Business.Brirador
{
    /// <summary>The look the connector's windows share: fonts, colours and the few controls and signs they are built of.</summary>
    public static class Ui
    {
        public static readonly Font Title = new Font("Segoe UI", 15f);
        public static readonly Font Body = new Font("Segoe UI", 9f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Small = new Font("Segoe UI", 8.25f);
        public static readonly Font Mono = new Font("Consolas", 12f);

        public static readonly Color Text = Color.FromArgb(32, 32, 32);
        public static readonly Color Muted = Color.FromArgb(96, 96, 96);
        public static readonly Color Line = Color.FromArgb(222, 222, 222);
        public static readonly Color Soft = Color.FromArgb(246, 247, 249);
        public static readonly Color Error = Color.FromArgb(180, 35, 24);
        public static readonly Color OkText = Color.FromArgb(16, 124, 65);
        public static readonly Color WarnText = Color.FromArgb(138, 75, 0);
        public static readonly Color Accent = Color.FromArgb(0, 103, 192);

        /// <summary>A label that wraps at the given width and grows with its text.</summary>
        public static System.Windows.Forms.Label Label(string text, Font font, Color? color, int width)
        {
            return new System.Windows.Forms.Label
            {
                Text = text, Font = font ?? Body, ForeColor = color ?? Text, AutoSize = true,
                MaximumSize = new Size(width, 0), Margin = new Padding(0, 0, 0, 8)
            };
        }

        public static Button Button(string text, bool primary)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, MinimumSize = new Size(88, 32), Padding = new Padding(8, 0, 8, 0), FlatStyle = FlatStyle.Flat,
                Font = primary ? Bold : Body, BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Text, UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(190, 190, 190);
            return button;
        }

        public static LinkLabel Link(string text, Action click)
        {
            var link = new LinkLabel { Text = text, Font = Small, AutoSize = true, LinkColor = Accent, ActiveLinkColor = Accent, LinkBehavior = LinkBehavior.HoverUnderline };
            link.LinkClicked += delegate { click(); };
            return link;
        }

        /// <summary>A small coloured tag: green when all is well, amber otherwise.</summary>
        public static System.Windows.Forms.Label Badge(string text, bool ok)
        {
            return new System.Windows.Forms.Label
            {
                Text = text, Font = Small, AutoSize = true, Padding = new Padding(6, 2, 6, 2),
                ForeColor = ok ? OkText : WarnText, BackColor = ok ? Color.FromArgb(223, 244, 229) : Color.FromArgb(253, 240, 213)
            };
        }

        /// <summary>A grey hint inside an empty text box, gone once something is typed.</summary>
        public static void Cue(TextBox box, string hint)
        {
            var cue = new System.Windows.Forms.Label { Text = hint, ForeColor = Color.FromArgb(150, 150, 150), AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
            cue.Click += delegate { box.Focus(); };
            EventHandler show = delegate { cue.Visible = box.TextLength == 0; };
            box.TextChanged += show;
            box.Controls.Add(cue);
            show(box, EventArgs.Empty);
        }

        public static Icon ExeIcon(int size)
        {
            using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) return new Icon(icon, size, size);
        }

        /// <summary>A square picture of the given size with one sign drawn on it in the given colour.</summary>
        public static Bitmap Sign(int size, Action<Graphics, float, Color> draw, Color color)
        {
            var picture = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(picture))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                draw(graphics, size, color);
            }
            return picture;
        }

        public static void DrawLock(Graphics graphics, float size, Color color)
        {
            using (var pen = new Pen(color, size / 8f))
            using (var brush = new SolidBrush(color))
            {
                graphics.DrawArc(pen, size * 0.28f, size * 0.08f, size * 0.44f, size * 0.5f, 180, 180);
                graphics.DrawLine(pen, size * 0.28f, size * 0.33f, size * 0.28f, size * 0.5f);
                graphics.DrawLine(pen, size * 0.72f, size * 0.33f, size * 0.72f, size * 0.5f);
                graphics.FillRectangle(brush, size * 0.14f, size * 0.46f, size * 0.72f, size * 0.5f);
            }
        }

        public static void DrawPencil(Graphics graphics, float size, Color color)
        {
            using (var pen = new Pen(color, size / 5f))
            using (var brush = new SolidBrush(color))
            {
                graphics.DrawLine(pen, size * 0.86f, size * 0.14f, size * 0.3f, size * 0.7f);
                graphics.FillPolygon(brush, new[] { new PointF(size * 0.2f, size * 0.6f), new PointF(size * 0.4f, size * 0.8f), new PointF(size * 0.06f, size * 0.94f) });
            }
        }

        /// <summary>Two bars to pause, a triangle to resume.</summary>
        public static Bitmap PauseSign(int size, bool resume, Color color)
        {
            return Sign(size, delegate(Graphics graphics, float side, Color ink)
            {
                using (var brush = new SolidBrush(ink))
                {
                    if (resume) graphics.FillPolygon(brush, new[] { new PointF(side * 0.25f, side * 0.14f), new PointF(side * 0.85f, side * 0.5f), new PointF(side * 0.25f, side * 0.86f) });
                    else
                    {
                        graphics.FillRectangle(brush, side * 0.2f, side * 0.14f, side * 0.22f, side * 0.72f);
                        graphics.FillRectangle(brush, side * 0.58f, side * 0.14f, side * 0.22f, side * 0.72f);
                    }
                }
            }, color);
        }
    }

    /// <summary>The square button at the end of a workspace's row: pause it, or resume it when it is paused.</summary>
    public sealed class PauseButton : Button
    {
        public PauseButton(bool resume)
        {
            Resume = resume;
            Size = new Size(38, 38);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(190, 190, 190);
            BackColor = Color.White;
            UseVisualStyleBackColor = false;
            Image = Ui.PauseSign(16, resume, resume ? Ui.Accent : Ui.Text);
        }

        public bool Resume { get; private set; }

        protected override void Dispose(bool disposing)
        {
            var image = Image;
            base.Dispose(disposing);
            if (disposing && image != null) image.Dispose();
        }
    }
}
