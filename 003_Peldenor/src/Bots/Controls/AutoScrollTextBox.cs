using System;
using System.Drawing;
using System.Windows.Forms;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// A text box that automatically scrolls as long as the mouse pointer is not inside the
    /// box.
    /// </summary>
    internal class AutoScrollTextBox : RichTextBox
    {
        #region Constants

        /// <summary>
        /// Background colour is dimmed to 95% while scrolling is paused.
        /// </summary>
        private const float _brightnessFactor = 0.95f;
        /// <summary>
        /// Trimming frees 10% of MaxLength, then drops any partial line left at the start.
        /// </summary>
        private const float _textTrimFactor = 0.1f;

        private const int WM_MOUSELEAVE = 0x2A3;
        private const int WM_NCMOUSELEAVE = 0x2A2;
        private const int WM_MOUSEMOVE = 512;
        private const int WM_NCMOUSEMOVE = 0xA0;

	    #endregion

        #region Private Fields

	    private Color _normalBackColor;
	    private Control _focusControl;

	    private bool _allowScroll;
	    protected bool AllowScroll
	    {
	        get { return _allowScroll; }
	        set
	        {
	            if (_allowScroll != value)
	            {
	                _allowScroll = value;
	                if (!_allowScroll)
	                    BackColor = Color.FromArgb(
	                        Math.Min((int)(_normalBackColor.R * _brightnessFactor), 255),
	                        Math.Min((int)(_normalBackColor.G * _brightnessFactor), 255),
	                        Math.Min((int)(_normalBackColor.B * _brightnessFactor), 255));
	                else
	                {
	                    // BeginInvoke needs a window handle; before the handle exists, scroll
	                    // directly.
	                    BackColor = _normalBackColor;
	                    // Perform potentially expensive call only if Handle is there,
	                    // otherwise call in-place...
	                    if (Created)
	                        BeginInvoke(new MethodInvoker(ScrollToBottom));
	                    else
	                        ScrollToBottom();
	                }
	            }
	        }
	    }

	    #endregion

        #region Overriden Properties

        [System.ComponentModel.DefaultValue(15000)]
        public override int MaxLength
        {
            get { return base.MaxLength; }
            set { base.MaxLength = value; }
        }

        #endregion

        #region Initialization / Disposal

        public AutoScrollTextBox()
        {
			InitializeComponent();

			_normalBackColor = BackColor;
            AllowScroll = true;
		}

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // autoScrollTextBox
            // 
            BackColor = Color.Azure;
            MaxLength = 15000;
            ReadOnly = true;
            ScrollBars = RichTextBoxScrollBars.ForcedVertical;
            Size = new Size(300, 100);
            ResumeLayout(false);
        }
	    #endregion

        #region Overriden Methods
		
        /// <summary>
        /// Appends a new line to the text box; scrolls to the end only while
        /// automatic scrolling is allowed, otherwise keeps the current selection.
        /// </summary>
        /// <param name="text">The text to add.</param>
        public void AppendLine(string text)
        {
            // The newline goes only between lines, so the box never starts with a blank line.
            text = (TextLength == 0 ? String.Empty : "\r\n") + text;

            bool trimTextPerformed = false;
            if (TextLength + text.Length > MaxLength)
            {
                TrimText();
                trimTextPerformed = true;
            }

            // Enforce no scroll condition by saving current position and selection
            // before calling AppendText, which moves the caret always to the end.
            int curSelStart = SelectionStart;
            int curSelLength = SelectionLength;

            AppendText(text);

            if (AllowScroll)
            {
                // Setting Text during the trim resets the scroll position, so scroll all the way
                // down.
                if (trimTextPerformed)
                    ScrollToBottom();
                else
                    ScrollToCaret();
            }
            else
            {
                // After a trim the old selection offsets no longer point to the same text, so they
                // are not restored.
                if (!trimTextPerformed)
                {
                    SelectionStart = curSelStart;
                    SelectionLength = curSelLength;
                }
            }
        }
		
        private void TrimText()
        {
            // Calculate number of characters to keep (a fraction of the maximum length is freed).
            int trimLength = MaxLength - (int)(MaxLength * _textTrimFactor);
            // Get most recent text to display...
            string displayText = Text.Substring(Math.Max(TextLength - trimLength, 0));
            // ... skipping the partial first line.
            int firstNewLineInd = displayText.IndexOf('\n') + 1;
            // Finish off the removal of the line.
            Text = displayText.Substring(firstNewLineInd);
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_NCMOUSEMOVE:
                case WM_MOUSEMOVE:
                    // If we already have a previously active control, don't overwrite...
					if (_focusControl == null)
                        _focusControl = FindForm().ActiveControl;
					// Scrolling stays on only while the pointer is outside this box's screen
					// bounds.
					AllowScroll = Parent == null || !Parent.RectangleToScreen(Bounds).Contains(MousePosition);
                    break;
                case WM_NCMOUSELEAVE:
                case WM_MOUSELEAVE:
                    if (_focusControl != null)
                    {
						FindForm().ActiveControl = _focusControl;
                        _focusControl.Focus();
						_focusControl = null;
					}
					AllowScroll = Parent == null || !Parent.RectangleToScreen(Bounds).Contains(MousePosition);
                    break;
            }
            
            base.WndProc(ref m);
            return;
        }

        private void ScrollToBottom()
        {
            // Jumping to the top first makes the next ScrollToCaret bring the last line to the
            // bottom edge.
            SelectionStart = 0;
            SelectionLength = 0;
            ScrollToCaret();         // Scroll to the top first
            SelectionStart = Math.Max(TextLength, 0);
            SelectionLength = 0;
            ScrollToCaret();
        }
	    #endregion
    }
}
