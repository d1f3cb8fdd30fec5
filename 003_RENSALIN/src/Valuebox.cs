/*
 * A single-line numeric entry control for prices, plain numbers, seconds or milliseconds that
 * draws its text, selection and Win32 caret itself instead of wrapping a TextBox. The value lives
 * in the private text string without its unit; GetUnit appends the currency symbol, " s" or " ms"
 * only for display, the Text getter and clipboard work. Key, mouse and focus handlers edit text
 * through SelectionStart and SelectionLength, clamp them with CheckSelection and then repaint and
 * move the caret. RefreshSizes runs before drawing or caret placement, since the right-aligned
 * position depends on the current text, font and size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Globalization;

namespace RENSALIN
{
    public class ValueBox : UserControl
    {
        /// <summary>
        /// Win32 caret calls give the control a text cursor; the caret is created in OnGotFocus,
        /// hidden while the mouse drags and destroyed in OnLostFocus.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int CreateCaret(IntPtr hwnd, IntPtr hbm, int cx, int cy);
        [DllImport("user32.dll")]
        public static extern int DestroyCaret();
        [DllImport("user32.dll")]
        public static extern int SetCaretPos(int x, int y);
        [DllImport("user32.dll")]
        public static extern int ShowCaret(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern int HideCaret(IntPtr hwnd);

        /// <summary>
        /// Back the range and step properties; they are checked per keystroke in OnKeyPress and
        /// again in OnValidating.
        /// </summary>
        private double MinVal;
        private double MaxVal;
        private double ValStp;

        /// <summary>
        /// Set when focus arrives through OnEnter, so the mouse press that follows selects all text
        /// instead of placing the caret; cleared on mouse up.
        /// </summary>
        private bool NowEnter;

        private BoxTypes btype;

        /// <summary>
        /// csz is the size of " " and the currency symbol (for every box type) and tsz the size of
        /// the value text, both refreshed by RefreshSizes before they are used.
        /// </summary>
        private Size csz;
        private Size tsz;

        /// <summary>
        /// xpos and ypos are the top-left of the value text in client coordinates, set by
        /// RefreshSizes; mx is the X of the last left-button press, which OnMouseMove uses to tell
        /// whether a drag goes left or right of it.
        /// </summary>
        private int xpos;
        private int ypos;
        private int mx;

        /// <summary>
        /// SelRight is true when the caret sits at the right end of the selection, so SetCursor
        /// places it at SelectionStart plus SelectionLength; Changing is held true while
        /// CheckAndChangeSize resizes so a nested call does nothing.
        /// </summary>
        private bool SelRight;
        private bool Changing;

        /// <summary>
        /// text never carries the unit suffix. Once a key has been typed into the box, KeyPressed
        /// stays set in the shown code and OnTextChanged stops reformatting.
        /// </summary>
        private string text;
        private bool allowTenth;
        private bool KeyPressed;

        public enum BoxTypes { PriceBox, NumberBox, SecondsBox, MilliSecondsBox };

        [DefaultValue(false)]
        [Browsable(true)]
        [Category("Data")]
        [Description("Add additional decimal place")]
        public bool AllowTenth
        {
            get { return allowTenth; }
            set
            {
                if (allowTenth != value)
                {
                    allowTenth = value;
                    Invalidate();
                }
            }
        }

        [Browsable(true)]
        [Category("Data")]
        [Description("Lowest value")]
        [DefaultValue(0)]
        public double MinimumValue
        {
            get { return MinVal; }
            set
            {
                if (MinVal != value)
                {
                    MinVal = value;
                    Invalidate();
                }
            }
        }

        [DefaultValue(100)]
        [Browsable(true)]
        [Category("Data")]
        [Description("Highest value")]
        public double MaximumValue
        {
            get { return MaxVal; }
            set
            {
                if (MaxVal != value)
                {
                    MaxVal = value;
                    Invalidate();
                }
            }
        }

        [DefaultValue(100)]
        [Browsable(true)]
        [Category("Data")]
        [Description("Value steps")]
        public double ValueSteps
        {
            get { return ValStp; }
            set
            {
                if (ValStp != value)
                {
                    ValStp = value;
                    Invalidate();
                }
            }
        }

        [DefaultValue(0)]
        [Browsable(true)]
        [Category("Data")]
        [Description("Current value")]
        public double Value
        {
            // GetValue strips everything but digits, '.', ',' and '-', so the unit does not
            // matter; text that cannot be parsed reads as 0.
            get { return GetValue(text); }
            set
            {
                // The number is rendered with the current culture and then normalised by
                // FormatText; a repaint happens only when the resulting text differs.
                string s = FormatText(value.ToString());
                if (s != text)
                {
                    text = s;
                    Invalidate();
                }
            }
        }

        [DefaultValue(0)]
        [Browsable(true)]
        [Category("Data")]
        [Description("Text")]
        public string Text
        {
            // The getter adds the unit, for example "3,40 s" in a SecondsBox; FormatText removes
            // those extra characters again, so the read value can be assigned back unchanged.
            get { return text + GetUnit(); }
            set
            {
                string s = FormatText(value);
                if (text != s)
                {
                    text = s;
                    Invalidate();
                }
            }
        }

        [DefaultValue(typeof(BoxTypes), "PriceBox")]
        [Browsable(true)]
        [Category("Layout")]
        [Description("BoxType")]
        public BoxTypes BoxType
        {
            get { return btype; }
            set
            {
                if (btype != value)
                {
                    btype = value;
                    Invalidate();
                }
            }
        }

        public ValueBox()
        {
            // MaxVal is set to match its DefaultValue of 100; MinVal and ValStp stay 0, so by
            // default no step test applies and negative signs are refused in OnKeyPress.
            Height = 17;
            Width = 120;
            btype = BoxTypes.PriceBox;
            SelectionStart = 0;
            SelectionLength = 0;
            KeyPressed = false;
            allowTenth = false;
            MaxVal = 100;
            // Formats for PriceBox, because btype is already set, e.g. "0,00".
            Text = "";
            CheckAndChangeSize();
        }

        /// <summary>
        /// Measures the text up to the caret index with the same flags OnPaint uses, so the caret
        /// lines up with the drawn glyphs. The index is clamped to text.Length because a selection
        /// may reach into the unit suffix, which Substring on text alone could not cover. Example:
        /// xpos 74, text "3,40", SelectionStart 2 gives the caret at 74 plus the width of "3,".
        /// </summary>
        private void SetCursor()
        {
            RefreshSizes();
            Graphics g = CreateGraphics();
            int SelStart = SelectionStart;
            if (SelRight)
                SelStart += SelectionLength;

            SelStart = Math.Min(SelStart, text.Length);

            SetCaretPos(xpos + TextRenderer.MeasureText(g, text.Substring(0, SelStart), Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width, ypos);
            g.Dispose();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // The caret is 1 pixel wide and one font height tall; it must exist before SetCursor
            // moves it and ShowCaret makes it visible.
            CreateCaret(Handle, IntPtr.Zero, 1, Font.Height);
            SetCursor();
            ShowCaret(Handle);
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // The caret is destroyed as focus leaves, so it is not left on screen for another
            // control.
            DestroyCaret();
            Validate();
            base.OnLostFocus(e);
        }

        protected override void OnEnter(EventArgs e)
        {
            // Selects the value text without its unit; NowEnter makes the mouse press that may
            // have caused the entry keep this full selection.
            NowEnter = true;
            Focus();
            SelectionStart = 0;
            SelectionLength = text.Length;
            SetCursor();
            Refresh();
            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Reformats on leaving, so partial input such as "3," in a SecondsBox with step 0,25
            // becomes "3,00", and clears the selection.
            text = FormatText(text);
            SelectionStart = 0;
            SelectionLength = 0;
            Refresh();
            base.OnLeave(e);
        }

        /// <summary>
        /// Cancels validation, which keeps focus here, when the value is off-step, below the
        /// minimum or above the maximum.
        /// </summary>
        protected override void OnValidating(CancelEventArgs e)
        {
            // Unparsable or empty text is judged as value 0 here.
            double val = GetValue(text);
            // Step test by whole multiples, in decimal so that steps like 0.1 carry no floating
            // error. For example, step 0.5 and value 1.5 leaves no remainder and passes.
            if (ValueSteps != 0 && (decimal)val % (decimal)ValueSteps != 0)
                e.Cancel = true;

            if (val < MinimumValue)
                e.Cancel = true;

            if (val > MaximumValue)
                e.Cancel = true;

            base.OnValidating(e);
        }

        /// <summary>
        /// Normalises raw input to the box type's display form. Only digits, '.', ',' and '-'
        /// survive the first pass. NumberBox falls through and returns that filtered text.
        /// </summary>
        private string FormatText(string txt2fmt)
        {
            // Runs from the end so each Remove leaves the indices still to be checked in place.
            // Example: "12,5 €" becomes "12,5".
            for (int i = txt2fmt.Length - 1; i >= 0; i--)
            {
                if (!(Char.IsDigit(txt2fmt[i]) || (txt2fmt[i] == '.' || txt2fmt[i] == ',' || txt2fmt[i] == '-')))
                    txt2fmt = txt2fmt.Remove(i, 1);
            }

            // Decimal places come from ValueSteps as text, split on both '.' and ',' so either
            // culture separator works. A step without decimals keeps only the whole part, so "3,7"
            // with step 1 returns "3".
            if (this.BoxType == BoxTypes.SecondsBox || this.BoxType == BoxTypes.MilliSecondsBox)
            {
                string[] steps = ValueSteps.ToString().Split('.', ',');
                string[] tts = txt2fmt.Split('.', ',');
                if (steps.Length > 1)
                {
                    // The decimal separator written here is the culture's. Existing decimals
                    // are padded with zeros and cut to the step's decimal count, so "3,4" with
                    // step 0,25 becomes "3,40". A third part such as "1,2,3" is dropped.
                    if (tts.Length == 1)
                    {
                        tts[0] += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + new string('0', steps[1].Length);
                    }
                    else
                    {
                        tts[0] += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + (tts[1] + new string('0', steps[1].Length)).Substring(0, steps[1].Length);
                    }
                }
                return tts[0];
            }
            else if (this.BoxType == BoxTypes.PriceBox)
            {
                // This second pass also drops '-', so a price is always written without a sign.
                for (int i = txt2fmt.Length - 1; i >= 0; i--)
                {
                    if ((txt2fmt[i] < '0') || (txt2fmt[i] > '9'))
                        if ((txt2fmt[i] != '.') && (txt2fmt[i] != ','))
                            txt2fmt = txt2fmt.Remove(i, 1);
                }

                // Every '.' is replaced by the currency decimal separator and the string is split on
                // that separator's first character, so both '.' and ',' split only when the separator
                // is ','. With a comma culture, "1.234,5" splits into three parts, and only the first
                // two are used.
                string[] strPreis = txt2fmt.Replace(" ", "").Replace(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "").Replace("EUR", "").Replace(".", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).Split(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0]);
                // Leading zeros go and an empty whole part becomes "0", so ",5" starts as "0".
                strPreis[0] = strPreis[0].TrimStart('0', ' ');
                if (strPreis[0].Length == 0)
                    strPreis[0] = "0";
                if (strPreis.Length > 1)
                {
                    // The decimals are padded with zeros and cut to the currency digit count, plus
                    // one when AllowTenth is set. With ',' and two digits, "0" and "5" become
                    // "0,50"; with AllowTenth "0,500".
                    strPreis[1] += new string('0', CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(allowTenth));
                    strPreis[0] += CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator + strPreis[1].Substring(0, CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(allowTenth));
                }
                else
                {
                    // No decimal part given: with ',' and two digits, "12" becomes "12,00".
                    strPreis[0] += CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator + new string('0', CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(allowTenth));
                }
                return strPreis[0];
            }
            // NumberBox returns the first-pass result unchanged, still holding any '.', ',' and
            // '-'.
            return txt2fmt;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            Invalidate();
            base.OnFontChanged(e);
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Only formats until a key has been typed, then resizes the control to the text.
            if (!KeyPressed)
                text = FormatText(text);
            CheckAndChangeSize();
            base.OnTextChanged(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // RefreshSizes runs first so tsz is current; the height never drops below the text
            // height plus 4 pixels for the frame.
            RefreshSizes();
            Height = Math.Max(Height, tsz.Height + 4);
            base.OnSizeChanged(e);
        }

        private void CheckAndChangeSize()
        {
            // Width is measured for "00" plus text and unit, giving two digits of slack. The
            // control always grows when needed but shrinks only with GrowAndShrink. Left moves by
            // the change so the right edge stays put, matching the right-aligned text: Width 120
            // and a measured 150 give Left minus 30 and Width 150.
            if (AutoSize && !Changing)
            {
                int minW = MinimumSize.Width;
                SizeF nsxsize = CreateGraphics().MeasureString("00" + text + GetUnit(), Font);
                int sxsize = Math.Max(minW, Convert.ToInt16(nsxsize.Width));
                if ((sxsize > this.Width) || (AutoSizeMode == System.Windows.Forms.AutoSizeMode.GrowAndShrink))
                {
                    Changing = true;
                    Left -= sxsize - Width;
                    Width = sxsize;
                    Refresh();
                    SetCursor();
                    Changing = false;
                }
            }
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            // Marks these keys as input keys so they reach OnKeyDown instead of being taken by the
            // form for focus moves.
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.Home:
                case Keys.End:
                case Keys.Delete:
                case Keys.Escape:
                case Keys.Back:
                    e.IsInputKey = true;
                    break;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Saved so a selection that existed before the key is repainted away even when the key
            // clears it.
            int prevsellength = SelectionLength;
            switch (e.KeyCode)
            {
                case Keys.V:
                    // With a selection, the selected part of text plus unit is removed first. The
                    // clipboard text is inserted at SelectionStart and the whole result goes
                    // through FormatText, so letters and symbols from the clipboard vanish; the
                    // selection is clamped afterwards by CheckSelection.
                    if (e.Modifiers == Keys.Control)
                    {
                        if (SelectionLength > 0)
                            text = (text + GetUnit()).Remove(SelectionStart, SelectionLength);
                        text = FormatText(text.Insert(SelectionStart, Clipboard.GetText()));
                        e.Handled = true;
                    }
                    break;
                case Keys.C:
                    if (e.Modifiers == Keys.Control)
                    {
                        // Copies from text plus unit, so the suffix is copied too when the
                        // selection reaches into it.
                        if (SelectionLength > 0)
                            Clipboard.SetText((text + GetUnit()).Substring(SelectionStart, SelectionLength));
                        e.Handled = true;
                    }
                    break;
                case Keys.X:
                    if (e.Modifiers == Keys.Control)
                    {
                        if (SelectionLength > 0)
                        {
                            Clipboard.SetText((text + GetUnit()).Substring(SelectionStart, SelectionLength));
                            // The cut text is removed from text plus unit and the rest
                            // reformatted, which drops any leftover suffix characters.
                            text = FormatText((text + GetUnit()).Remove(SelectionStart, SelectionLength));
                        }
                        e.Handled = true;
                    }
                    break;
                case Keys.A:
                    if (e.Modifiers == Keys.Control)
                    {
                        // Selects the unit suffix as well; the Ctrl+A exception below keeps
                        // CheckSelection from cutting this length back to text.
                        SelectionStart = 0;
                        SelectionLength = (text + GetUnit()).Length;
                        e.Handled = true;
                    }
                    break;
                case Keys.Up:
                case Keys.Down:
                    // Only with no selection: the digit left of the caret changes by one and wraps
                    // 9 to 0 and 0 to 9 without carry, so "3,49" with the caret after the 9 and Up
                    // gives "3,40". Range and step are not checked here; OnValidating catches
                    // them.
                    if ((SelectionLength == 0) && (SelectionStart > 0))
                    {
                        char SelPosVal = text[SelectionStart - 1];
                        if ((SelPosVal >= '0') && (SelPosVal <= '9'))
                        {
                            string ntext = text;
                            if (e.KeyCode == Keys.Up)
                            {
                                if (SelPosVal < '9')
                                    ntext = ntext.Substring(0, SelectionStart - 1) + (Convert.ToChar(SelPosVal + 1)).ToString() + ntext.Substring(SelectionStart);
                                else
                                    ntext = ntext.Substring(0, SelectionStart - 1) + "0" + ntext.Substring(SelectionStart);
                            }
                            else
                            {
                                if (SelPosVal > '0')
                                    ntext = ntext.Substring(0, SelectionStart - 1) + (Convert.ToChar(SelPosVal - 1)).ToString() + ntext.Substring(SelectionStart);
                                else
                                    ntext = ntext.Substring(0, SelectionStart - 1) + "9" + ntext.Substring(SelectionStart);
                            }

                            text = ntext;
                            Refresh();
                        }
                    }
                    e.Handled = true;
                    break;
                case Keys.Right:
                    if (e.Modifiers == Keys.Shift)
                    {
                        if (SelectionStart < text.Length)
                        {
                            // While extending to the right or starting from an empty selection the
                            // end grows; otherwise the start moves right and the selection shrinks
                            // from the left.
                            if (SelRight || SelectionLength <= 0)
                            {
                                if (SelectionStart + SelectionLength < text.Length)
                                    SelectionLength += 1;
                                SelRight = true;
                            }
                            else
                            {
                                SelectionStart += 1;
                                SelectionLength -= 1;
                            }
                            // Keeps the selection end within text; if that makes the length
                            // negative, the start is pulled back and the length set to 0.
                            if (SelectionStart + SelectionLength > text.Length)
                            {
                                SelectionLength -= text.Length - SelectionStart - SelectionLength;
                                if (SelectionLength < 0)
                                {
                                    SelectionStart += SelectionLength;
                                    SelectionLength = 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without Shift the caret jumps one past the selection end, clamped to
                        // text.Length: start 1 and length 2 move the caret to 4.
                        SelectionStart += SelectionLength + 1;
                        SelectionLength = 0;
                        if (SelectionStart > text.Length)
                            SelectionStart = text.Length;
                    }
                    e.Handled = true;
                    break;
                case Keys.Left:
                    if (e.Modifiers == Keys.Shift)
                    {
                        // With the caret at the right end the selection shrinks from the right;
                        // otherwise the start moves left and the selection grows.
                        if (SelRight && SelectionLength > 0)
                        {
                            SelectionLength -= 1;
                        }
                        else
                        {
                            if (SelectionStart <= text.Length && SelectionStart > 0)
                            {
                                SelectionStart -= 1;
                                SelectionLength += 1;
                            }
                            SelRight = false;
                        }

                        // A negative length is flipped, so the length is never negative.
                        if (SelectionLength < 0)
                        {
                            SelectionStart += SelectionLength;
                            SelectionLength *= -1;
                        }

                        // Keeps the start at 0 or above, adding the cut part to the length.
                        if (SelectionStart < 0)
                        {
                            SelectionLength -= SelectionStart;
                            SelectionStart = 0;
                        }
                    }
                    else
                    {
                        // Without Shift a selection collapses to its start; only an empty
                        // selection moves the caret one left.
                        if (SelectionLength > 0)
                            SelectionLength = 0;
                        else
                            SelectionStart -= 1;
                        if (SelectionStart < 0)
                            SelectionStart = 0;
                    }
                    e.Handled = true;
                    break;
                case Keys.Back:
                    // An empty selection becomes the one character before the caret, which
                    // ReplaceSelection then deletes; the caret stays at the new start.
                    if ((SelectionLength == 0) && (SelectionStart > 0))
                    {
                        SelectionLength = 1;
                        SelectionStart -= 1;
                    }
                    text = ReplaceSelection("");
                    SelectionLength = 0;
                    Refresh();
                    e.Handled = true;
                    break;
                case Keys.Delete:
                    // An empty selection becomes the character after the caret; at the end
                    // ReplaceSelection clamps the length to 0 and nothing is removed.
                    if (SelectionLength == 0)
                        SelectionLength = 1;

                    text = ReplaceSelection("");
                    SelectionLength = 0;
                    Refresh();
                    e.Handled = true;
                    break;
                case Keys.Enter:
                    e.Handled = true;
                    // Moves focus to the next control as Tab would, which makes the value go
                    // through validation.
                    SendKeys.Send("\t");
                    break;
                case Keys.Home:
                    // Shift extends the selection to the start while keeping its end; SelRight is
                    // not changed here.
                    if (e.Modifiers == Keys.Shift)
                        SelectionLength += SelectionStart;
                    else
                        SelectionLength = 0;

                    SelectionStart = 0;
                    e.Handled = true;
                    break;
                case Keys.End:
                    if (e.Modifiers == Keys.Shift)
                        SelectionLength += text.Length - SelectionStart - SelectionLength;
                    else
                    {
                        SelectionStart = text.Length;
                        SelectionLength = 0;
                    }

                    e.Handled = true;
                    break;
            }

            if (e.Handled)
            {
                // After a handled key the selection is clamped to text, except after Ctrl+A which
                // may include the unit; the box repaints when a selection was or is shown, and the
                // caret moves to the new position.
                if ((e.KeyCode != Keys.A) || (e.Modifiers != Keys.Control))
                    CheckSelection();
                if ((prevsellength > 0) || (SelectionLength > 0))
                    Refresh();
                SetCursor();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Returns the new string without assigning it; callers store it in text and set the caret.
        /// The selection is clamped to text first. Example: "12,50" with start 1, length 2 and
        /// replacement "7" gives "1750".
        /// </summary>
        private string ReplaceSelection(string replacement)
        {
            CheckSelection();
            string t = text;
            if (SelectionStart > text.Length)
            {
                SelectionStart = text.Length;
                SelectionLength = 0;
            }
            if (SelectionStart + SelectionLength > text.Length)
            {
                SelectionLength = text.Length - SelectionStart;
            }
            if (SelectionStart > 0)
                return t.Substring(0, SelectionStart) + replacement + t.Substring(SelectionStart + SelectionLength);
            else
                return replacement + t.Substring(SelectionStart + SelectionLength);
        }

        /// <summary>
        /// Number of decimals allowed while typing: currency digits, plus one with AllowTenth, for
        /// PriceBox; the step's decimal count for the seconds boxes, e.g. 2 for step 0,25; 0 for
        /// NumberBox, so '.' and ',' do nothing there.
        /// </summary>
        private int GetDecPosNo()
        {
            switch (btype)
            {
                case BoxTypes.PriceBox:
                    return CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToInt16(allowTenth);
                case BoxTypes.SecondsBox:
                case BoxTypes.MilliSecondsBox:
                    string[] steps = ValueSteps.ToString().Split('.', ',');
                    if (steps.Length > 1)
                        return steps[1].Length;
                    return 0;
                default:
                    return 0;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            switch (e.KeyChar)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    KeyPressed = true;
                    e.Handled = true;
                    // The candidate text is built first and kept only if it passes the checks; a
                    // rejected digit is dropped and nothing changes.
                    string ntext = ReplaceSelection(e.KeyChar.ToString());
                    string[] strPreis = ntext.Split((System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator)[0]);
                    // Too many decimals are refused only when the candidate has exactly one
                    // separator.
                    if ((strPreis.Length != 2) || (strPreis[1].Length <= GetDecPosNo()))
                    {
                        double val = GetValue(ntext);
                        if (ValueSteps == 0 || (decimal)val % (decimal)ValueSteps == 0)
                            if (!((val < 0) && (val < MinimumValue)))
                                if (!(val > MaximumValue))
                                {
                                    text = ntext;
                                    SelectionStart += 1;
                                    SelectionLength = 0;
                                    CheckAndChangeSize();
                                    Refresh();
                                    SetCursor();
                                }
                    }
                    break;
                case '.':
                case ',':
                    KeyPressed = true;
                    e.Handled = true;
                    if (GetDecPosNo() > 0)
                    {
                        CheckSelection();
                        // Either key inserts the culture's currency separator. A selected
                        // separator is removed first; a second separator anywhere else is refused.
                        if (text.Substring(SelectionStart, SelectionLength).Contains(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
                            text = text.Remove(SelectionStart, SelectionLength);

                        if (!(text.Contains(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator)))
                        {
                            int oldsel = SelectionStart;
                            text = ReplaceSelection(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator);
                            // If the separator now leads, ignoring spaces and signs, a "0" goes in
                            // before it, so ',' in an empty box gives "0,"; the caret lands after
                            // the separator.
                            if (text.Replace(" ", "").Replace("-", "").Replace("+", "")[0] == CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0])
                            {
                                text = text.Insert(oldsel, "0");
                                oldsel += 1;
                            }
                            SelectionStart = oldsel + 1;
                            SelectionLength = 0;
                            CheckAndChangeSize();
                        }
                        Refresh();
                    }
                    break;
                case '-':
                case '+':
                    // Signs are possible only when the minimum is negative. The selection
                    // collapses to its caret end, any sign is replaced by the new one and '+' is
                    // then dropped, so '+' means positive.
                    if (MinimumValue < 0)
                    {
                        if (SelRight)
                            SelectionStart += SelectionLength;
                        SelectionLength = 0;
                        string t = e.KeyChar.ToString() + text.Replace("+", "").Replace("-", "");
                        t = t.Replace("+", "");
                        // The caret moves by the change in length: "5" with '-' becomes "-5" and
                        // the caret moves right by one.
                        SelectionStart = Math.Max(0, SelectionStart + t.Length - text.Length);
                        text = t;
                        Refresh();
                        SetCursor();
                    }
                    e.Handled = true;
                    break;
                default:
                    // Other printable characters are swallowed; control characters such as
                    // backspace pass to the base handler, backspace having been handled in
                    // OnKeyDown.
                    if (e.KeyChar >= ' ')
                    {
                        e.Handled = true;
                    }
                    break;

            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Clamps the selection to text without the unit: text "12,50" with start 3 and length 4
        /// gets length 2.
        /// </summary>
        private void CheckSelection()
        {
            if (SelectionStart  > text.Length)
            {
                SelectionStart = text.Length;
                SelectionLength = 0;
            }
            if (SelectionStart + SelectionLength > text.Length)
            {
                SelectionLength = text.Length - SelectionStart;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Shows the I-beam cursor on every move over the control.
            Cursor.Current = Cursors.IBeam;

            if (e.Button == MouseButtons.Left)
            {
                int nx = MouseCursor2TextCursor(e.Location);

                // Dragging left of the press point moves the start to the mouse and grows the
                // length by the same amount so the end stays fixed; dragging right sets the end to
                // the mouse from the current start.
                if (e.X <= mx)
                {
                    SelectionLength += SelectionStart - nx;
                    SelectionStart = nx;
                    SelRight = false;
                }
                else
                {
                    SelectionLength = nx - SelectionStart;
                    SelRight = true;
                }

                Refresh();
                SetCursor();
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mx = e.X;
                // The first press after OnEnter selects all text; later presses put the caret at
                // the clicked index. The caret is hidden during the drag and shown again in
                // OnMouseUp.
                if (NowEnter)
                {
                    SelectionStart = 0;
                    SelectionLength = text.Length;
                }
                else
                {
                    SelectionStart = MouseCursor2TextCursor(e.Location);
                    SelectionLength = 0;
                }
                Refresh();
                HideCaret(this.Handle);
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            NowEnter = false;
            ShowCaret(Handle);
            SetCursor();
            base.OnMouseUp(e);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // Selects the unit suffix as well, as Ctrl+A does.
            SelectionStart = 0;
            SelectionLength = (text + GetUnit()).Length;
            Refresh();
            base.OnDoubleClick(e);
        }

        /// <summary>
        /// Maps a client X to a character index. The boundary sits half a comma width after each
        /// character's start, so a click past a glyph's midpoint lands after it. The result is 0 to
        /// text.Length.
        /// </summary>
        private int MouseCursor2TextCursor(Point mousepos)
        {
            RefreshSizes();
            Graphics g = CreateGraphics();
            // Shifting right by one halves the comma width.
            int hcw = TextRenderer.MeasureText(g, ",", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width >> 1;
            int x = mousepos.X - xpos;
            int pos = 0;
            for (; pos < text.Length; pos++)
            {
                if (x - hcw <= TextRenderer.MeasureText(g, text.Substring(0, pos), Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width)
                    break;
            }
            g.Dispose();
            return pos;
        }

        private void RefreshSizes()
        {
            Graphics g = CreateGraphics();
            csz = TextRenderer.MeasureText(g, " " + CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
            // The text is centred vertically and right-aligned, with the vertical margin reused on
            // the right. Example: Height 17 and csz.Height 13 give ypos 2; Width 120, tsz 30 and
            // csz 12 give xpos 120 - 2 - 30 - 12 - 2 = 74.
            ypos = (Height - csz.Height) >> 1;
            tsz = TextRenderer.MeasureText(g, text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
            xpos = Width - ypos - tsz.Width - csz.Width - 2;
            g.Dispose();
        }

        private string GetUnit()
        {
            // The leading space separates the unit from the number; NumberBox has no unit.
            switch (btype)
            {
                case BoxTypes.PriceBox:
                    return " " + CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                case BoxTypes.SecondsBox:
                    return " s";
                case BoxTypes.MilliSecondsBox:
                    return " ms";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Draws in three runs, before, inside and after the selection, so the highlight matches
        /// the caret measurement. The frame is drawn only where visual styles are supported.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RefreshSizes();
            // Selection indices are applied to text plus unit here, so the selection must lie
            // within that string or Substring throws.
            string pbtext = text + GetUnit();
            if (TextBoxRenderer.IsSupported)
                TextBoxRenderer.DrawTextBox(g, new Rectangle(0, 0, Size.Width, Size.Height), TextBoxState.Normal);
            Point fp = new Point(xpos, ypos);
            string txt2draw = pbtext.Substring(0, SelectionStart);
            TextRenderer.DrawText(g, txt2draw, Font, fp, ForeColor, TextFormatFlags.NoPadding);
            fp.X += TextRenderer.MeasureText(g, txt2draw, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
            txt2draw = pbtext.Substring(SelectionStart, SelectionLength);
            TextRenderer.DrawText(g, txt2draw, Font, fp, SystemColors.HighlightText, SystemColors.Highlight, TextFormatFlags.NoPadding);
            fp.X += TextRenderer.MeasureText(g, txt2draw, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
            txt2draw = pbtext.Substring(SelectionStart + SelectionLength);
            TextRenderer.DrawText(g, txt2draw, Font, fp, ForeColor, TextFormatFlags.NoPadding);
        }

        private double GetValue(string str)
        {
            // Removes the same characters as the first pass of FormatText, then parses with the
            // current culture; "3,40 s" in a comma culture reads as 3.4, and any parse failure
            // returns 0.
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (!(Char.IsDigit(str[i]) || (str[i] == '.' || str[i] == ',' || str[i] == '-')))
                    str = str.Remove(i, 1);
            }

            try
            {
                return Convert.ToDouble(str);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Plain fields index into text plus unit; setting them from outside neither repaints nor
        /// moves the caret.
        /// </summary>
        [DefaultValue(0)]
        [Browsable(false)]
        public int SelectionStart;
        public int SelectionLength;
    }
}
