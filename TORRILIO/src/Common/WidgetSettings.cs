/*
 * Collects the fonts, brushes, pens, colors, sizes and offsets that the custom widgets share,
 * grouped by widget. Any code can reassign the public static fields, and the new value then
 * affects every later reader. The get-only properties return either constants or copies of private
 * struct fields, so callers cannot change those values. The Font and Pen objects are created on
 * first use of the class and shared, so disposing one through any user breaks it for all the
 * others.
 */
using System.Drawing;
using System.Windows.Forms;
using torrilio.Properties;

namespace TORRILIO.Common
{
    public static class WidgetSettings
    {
        #region XMDropDownSettings

        /// <summary>
        /// Selected items draw white text on a black fill while regular items use black text, so
        /// selection shows as inverted colors.
        /// </summary>
        public static Brush menuDropDownSelectedItemBackColor = Brushes.Black;
        public static Brush menuDropDownRegulartemFontColor = Brushes.Black;
        public static Brush menuDropDownSelectedFontColor = Brushes.White;
        public static int menuDropDownSeparatorAligment = 11;
        public static int menuDropDownAligmentLeft = 25;
        /// <summary>
        /// The last constructor argument is the GDI character set byte, and the other Arial fonts
        /// here that take that argument pass the same value.
        /// </summary>
        public static Font menuDropDownFont = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Point, (byte)204);
        public static Padding menuDropDownfirsItemMergin = new Padding(0, 14, 0, 0);
        public static Point menuDropDownTextLocationShift = new Point(35, 3);
        public static Size menuDropDownTextRightShift = new Size(25, 2);
        #endregion XMDropDownSettings


        #region XMMenuSettings -- Menu Settings
        /// <summary>
        /// Its width and height are negative, so it reads as offsets applied to another rectangle
        /// rather than an area to draw.
        /// </summary>
        static Rectangle xMDropDownSlectedRectShift = new Rectangle(12, 0, -24, -2);

        /// <summary>
        /// These get-only properties return a fixed value on every read, so changing them means
        /// editing the code, unlike the public fields above.
        /// </summary>
        public static int XMDropDownSeparatorHeight 
        { 
            get {
                return 7; 
            }
        }

        public static Rectangle XMDropDownSlectedRectShift
        {
            get
            {
                return xMDropDownSlectedRectShift;
            }
        }

        public static int XMDropDownSelectMultipleSift
        {
            get
            {
                return -35;
            }
        }

        static Point xMDropDownBGLocation = new Point(0, 0);

        public static Point XMDropDownBGLocation
        {
            get { return xMDropDownBGLocation; }
        }

        public static Size XMenuItemSeparatorSize
        {
            get
            {
                return new Size(2, 24);
            }
        }

        public static Point XMSeparatorUpShift
        {
            get
            {
                return new Point(0, 6);
            }
        }

        public static Point XMSeparatorDownShift
        {
            get
            {
                return new Point(0, -4);
            }
        }

        public static float XMSeparatorLineWIdth
        {
            get
            {
                return 4;
            }
        }

        static Font xMenuItemFont = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Point, (byte)204);

        public static int XmddsWidthDelta
        {
            get { return 40; }
        }


        public static Size XMIElipseSize = new Size(3,3);

        public static Font XMenuItemFont
        {
            get { return xMenuItemFont; }            
        }
        #endregion XMMenuSettings

        #region XColumnSettings
        public static int XColumnMinWidth = 50;
        #endregion XColumnSettings

        #region XTableSettings
        /// <summary>
        /// Alpha values of 19 and 10 out of 255 give translucent black, so odd rows come out
        /// slightly darker than even rows over whatever lies behind the table.
        /// </summary>
        public static Color XTOddColor = Color.FromArgb(19, Color.Black.R, Color.Black.G, Color.Black.B);
        public static Color XTEvenColor = Color.FromArgb(10, Color.Black.R, Color.Black.G, Color.Black.B);
        static Size xTAligment = new Size(70, 120);
        static Point xTBackGroundImageLocation = new Point(0, 0);

        public static Font XTCellsFont = new Font("Arial", 8.5f, FontStyle.Bold, GraphicsUnit.Point, (byte)204);

        public static Font PathFont = new Font("Arial", 9, FontStyle.Regular, GraphicsUnit.Point, (byte)204);    

        /// <summary>
        /// Size and Point are structs, so this returns a copy and the stored value cannot be
        /// changed from outside.
        /// </summary>
        public static Size XTAligment
        {
            get
            {
                return xTAligment;
            }
        }

        public static Point XTBackGroundImageLocation
        {
            get
            {
                return xTBackGroundImageLocation;
            }
        }


        #endregion XTableSettings

        #region XFileSettings
        static Font xFileLabelFont = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Point, (byte)204);

        public static Pen XPenBlackSeperator = new Pen(Color.Black, 1);
        public static Pen XPenBlack = new Pen(Color.Black, 2);

        public static Font XFileLabelFont
        {
            get
            {
                return xFileLabelFont;
            }
        }
        #endregion XFileSettings

        #region XButtonSettings
        static Font xButtonFont = new Font("Arial", 10, FontStyle.Bold);
        #endregion XButtonSettings

        #region DialogSettings
        static Font dialogFont = new Font("Arial", 10, FontStyle.Bold);
        static Font dialogCheckBoxFont = new Font("Arial", 8, FontStyle.Bold);

        public static Font XButtonFont
        {
            get
            {
                return xButtonFont;
            }
        }
        public static Font DialogFont
        {
            get
            {
                return dialogFont;
            }
        }
        public static Font DialogCheckBoxFont
        {
            get
            {
                return dialogCheckBoxFont;
            }
        }

        public static Color BorderColor = Color.FromArgb(128, 128, 128);
        /// <summary>
        /// Because these are const, their values are copied into compiled callers, and changing
        /// them requires rebuilding every assembly that uses them.
        /// </summary>
        public const int RegularTextBoxHeight = 21;
        public const int RegularTextBoxWidth = 212;
        #endregion DialogSettings

        #region Colors

        public static Color DefaultCellBackColor = Color.FromArgb(255, 204, 102);

        public static Color DefaultCellSelectionBackColor = Color.FromArgb(54, 101, 157);

        /// <summary>
        /// This font is built from a FontFamily object rather than a name; it is still a 10 point
        /// bold Arial.
        /// </summary>
        public static Font TableHeadersFont = new Font(new FontFamily("Arial"), 10, FontStyle.Bold);
        public static int ColumnHeadersHeight = 21;
        public static int ColumnHeadersWidth = 140;

        public static Color ColumnHeaderBackColor = Color.FromArgb(96, 135, 181);

        #endregion Colors

        #region about window

        public static int bitmapTitleHeight = 30;
        public static int firstLineTitleY = 5;
        public static int secondLineTitleY = 7;
        public static int firstLineWidth = 34;
        public static int rightShift = 15;

        #endregion about window
    }
}
