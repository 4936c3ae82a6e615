/*
 * Builds the bitmaps that the custom widgets draw with, and measures text. Backgrounds are
 * assembled from resource pieces: fixed corners, edges that CreateImageRepeatedly tiles or that
 * are stretched, and a filled or tiled middle. Text is measured on a shared one-pixel surface, and
 * GetString uses those measurements to cut a label down until it fits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Properties = torrilio.Properties;

namespace TORRILIO.Common
{
    public static class ImageUtils
    {
        /// <summary>
        /// The one-pixel bitmap only gives MeasureString and MeasureCharacterRanges a surface to
        /// measure on; it is created when the class is first used and shared by every measuring
        /// call.
        /// </summary>
        private static Graphics graphicsMethods = Graphics.FromImage(new Bitmap(1, 1) /*dummy*/); 

        /// <summary>
        /// Draws copies of src side by side from x = 0 across the full width of res and clips the
        /// last copy at the edge. For vertical tiling, both images are turned 90 degrees so the
        /// same loop fills the height, and then res is turned back. Example: a 30x1 strip into a
        /// 30x46 target becomes 1x30 into 46x30, drawn 46 times.
        /// </summary>
        public static void CreateImageRepeatedly(Bitmap src, Bitmap res, bool isHorizontal)
        {
            Bitmap tmp = new Bitmap(src, src.Width, src.Height);

            if (!isHorizontal)
            {
                tmp.RotateFlip(RotateFlipType.Rotate90FlipNone); // instead of transposing, just rotate bitmap and filp it back at the end
                res.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }

            Graphics g = Graphics.FromImage(res);
            for (int i = 0; i < res.Width; i += tmp.Width)
            {
                g.DrawImage(tmp, new Point(i, 0));
            }
            g.Dispose();

            if (!isHorizontal)
            {
                res.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }

            tmp.Dispose();
        }

        /// <summary>
        /// The separator is 20 px narrower than the dropdown, with an 18 px left cap, a tiled
        /// middle from x = 18 and an 18 px right cap at Width - 24. Example: a 200 px dropdown
        /// gives Width 180 and a 138 px middle ending at 156, and the right cap covers 156 to 174,
        /// so the last 6 px stay transparent.
        /// </summary>
        public static Bitmap CreateDropDownSeparator(ToolStripDropDown dropdown)
        {
            int Width = dropdown.Width - 20;
            int Height = 6; // consts

            Bitmap bmap = new Bitmap(Width, Height);

            Graphics g = Graphics.FromImage(bmap);

            Bitmap sepMid = new Bitmap(Width - 42, Height); // consists of left and right sides and some pixels for middle

            CreateImageRepeatedly(new Bitmap(Properties.Resources.Menu_SeparatorM, 1, Height) /*resizing to 1px width*/, sepMid, true);

            // drawing separator start
            g.DrawImage(sepMid, new Point(18, 0));

            g.DrawImageUnscaled(new Bitmap(Properties.Resources.Menu_SeparatorL, 18, 6), new Point(0, 0));
            g.DrawImage(new Bitmap(Properties.Resources.Menu_SeparatorR, 18, 6), new Point(Width - 6 * 4, 0));

            return bmap;
        }

        /// <summary>
        /// Uses 30x24 top corners, 30x30 bottom corners, edges tiled from one-pixel slices and a
        /// solid middle, then copies the result 2 px lower into a taller bitmap so the top two rows
        /// stay transparent. Positions read each resource's own Width and Height while the pieces
        /// are resized to fixed sizes, so the seams line up only when the resources have exactly
        /// these sizes.
        /// </summary>
        public static Image InitDropDownBackGround(ToolStripDropDown dropdown)
        {
            int Width = dropdown.Width;
            int Height = dropdown.Height;

            Bitmap bmap = new Bitmap(Width, Height);

            // The solid middle fill spans x 30 to Width - 30 and y 24 to Height - 30; for a
            // 150x100 dropdown that is a 90x46 rectangle at (30, 24).
            Graphics g = Graphics.FromImage(bmap);

            // middle color
            g.FillRectangle(new SolidBrush(Color.FromArgb(224, 224, 217)), new Rectangle(30, 24, Width - 30 - 30, Height - 30 - 24));

            // borders

            Bitmap piece = new Bitmap(Properties.Resources.Menu_TL, 30, 24);
            g.DrawImage(piece, new Point(0, 0));

            piece = new Bitmap(Properties.Resources.Menu_TR, 30, 24);
            g.DrawImage(piece, new Point(Width - piece.Width, 0));

            // top sides

            piece = new Bitmap(Width - 30 - 30, 24);
            CreateImageRepeatedly(new Bitmap(Properties.Resources.Menu_TM, 1, 24), piece, true);
            g.DrawImage(piece, new Point(Properties.Resources.Menu_TL.Width, 0));

            // The side strips are skipped when no height remains between the top and bottom rows,
            // because a Bitmap needs a positive height.
            if (Height - 24 - 30 > 0)
            {
                piece = new Bitmap(30, Height - 24 - 30);
                CreateImageRepeatedly(new Bitmap(Properties.Resources.Menu_ML, 30, 1), piece, false);
                g.DrawImage(piece, new Point(0, Properties.Resources.Menu_TL.Height));

                piece = new Bitmap(30, Height - 24 - 30);
                CreateImageRepeatedly(new Bitmap(Properties.Resources.Menu_MR, 30, 1), piece, false);
                g.DrawImage(piece, new Point(Width - Properties.Resources.Menu_MR.Width, Properties.Resources.Menu_TR.Height));
            }

            // bottom sides

            piece = new Bitmap(Width - 30 - 30, 30);
            CreateImageRepeatedly(new Bitmap(Properties.Resources.Menu_BM, 1, 30), piece, true);
            g.DrawImage(piece, new Point(Properties.Resources.Menu_BL.Width, Height - Properties.Resources.Menu_BM.Height));

            g.DrawImage(new Bitmap(Properties.Resources.Menu_BL, 30, 30), new Point(0, Height - Properties.Resources.Menu_BL.Height));
            g.DrawImage(new Bitmap(Properties.Resources.Menu_BR, 30, 30), new Point(Width - Properties.Resources.Menu_BR.Width, Height - Properties.Resources.Menu_BR.Height));
            
            Bitmap bmap2 = new Bitmap(bmap.Width, bmap.Height + 2);
            Graphics.FromImage(bmap2).DrawImage(bmap, 0, 2);

            return bmap2;
        }



        /// <summary>
        /// Each pass drops the last four characters and appends three dots, so the first pass
        /// removes four visible characters and each later pass removes one. Example: "Storage01"
        /// becomes "Stora...", then "Stor...", and so on down to "..." if nothing fits. The result
        /// can still be wider than width when the loop stops at "..." or at text shorter than four
        /// characters.
        /// </summary>
        public static string GetString(string text, double width, string fontFamilystr, double fontSize)
        {
            SizeF s = GetStringSize(text, fontFamilystr, fontSize);

            if (s.Width > width)
            {
                // precise
                do
                {
                    if (text.Length - 4 < 0 || text.Equals(Constants.ellipsis))
                    {
                        break;
                    }
                    text = text.Substring(0, text.Length - 4) + Constants.ellipsis;
                    s = GetStringSize(text, fontFamilystr, fontSize);
                } while (s.Width > width);
            }

            return text;
        }

        /// <summary>
        /// GDI+ MeasureString reports a slightly larger box than the character-range bounds that
        /// MeasureStringSizeF returns.
        /// </summary>
        public static SizeF GetStringSize(string text, Font font)
        {
            return graphicsMethods.MeasureString(text, font);
        }

        /// <summary>
        /// Draws table rounded corners background.
        /// </summary>
        /// <param name="width">desired width of an rounded corners span</param>
        /// <param name="height">desired height of an rounded corners span</param>
        /// <returns>Image of a maximized shell of a Window</returns>
        public static Bitmap InitInternalWindowBackGround(int width, int height)
        {
            Bitmap bmap = new Bitmap (width, height);

            Graphics g = Graphics.FromImage(bmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // borders

            Bitmap piece = new Bitmap(Properties.Resources.TL, 24, 24);
            g.DrawImage(piece, new Point(0, 0));
            
            piece = new Bitmap(Properties.Resources.TR, 24, 24);
            g.DrawImage(piece, new Point(width - piece.Width, 0));

            // top sides

            piece = new Bitmap(width - 24-24, 24);
            CreateImageRepeatedly(new Bitmap(Properties.Resources.TM, 24, 24), piece, true);
            g.DrawImage(piece, new Point(Properties.Resources.TM.Width, 0));


            // The sides are stretched, not tiled, from a 194 px high copy to fill the space
            // between the 24 px top and bottom rows, and only when that space is positive.
            // Example: a height of 200 gives 24x152 side strips at y = 24.
            if (height - 24 - 24 > 0)
            {
                piece = new Bitmap(new Bitmap(Properties.Resources.ML, 24, 194), 24, height - 24 - 24);
                g.DrawImage(piece, new Point(0, Properties.Resources.TL.Height));

                piece = new Bitmap(new Bitmap(Properties.Resources.MR, 24, 194), 24, height - 24 - 24);
                g.DrawImage(piece, new Point(width - Properties.Resources.MR.Width, Properties.Resources.TR.Height));
            }

            // bottom sides

            piece = new Bitmap(width - 24 - 24, 24);
            CreateImageRepeatedly(new Bitmap(Properties.Resources.BM, 24, 24), piece, true);
            g.DrawImage(piece, new Point(Properties.Resources.BL.Width, height - Properties.Resources.BM.Height));

            g.DrawImage(new Bitmap(Properties.Resources.BL, 24, 24), new Point(0, height - Properties.Resources.BL.Height));
            
            g.DrawImage(new Bitmap(Properties.Resources.BR, 24, 24), new Point(width - Properties.Resources.BR.Width, height - Properties.Resources.BR.Height));

            // middle
            piece = new Bitmap(width - 24 - 24, 194);
            // The middle is tiled across from a 24x194 slice and then stretched to the inner
            // height. Example: a 300x200 image gets a 252x152 middle at (24, 24).
            CreateImageRepeatedly(new Bitmap(Properties.Resources.MM, 24, 194), piece, true);
            Bitmap m = new Bitmap(piece, width - 24 - 24, height - 24 - 24);
            g.DrawImage(m, new Point(24, 24));

            return bmap;
        }

        /// <summary>
        /// calc string size using given graphics
        /// </summary>
        public static SizeF MeasureStringSizeF(Graphics g, string text, Font font)
        {
            // Measures the whole string as one character range laid out in a 1000x1000 box, so
            // text wider than 1000 px wraps instead of making the result wider.
            StringFormat format = new StringFormat();
            RectangleF rect = new RectangleF(0, 0, 1000, 1000);

            CharacterRange[] ranges = { new CharacterRange(0, text.Length) };
            format.SetMeasurableCharacterRanges(ranges);

            Region[] regions = g.MeasureCharacterRanges(text, font, rect, format);
            rect = regions[0].GetBounds(g);

            // Right and Bottom include any offset from the top-left corner of the box, and one
            // pixel is added to each.
            return new SizeF(rect.Right + 1.0f, rect.Bottom + 1.0f);
        }

        /// <summary>
        /// calc string size using default graphics
        /// </summary>
        public static SizeF MeasureStringSizeF(string text, Font font)
        {
            return MeasureStringSizeF(graphicsMethods, text, font);
        }

        /// <summary>
        /// The size is in points, the default unit of this Font constructor, and FontFamily throws
        /// if the family name is not an installed font.
        /// </summary>
        private static SizeF GetStringSize(string text, string fontFamily, double fontSize)
        {
            // A new Font is created and disposed on every call.
            using (FontFamily family = new FontFamily(fontFamily))
            using (Font f = new Font(family, (float)fontSize))
            {
                return MeasureStringSizeF(text, f);
            }
        }

    }
}
