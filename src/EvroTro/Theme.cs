/*
 * Holds the setup UI's shared look: a dark colour palette, spacing and button sizes, and font
 * getters. It has factory methods that build check boxes, buttons and labels in that style. Images
 * and icons are read from resources embedded in this assembly by name suffix, and failures give
 * null instead of throwing. Scale resizes art to a fixed height, and Bytes turns a byte count into
 * KB, MB or GB text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EvroTro
{
    internal static class Theme
    {
        public static readonly Color Window = Color.FromArgb(45, 45, 48);
        public static readonly Color Panel = Color.FromArgb(37, 37, 38);
        public static readonly Color Gold = Color.FromArgb(255, 201, 0);
        public static readonly Color Text = Color.White;
        public static readonly Color Muted = Color.FromArgb(154, 154, 154);
        public static readonly Color Dim = Color.FromArgb(112, 112, 116);
        public static readonly Color Border = Color.FromArgb(63, 63, 70);
        public static readonly Color Accent = Color.FromArgb(14, 99, 156);
        public static readonly Color AccentHot = Color.FromArgb(17, 119, 187);
        public static readonly Color Button = Color.FromArgb(63, 63, 70);
        public static readonly Color ButtonHot = Color.FromArgb(80, 80, 88);
        public static readonly Color Good = Color.FromArgb(127, 191, 127);

        public const string Family = "Segoe UI";

        /// <summary>
        /// Layout metrics; ButtonW and ButtonH give every MakeButton button its Size.
        /// </summary>
        public const int Pad = 34;
        public const int Gap = 12;
        public const int GapWide = 26;
        public const int HeaderH = 108;
        public const int FooterH = 74;
        public const int ButtonW = 116;
        public const int ButtonH = 36;

        /// <summary>
        /// Each get builds a new Font, so every read allocates one; hold the value in a variable
        /// rather than reading the property repeatedly.
        /// </summary>
        public static Font H1 { get { return new Font(Family, 19f, FontStyle.Regular, GraphicsUnit.Point); } }
        public static Font H2 { get { return new Font(Family, 13.5f, FontStyle.Regular, GraphicsUnit.Point); } }
        public static Font Body { get { return new Font(Family, 9.75f, FontStyle.Regular, GraphicsUnit.Point); } }
        public static Font Small { get { return new Font(Family, 8.25f, FontStyle.Regular, GraphicsUnit.Point); } }
        public static Font Mono { get { return new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point); } }

        public static CheckBox MakeCheck(string text, bool chk = false)
        {
            return new CheckBox
            {
                Text = text,
                Font = Body,
                ForeColor = Text,
                BackColor = Color.Transparent,
                Checked = chk,
                AutoSize = true,
                FlatStyle = FlatStyle.Standard,
                Cursor = Cursors.Hand,
                Padding = new Padding(4, 0, 0, 0),
                AccessibleRole = AccessibleRole.CheckButton,
            };
        }

        public static Button MakeButton(string text, bool primary = false)
        {
            var b = new Button
            {
                Text = text,
                Font = Body,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Text,
            };
            // Primary buttons use the accent blue, others the grey Button colour. The same choice
            // is repeated for the border and the hover colour.
            b.BackColor = primary ? Accent : Button;
            b.Size = new Size(ButtonW, ButtonH);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.AccessibleRole = AccessibleRole.PushButton;
            b.AccessibleName = text;
            b.FlatAppearance.BorderColor = primary ? AccentHot : Border;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = primary ? AccentHot : ButtonHot;
            // Disabled buttons must read as disabled, so set their colours explicitly.
            b.EnabledChanged += (s, e) =>
            {
                var btn = (Button)s;
                bool on = btn.Enabled;
                // primary is captured from creation, so re-enabling always restores these colours
                // and overwrites any BackColor set on the button later.
                btn.BackColor = on ? (primary ? Accent : Button) : Color.FromArgb(51, 51, 56);
                btn.ForeColor = on ? Text : Color.FromArgb(119, 119, 124);
                btn.Cursor = on ? Cursors.Hand : Cursors.Default;
            };
            return b;
        }

        public static Label MakeLabel(string text, Font font, Color colour)
        {
            // AutoSize is off, so the caller must give each label a Size or it keeps the default
            // one.
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = colour,
                BackColor = Color.Transparent,
                AutoSize = false,
            };
        }

        /// <summary>Load an embedded PNG/icon by manifest suffix; null if missing.</summary>
        public static Image LoadEmbedded(string name)
        {
            // Any exception, including a resource that is not a valid image, falls through to the
            // null return.
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // The first name in manifest order that ends with the text wins, with no
                    // whole-name check, so "logo.png" also matches "biglogo.png".
                    if (!res.EndsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream s = asm.GetManifestResourceStream(res))
                    {
                        if (s == null) return null;
                        // Image.FromStream needs its stream to stay open while the image is alive.
                        // Copying into a MemoryStream lets the resource stream be disposed, and
                        // the copy stays with the image.
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        ms.Position = 0;
                        return Image.FromStream(ms);
                    }
                }
            }
            catch { /* no art embedded — callers handle null */ }
            return null;
        }

        public static Icon LoadEmbeddedIcon(string name)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Same suffix match as LoadEmbedded; the first match is used, and a null
                    // stream gives null.
                    if (!res.EndsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream s = asm.GetManifestResourceStream(res))
                        return s == null ? null : new Icon(s);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Scale an image to a fixed height, keeping its aspect ratio.</summary>
        public static Image Scale(Image src, int height)
        {
            if (src == null) return null;
            // Width keeps the aspect ratio and is at least 1: a 400×100 image scaled to height 36
            // becomes 144×36.
            int w = Math.Max(1, (int)Math.Round(src.Width * (height / (double)src.Height)));
            // Returns a new Bitmap that the caller owns; src is left unchanged and is not
            // disposed.
            var bmp = new Bitmap(w, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, w, height);
            }
            return bmp;
        }

        public static string Bytes(long b)
        {
            // At 1 GiB and above the value has two decimals: 3,221,225,472 bytes gives "3.00 GB".
            if (b >= 1L << 30) return string.Format("{0:N2} GB", b / 1024.0 / 1024 / 1024);
            if (b >= 1L << 20) return string.Format("{0:N0} MB", b / 1024.0 / 1024);
            // Kilobytes use integer division and are never below 1: 5,000 bytes gives "4 KB", and
            // 0 bytes gives "1 KB".
            return string.Format("{0:N0} KB", Math.Max(1, b / 1024));
        }
    }
}
