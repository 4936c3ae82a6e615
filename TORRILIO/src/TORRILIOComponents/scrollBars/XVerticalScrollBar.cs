using System;
using System.Drawing;
using System.Windows.Forms;
using torrilio.Properties;
using TORRILIO.Common;
using System.Collections.Generic;
using System.Threading;

namespace TORRILIO.TORRILIOComponents.scrollBars
{
    /// <summary>
    /// This a simple ScrollBar which only works vertically.
    /// </summary>
    public class XVerticalScrollBar : Control
    {
        /// <summary>
        /// This enum is only used for internal purposes.
        /// It contains the different areas of a <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private enum Area
        {
            None,
            UpArrow,
            DownArrow,
            Thumb
        }

        /// <summary>
        /// This event is raise each time the value of this <see cref="XVerticalScrollBar"/> was updated.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// The amount by which the <see cref="Value"/> changes for each step while an arrow or the track is pressed.
        /// </summary>
        private int smallChange;

        /// <summary>
        /// Replaced by Height on the first resize while AutoLargeChange is on.
        /// </summary>
        private int largeChange = 1;

        /// <summary>
        /// The <see cref="Value"/> of this <see cref="XVerticalScrollBar"/> which corresponds to <see cref="Minimum"/>.
        /// </summary>
        private int minimum;

        /// <summary>
        /// This <see cref="Dictionary{TKey,TValue}"/> contains all <see cref="Rectangle"/>s of the different areas if the <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private Dictionary<Area, Rectangle> rects;

        /// <summary>
        /// This <see cref="Dictionary{TKey,TValue}"/> keeps track of the current selected <see cref="Area"/>s.
        /// </summary>
        private Dictionary<Area, bool> selected;

        private Dictionary<Bitmap, Bitmap> bitmapsCache;

        /// <summary>
        /// The images that StretchVertically stretches, read once: each read of a resource gives a
        /// new bitmap, which would never hit bitmapsCache.
        /// </summary>
        private readonly Bitmap track = Resources.track, tumbHBlueCenter = Resources.tumbHBlueCenter, tumbHCenter = Resources.tumbHCenter;

        /// <summary>
        /// This field is used to avoid <see cref="XVerticalScrollBar.ValueChanged"/> was raised permanently when <see cref="XVerticalScrollBar.UpdateValue"/> is executed.
        /// </summary>
        private bool mouseDown;

        /// <summary>
        /// This field is used to determine if and in which direction should the <see cref="Value"/> updated.
        /// </summary>
        private Point prevMouseDown;

        /// <summary>
        /// This field is used to store the old <see cref="Value"/> of this <see cref="XVerticalScrollBar"/>.
        /// It is needed when the mouse is moved while the user is pressing a mouse button.
        /// </summary>
        private int oldValue;

        /// <summary>
        /// This field is used to know when we are dragging the <see cref="Thumb"/>.
        /// </summary>
        private bool dragging;

        private int currentValue = 1;

        /// <summary>
        /// Starts nonzero, because SetThumbRectangle divides by Maximum during construction.
        /// </summary>
        private int maximum = Resources.tumbHBlueTop.Height + Resources.tumbHBlueBottom.Height + 1;

        public XVerticalScrollBar()
        {
            Init();
        }

        /// <summary>
        /// Determines if the <see cref="LargeChange"/> height should be changed automatically to the height of the <see cref="XVerticalScrollBar"/> or not.
        /// </summary>
        public bool AutoLargeChange { get; set; }

        /// <summary>
        /// This property returns and sets the value of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        public int Value
        {
            get
            {
                return currentValue;
            }
            set
            {
                currentValue = value;
                // The range is 0 to Maximum - LargeChange; Minimum is not used. The lower check
                // runs second, so it wins when LargeChange is greater than Maximum.
                if (value > Maximum - LargeChange) { currentValue = Maximum - LargeChange; }
                if (currentValue < 0) { currentValue = 0; }
                SetThumbRectangle();
                Invalidate();
            }
        }

        /// <summary>
        /// This property returns and sets  the <see cref="AutoSize"/> property of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        public override bool AutoSize
        {
            get
            {
                return base.AutoSize;
            }
            set
            {
                base.AutoSize = value;
                if (base.AutoSize)
                {
                    // The bar is as wide as the up arrow image.
                    Width = Resources.TopArrow.Width;
                }
            }
        }

        /// <summary>
        /// This property returns and sets the visible range of this <see cref="XVerticalScrollBar"/>, which determines the height of the <see cref="Thumb"/>.
        /// </summary>
        public int LargeChange
        {
            get
            {
                return largeChange;
            }
            set
            {
                largeChange = value;
                SetThumbRectangle();
                Invalidate();
            }
        }

        /// <summary>
        /// This property returns and sets the step by which the <see cref="Value"/> of this <see cref="XVerticalScrollBar"/> changes.
        /// </summary>
        public int SmallChange
        {
            get
            {
                return smallChange;
            }
            set
            {
                smallChange = value;
                Invalidate();
            }
        }

        /// <summary>
        /// This property returns and sets the <see cref="Value"/>  of of this <see cref="XVerticalScrollBar"/> which corresponds to the top of the track.
        /// </summary>
        public int Minimum
        {
            get
            {
                return minimum;
            }
            set
            {
                minimum = value;
                Invalidate();
            }
        }

        /// <summary>
        /// This property returns and sets the <see cref="Value"/> of of this <see cref="XVerticalScrollBar"/> which corresponds to the bottom of the track.
        /// </summary>
        public int Maximum
        {
            get
            {
                return maximum;
            }
            set
            {
                maximum = value;
                SetThumbRectangle();
                Invalidate();
            }
        }

        /// <summary>
        /// This property returns the height of the track of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private int Track
        {
            get
            {
                // This is derived from LargeChange, not Height. It equals the space between the
                // arrows only while AutoLargeChange keeps LargeChange equal to Height. For
                // example, Height 200 with 17 px arrows gives 166.
                return LargeChange - (UpArrowRect.Height + DownArrowRect.Height);
            }

        }

        /// <summary>
        /// This property returns and sets the area of the <see cref="Image"/> torrilio.Properties.Resources.TopArrow of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private Rectangle UpArrowRect
        {
            get
            {
                return rects[Area.UpArrow];
            }
            set
            {
                rects[Area.UpArrow] = value;
            }
        }

        /// <summary>
        /// This property returns and sets the area of the <see cref="Image"/> torrilio.Properties.Resources.bottomArrow of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private Rectangle DownArrowRect
        {
            get
            {
                return rects[Area.DownArrow];
            }
            set
            {
                rects[Area.DownArrow] = value;
            }
        }

        /// <summary>
        /// This property returns and sets the area of the thumb of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private Rectangle ThumbRect
        {
            get
            {
                Rectangle ret = rects[Area.Thumb];
                return ret;
            }
            set
            {
                rects[Area.Thumb] = value;
            }
        }

        /// <summary>
        /// This method is called each time the content of this <see cref="XVerticalScrollBar"/> must be (re)drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(StretchVertically(track, Height), 0, 0, Width, Height);
            if (selected[Area.UpArrow])
            {
                g.DrawImage(Resources.TopArrowBlue, UpArrowRect);
                g.DrawImage(Resources.TopTrackBlue, UpArrowRect.Left, UpArrowRect.Bottom,
                    Width, Resources.TopTrackBlue.Height);
            }
            else
            {
                g.DrawImage(Resources.TopArrow, UpArrowRect);
                g.DrawImage(Resources.TopTrack, UpArrowRect.Left, UpArrowRect.Bottom, Width,
                    Resources.TopTrack.Height);
            }
            if (selected[Area.DownArrow])
            {
                g.DrawImage(Resources.bottomArrowBlue, DownArrowRect);
                g.DrawImage(Resources.bottomTrackBlue, DownArrowRect.Left,
                    DownArrowRect.Top - Resources.bottomTrackBlue.Height,
                    Width, Resources.bottomTrackBlue.Height);
            }
            else
            {
                g.DrawImage(Resources.bottomArrow, DownArrowRect);
                g.DrawImage(Resources.bottomTrack,
                    DownArrowRect.Left, DownArrowRect.Top - Resources.bottomTrack.Height,
                    Width, Resources.bottomTrack.Height);
            }
            Rectangle prevThumbRect = ThumbRect;
            // The centre part between the top and bottom caps. Only this part is stretched; the
            // caps keep their image height.
            Rectangle thumbRect = new Rectangle(prevThumbRect.Left, prevThumbRect.Top + Resources.tumbHBlueTop.Height, prevThumbRect.Width, prevThumbRect.Height - Resources.tumbHBlueTop.Height - Resources.tumbHBlueBottom.Height);
            if (selected[Area.Thumb])
            {
                g.DrawImage(Resources.tumbHBlueTop, ThumbRect.Left, ThumbRect.Top, thumbRect.Width, Resources.tumbHBlueTop.Height);
                Bitmap stretch = StretchVertically(tumbHBlueCenter, thumbRect.Height);
                g.DrawImage(stretch, thumbRect);
                g.DrawImage(Resources.tumbHBlueBottom, ThumbRect.Left, ThumbRect.Bottom - Resources.tumbHBlueBottom.Height, thumbRect.Width, Resources.tumbHBlueBottom.Height);
            }
            else
            {
                g.DrawImage(Resources.tumbHTop, ThumbRect.Left, ThumbRect.Top, thumbRect.Width, Resources.tumbHTop.Height);
                Bitmap stretch = StretchVertically(tumbHCenter, thumbRect.Height);
                g.DrawImage(stretch, thumbRect);
                g.DrawImage(Resources.tumbHBottom, ThumbRect.Left, ThumbRect.Bottom - Resources.tumbHBottom.Height, thumbRect.Width, Resources.tumbHBottom.Height);
            }
        }

        /// <summary>
        /// This method is called each time the mouse was pressed while it is in the area of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mouseDown = true;
                // This call also sets the selected flags that UpdateValue polls, so it must run
                // before the switch.
                switch (getSelectedRect(e.Location))
                {
                    case Area.UpArrow:
                        {
                            getSelectedRect(e.Location);
                            const int UP = -1;
                            UpdateValue(UP, Area.UpArrow);
                        }
                        break;
                    case Area.DownArrow:
                        {
                            getSelectedRect(e.Location);
                            const int DOWN = 1;
                            UpdateValue(DOWN, Area.DownArrow);
                        }
                        break;
                    case Area.Thumb:
                        // The value at the press is the base for every later drag step.
                        oldValue = currentValue;
                        dragging = true;
                        break;
                    case Area.None:
                        {
                            // A track click above the thumb scrolls up; anywhere else it scrolls
                            // down.
                            int sign = e.Location.Y < ThumbRect.Top ? -1 : 1;
                            UpdateValue(sign, Area.None);
                        }
                        break;
                }
                // For arrow and track presses UpdateValue has already returned by now. For the
                // thumb this is the reference point for drag offsets.
                prevMouseDown = e.Location;
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// This method is called each time a mouse button was released while it is in the area of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            mouseDown = false;
            dragging = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// This method is called each time the mouse was moved while it is in the area of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                int yDelta = e.Y - prevMouseDown.Y;
                if (yDelta != 0)
                {
                    // The drag offset is turned into value units by Maximum / Track, the inverse
                    // of the thumb position formula. For example, 10 px with Maximum 1000 and
                    // Track 166 gives 60. The value is always taken from oldValue at the press,
                    // not added up, so rounding does not drift.
                    currentValue = oldValue + (int)(yDelta * Maximum / (float)Track);
                    if (currentValue > Maximum - LargeChange)
                    {
                        currentValue = Maximum - LargeChange;
                        // At a limit the drag reference moves to the pointer, so turning back
                        // moves the thumb at once instead of first making up the overshoot.
                        prevMouseDown = e.Location;
                        oldValue = currentValue;
                    }
                    if (currentValue < 0)
                    {
                        currentValue = 0;
                        prevMouseDown = e.Location;
                        oldValue = currentValue;
                    }
                    SetThumbRectangle();
                    Application.DoEvents();
                    ValueChanged?.Invoke(this, null);
                }
            }
            else
            {
                getSelectedRect(e.Location);
            }
            Invalidate();
        }

        /// <summary>
        /// This method is called each time the mouse left the area of this <see cref="XVerticalScrollBar"/>.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            // rects and selected hold the same three keys.
            foreach (Area area in rects.Keys)
            {
                selected[area] = false;
            }
            Invalidate();
        }

        /// <summary>
        /// This method should be called at first in each constructor.
        /// It initializes this class.
        /// </summary>
        private void Init()
        {
            DoubleBuffered = true;
            AutoLargeChange = true;
            bitmapsCache = new Dictionary<Bitmap, Bitmap>();
            rects = new Dictionary<Area, Rectangle>(3);
            selected = new Dictionary<Area, bool>(3);
            selected.Add(Area.UpArrow, false);
            selected.Add(Area.Thumb, false);
            selected.Add(Area.DownArrow, false);
            rects[Area.UpArrow] = new Rectangle(new Point(0, 0), Resources.TopArrow.Size);
            rects[Area.Thumb] = new Rectangle(new Point(0, UpArrowRect.Bottom), Resources.tumbHCenter.Size);
            // The default Height is used here; ScrollBar_SizeChanged places the down arrow again
            // on every resize.
            rects[Area.DownArrow] = new Rectangle(new Point(0, Height - Resources.bottomArrow.Height), Resources.bottomArrow.Size);
            SetThumbRectangle();
            // Subscribed only after rects is filled, because the handler reads every area.
            SizeChanged += ScrollBar_SizeChanged;
        }

        /// <summary>
        /// This method is called each time the <see cref="XVerticalScrollBar.Size"/> was changed.
        /// </summary>
        private void ScrollBar_SizeChanged(object sender, EventArgs e)
        {
            ThumbRect = new Rectangle(ThumbRect.Location, new Size(Width, ThumbRect.Height));
            rects[Area.DownArrow] = new Rectangle(new Point(0, Height - Resources.bottomArrow.Height), new Size(Width, Resources.bottomArrow.Height));
            // A zero height keeps the last LargeChange, so Track does not collapse to a negative
            // value.
            if ((AutoLargeChange) && (Height > 0))
            {
                // The LargeChange setter already recomputes the thumb.
                LargeChange = Height;
            }
            // prevWidth starts at -1, so the first resize always passes the width to the up arrow
            // and the thumb.
            if (prevWidth != Width)
            {
                Rectangle prev = rects[Area.UpArrow];
                prev.Width = Width;
                rects[Area.UpArrow] = prev;
                prev = rects[Area.Thumb];
                prev.Width = Width;
                rects[Area.Thumb] = prev;
                prevWidth = Width;
            }
            SetThumbRectangle();
        }

        /// <summary>
        /// Room for the two thumb cap images plus at least 1 px of stretched centre.
        /// </summary>
        private int minimumHeight = Resources.tumbHBlueTop.Height + Resources.tumbHBlueBottom.Height + 1;

        private int prevWidth = -1;

        /// <summary>
        /// This method updates the <see cref="Thumb"/> of the <see cref="XVerticalScrollBar"/>.
        /// </summary>
        private void SetThumbRectangle()
        {
            Rectangle prev = ThumbRect;
            // The thumb height is the visible share of the track plus 2, and never less than
            // minimumHeight. For example, Track 166, LargeChange 200 and Maximum 1000 give 33 + 2
            // = 35.
            prev.Height = (int)(Track * LargeChange / (float)Maximum) + 2;
            if (prev.Height < minimumHeight)
            {
                prev.Height = minimumHeight;
            }
            // The top of the thumb is Value scaled onto the track, below the up arrow. For
            // example, Value 400 gives 66 px. It is pulled back so that it never runs into the
            // down arrow.
            prev.Y = (int)(Value * Track / (float)Maximum) + UpArrowRect.Bottom;
            if (prev.Bottom > DownArrowRect.Top)
            {
                prev.Y = DownArrowRect.Top - prev.Height;
            }
            ThumbRect = prev;
        }

        /// <summary>
        /// This method stretches the given <see cref="Bitmap"/> to the new <paramref name="height"/>.
        /// </summary>
        private Bitmap StretchVertically(Bitmap original, int height)
        {
            // One cached bitmap per source image. It is rebuilt only when a taller one is asked
            // for, so a cached bitmap may be taller than height.
            Bitmap ret = bitmapsCache.ContainsKey(original) ? bitmapsCache[original] : null;
            if ((ret == null) || (ret.Height < height))
            {
                ret = new Bitmap(original.Width, height);
                ImageUtils.CreateImageRepeatedly(original, ret, false);
                bitmapsCache[original] = ret;
            }
            return ret;
        }

        /// <summary>
        /// This method determines which <see cref="Area"/> of the <see cref="XVerticalScrollBar"/> are under the given <paramref name="point"/>.
        /// </summary>
        private Area getSelectedRect(Point point)
        {
            Area ret = Area.None;
            foreach (Area area in rects.Keys)
            {
                if (InRect(rects[area], point))
                {
                    ret = area;
                    selected[area] = true;
                }
                else
                {
                    selected[area] = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// returns if the given <paramref name="point"/> is inside the given <paramref name="rect"/> or not.
        /// </summary>
        private static bool InRect(Rectangle rect, Point point)
        {
            // The bounds are exclusive, and 2 px at the right and bottom edges do not count as
            // inside.
            return (point.X > rect.X) && (point.X < rect.X + rect.Width - 2) &&
                 (point.Y > rect.Y) && (point.Y < rect.Y + rect.Height - 2);
        }

        private void UpdateValue(int sign, Area button)
        {
            // Each pass moves Value by one SmallChange step about every 50 ms. The loop runs only
            // while mouseDown stays true. For the track (Area.None, which has no key in selected)
            // it also needs the pointer to stay off every part; for an arrow, that arrow must stay
            // selected. The DoEvents calls let OnMouseUp and OnMouseMove run and change those
            // flags, and after each step the selected flags are read again at the pointer.
            while (((button == Area.None) && (!selected.ContainsValue(true)) ||
                (selected.ContainsKey(button) && (selected[button]))) &&
                mouseDown)
            {
                Value += sign * SmallChange;
                Application.DoEvents();
                ValueChanged?.Invoke(this, null);
                Thread.Sleep(50);
                Application.DoEvents();
                // The thumb may have moved under a pointer that stands still.
                getSelectedRect(PointToClient(MousePosition));
            }
        }
    }
}
