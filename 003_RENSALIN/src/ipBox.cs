/*
 * Draws and edits a dotted IPv4 address as a fixed grid of twelve digit cells and three dot cells.
 * Each group is right-aligned in its three cells, and the grid is centered in the control. The
 * text is kept as four dot-separated groups; SelStart and SelLen index characters in that text,
 * and SelRight says which end of the selection carries the caret. OnPaint measures the digit and
 * dot widths and the grid origin, and SetCursor and MouseCursor2TextCursor reuse those stored
 * values to convert between character index and pixel, so they depend on a paint having run. Key
 * and mouse events update the selection or text, then repaint and move a Win32 caret that exists
 * only while the control has focus.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net;

namespace RENSALIN
{
    /// <summary>
    /// Fully custom-drawn; no TextBox does the editing, so every keystroke, selection change and
    /// caret move is handled by the overrides below.
    /// </summary>
    public class ipBox : UserControl
    {
        //Caret
        [DllImport("user32.dll")]
        public static extern int CreateCaret(
        IntPtr hwnd,
        IntPtr hbm,    // handle to a bitmap (optional to this function)
        int cx,        // measurement (width) of character
        int cy);	// measurement (height) of character

        /// <summary>
        /// Called on focus loss; a thread has one caret, so it must be released for the next
        /// focused window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DestroyCaret();

        /// <summary>
        /// Takes client coordinates; SetCursor and OnPaint compute them from the grid origin.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetCaretPos(
        int x,		// coordinate horizontal position of the caret
        int y);		// coordinate vertical position of the caret

        [DllImport("user32.dll")]
        public static extern int ShowCaret(IntPtr hwnd);

        /// <summary>
        /// OnMouseDown hides the caret while a drag selection is made, and OnMouseUp shows it
        /// again.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int HideCaret(IntPtr hwnd);

        //Zustandsvariablen
        public bool NowEnter;

        //Textselektion
        private int SelStart;
        /// <summary>
        /// Selection length in characters from SelStart, which ranges from 0 to Text.Length;
        /// CheckSelection pulls SelStart+SelLen back inside Text.
        /// </summary>
        private int SelLen;

        //internes
        private Size nsz;
        /// <summary>
        /// Pixel sizes of one "0" (nsz) and one "." (psz), measured in OnPaint; every digit cell is
        /// taken to be as wide as "0".
        /// </summary>
        private Size psz;
        /// <summary>
        /// Left pixel of the grid, centered as (Width - 12*digit - 3*dot)/2; width 120 with 7-pixel
        /// digits and 3-pixel dots gives (120-84-9)&gt;&gt;1 = 13.
        /// </summary>
        int xpos;
        /// <summary>
        /// Top pixel of the text row, centering the digit height vertically.
        /// </summary>
        int ypos;
        /// <summary>
        /// X pixel where the left button went down; OnMouseMove compares against it to decide which
        /// way the drag extends.
        /// </summary>
        int mx;

        /// <summary>
        /// True when the caret sits at SelStart+SelLen, false when it sits at SelStart; SetCursor
        /// and the Shift+arrow handlers read it.
        /// </summary>
        private bool SelRight;

        //Eigenschaften
        [Description("IP address")]
        [DefaultValue(0)]
        [Browsable(false)]
        public IPAddress IP_Address
        {
            // Empty groups read as 0 (see ParseIP).
            get { return ParseIP(Text); }
            set { Text=value.ToString();this.Invalidate(); }
        }

        [Description("SelectionStart")]
        [DefaultValue(0)]
        [Browsable(false)]
        public int SelectionStart
        {
            get { return SelStart; }
            // Values outside 0..Text.Length are ignored, but the control repaints either way.
            set { if ((value >= 0) && (value <= Text.Length)) SelStart = value; this.Invalidate(); }
        }

        [Description("SelectionLength")]
        [DefaultValue(0)]
        [Browsable(false)]
        public int SelectionLength
        {
            get { return SelLen; }
            // Accepted only if the selection stays inside Text, so SelectionStart should be set
            // first.
            set { if ((value >= 0) && (value <= (Text.Length - SelStart))) SelLen = value; this.Invalidate(); }
        }

        [Description("Text")]
        [DefaultValue(0)]
        [Browsable(true)]
        // Kept in the control's own Text, so every change runs OnTextChanged, which keeps four groups.
        public new string Text { get { return base.Text; } set { base.Text = value; } }

        public ipBox():base()
        {
            SelStart=0;
            SelLen=0;	
            // User paint with double buffering: OnPaint draws the whole control, frame included.
            this.SetStyle( ControlStyles.OptimizedDoubleBuffer
                        | ControlStyles.UserPaint ,true);
            // Assigning Text here already runs OnTextChanged, so the start text has four groups.
            Text=new IPAddress(new byte[]{192,168,1,12}).ToString();
        }

        private void SetCursor()
        {
            string[] text=Text.Split('.');
            string[] seltext;
            if(SelRight)
                seltext=Text.Substring(0,Math.Min(Text.Length,SelStart+SelLen)).Split('.');
            else
                seltext=Text.Substring(0,Math.Min(Text.Length,SelStart)).Split('.');
            int activeoct=seltext.Length-1;
            int counter=3;
            if(activeoct>=0)
            {
                counter=activeoct*3+(3-text[activeoct].Length)+seltext[seltext.Length-1].Length;
            }
            if(counter>12)
                counter=12;
            SetCaretPos(xpos+nsz.Width*counter+psz.Width*activeoct,ypos);
        }

        /// <summary>
        /// Brings the text to exactly four dot-separated groups: fewer are padded with empty groups
        /// ("1.2" becomes "1.2.."), and more are cut to the first four. Each assignment to Text
        /// runs this method again before the loop goes on, so TextChanged can be raised more than
        /// once for one change.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            string[] text=Text.Split('.');
            int i;

            for(i=text.Length;i<4;i++)
                Text=Text+".";
            if(i>4)
                Text=text[0]+"."+text[1]+"."+text[2]+"."+text[3];

            base.OnTextChanged(e);
        }
        /// <summary>
        /// Creates a one-pixel-wide caret as tall as the font, places it with SetCursor and shows
        /// it.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            CreateCaret(this.Handle, IntPtr.Zero, 1, this.Font.Height);
            SetCursor();
            ShowCaret(this.Handle);
            base.OnGotFocus(e);
        }
        /// <summary>
        /// Releases the caret created in OnGotFocus.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            DestroyCaret();
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Entering clears the selection so the caret starts before the first character, then
        /// repaints and takes focus so OnGotFocus creates the caret.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            NowEnter=true;
            SelStart=0;
            SelLen=0;
            SetCursor();
            this.Refresh();
            this.Focus();
            base.OnEnter(e);
        }
        /// <summary>
        /// Leaving clears the selection and strips everything except digits and dots, which pasted
        /// text can bring in.
        /// </summary>
        protected override void OnLeave(EventArgs e)
        {
            SelStart=0;
            SelLen=0;
            FormatText(Text);
            base.OnLeave(e);
        }
        /// <summary>
        /// Removes each character other than a digit or '.', scanning from the end so removals
        /// don't shift indexes still to be visited; assigning Text then repads, so "1a2.3" becomes
        /// "12.3..".
        /// </summary>
        private void FormatText(string text)
        {
            for(int i=text.Length-1;i>=0;i--)
                if(!char.IsDigit(text[i])&&text[i]!='.')
                    text=text.Remove(i,1);
            Text=text;
        }

        /// <summary>
        /// Only repaints; OnPaint remeasures the digit and dot widths with the new font.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
   	        this.Invalidate();
            base.OnFontChanged (e);
        }

        /// <summary>
        /// Marks editing and navigation keys as input keys so they reach OnKeyDown instead of
        /// moving focus. Tab is kept only when another group exists in that direction, so Tab in
        /// the last group or Shift+Tab in the first leaves the control as usual.
        /// </summary>
        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            // The group is the count of dots before the selection's end.
            int activeoct=Text.Substring(0,Math.Min(Text.Length,SelStart+SelLen)).Split('.').Length-1;
            switch(e.KeyCode)
            {
                case Keys.Back:
                case Keys.Escape:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.Delete:
                    e.IsInputKey=true;
                    break;
                case Keys.Tab:
                    if(e.Shift)
                    {
                        if(activeoct>0)
                            e.IsInputKey=true;
                    }
                    else
                    {
                        if(activeoct<3)
                            e.IsInputKey=true;
                    }
                    break;
            }
            base.OnPreviewKeyDown(e);
        }
        /// <summary>
        /// Handles navigation, deletion, group jumps and clipboard keys against the clamped
        /// selection. For handled keys it clamps again, repaints when a selection existed before or
        /// after the key so highlights appear or clear, and moves the caret.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            CheckSelection();
            int activeoct=Text.Substring(0,Math.Min(Text.Length,SelStart+SelLen)).Split('.').Length-1;
            int prevSelLen=SelLen;
            string[] items=Text.Split('.');
            switch(e.KeyCode)
            {
                case Keys.Home:
                    // Shift+Home keeps the selection's end and stretches the start back to index
                    // 0.
                    if(e.Modifiers==Keys.Shift)
                    {
                        SelLen+=SelStart;
                    }
                    else
                    {
                        SelLen=0;
                    }
                    SelStart=0;
                    e.Handled=true;
                    break;
                case Keys.End:
                    if(e.Modifiers==Keys.Shift)
                    {
                        // Makes the selection run from SelStart to the end of the text.
                        SelLen+=Text.Length-SelStart-SelLen;
                    }
                    else
                    {
                        SelStart=Text.Length;
                        SelLen=0;
                    }
                    e.Handled=true;
                    break;
                case Keys.Left:
                    // Acts only when there is room to the left of the caret end.
                    if(SelStart>0||(SelLen+SelStart>0&&SelRight))
                    {
                        if(e.Modifiers==Keys.Shift)
                        {
                            // With the caret at the right end, shrinks from the right, taking a
                            // second step when the new end would sit just after a dot.
                            if(SelRight&&SelLen>0)
                            {
                                SelLen--;
                                if(SelStart+SelLen<Text.Length&&SelStart+SelLen>0&&Text[SelStart+SelLen-1]=='.')
                                    SelLen--;
                            }
                            else
                            {
                                // Otherwise grows leftward, taking an extra step when a dot lies
                                // just before the start, so one key press crosses a dot.
                                if(SelStart<=Text.Length&&SelStart>0&&Text[SelStart-1]=='.')
                                {
                                    SelStart--;
                                    SelLen++;
                                }
                                SelStart--;
                                SelLen++;
                                SelRight=false;
                            }
                            // Puts the selection back in normal form, with a non-negative length
                            // and start.
                            if(SelLen<0)
                            {
                                SelStart+=SelLen;
                                SelLen*=-1;
                            }
                            if(SelStart<0)
                            {
                                SelLen-=SelStart;
                                SelStart=0;
                            }
                        }
                        else
                        {
                            // Without Shift, a selection collapses to its start; with no
                            // selection, the caret moves one character left.
                            if(SelLen>0)
                                SelLen=0;
                            else
                                SelStart--;
                            if(SelStart<0)
                                SelStart=0;
                        }
                    }
                    e.Handled=true;
                    break;
                case Keys.Right:
                    if(e.Modifiers==Keys.Shift)
                    {
                        if(SelStart<Text.Length)
                        {
                            // With the caret at the left end, shrinks from the left and skips a
                            // dot that would become the new first character.
                            if(!SelRight&&SelLen>0)
                            {
                                SelStart++;
                                SelLen--;
                                if(SelStart<Text.Length&&SelStart>0&&Text[SelStart]=='.')
                                {
                                    SelStart++;
                                    SelLen--;
                                }
                            }
                            else
                            {
                                // Otherwise grows rightward up to the end of the text, with an
                                // extra step past a dot just before the new end.
                                if((SelStart+SelLen)<Text.Length)
                                    SelLen++;
                                SelRight=true;
                                if(((SelStart+SelLen)<Text.Length)&&(SelStart+SelLen)>0&&Text[SelStart+SelLen-1]=='.')
                                    SelLen++;
                            }
                            if((SelStart+SelLen)>Text.Length)
                            {
                                SelLen-=Text.Length-SelStart-SelLen;
                                if(SelLen<0)
                                {
                                    SelStart+=SelLen;
                                    SelLen=0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without Shift, the caret lands one character past the selection's end,
                        // capped at the text length; with no selection that is one step right.
                        SelStart+=SelLen+1;
                        SelLen=0;
                        if(SelStart>Text.Length)
                            SelStart=Text.Length;
                    }
                    e.Handled=true;
                    break;
                // Up and Down are consumed so they do nothing.
                case Keys.Up:
                    e.Handled=true;
                    break;
                case Keys.Down:
                    e.Handled=true;
                    break;
                case Keys.Back:
                    // Deletes the selection, or else the character before the caret unless it is a
                    // dot, so Backspace alone never merges groups.
                    if(SelLen>0)
                    {
                        Text=Text.Remove(SelStart,SelLen);
                        SelLen=0;
                    }
                    else if(SelStart>0&&Text[SelStart-1]!='.')
                    {
                        SelStart--;
                        Text=Text.Remove(SelStart,1);
                    }
                    e.Handled=true;
                    this.Refresh();
                    break;
                case Keys.Delete:
                    // Mirrors Backspace forward: the selection, or else the character at the caret
                    // unless it is a dot.
                    if(SelLen>0)
                    {
                        Text=Text.Remove(SelStart,SelLen);
                        SelLen=0;
                    }
                    else if(SelStart<Text.Length&&Text[SelStart]!='.')
                    {
                        Text=Text.Remove(SelStart,1);
                    }
                    this.Refresh();
                    e.Handled=true;
                    break;
                case Keys.Tab:
                    // Selects the whole previous group; its start is one index per dot before it
                    // plus the lengths of the groups before it.
                    if(e.Shift)
                    {
                        if(activeoct>0)
                        {
                            SelStart=activeoct-1;
                            for(int i=0;(i<(activeoct-1));i++)
                                SelStart+=items[i].Length;
                            SelLen=items[activeoct-1].Length;
                            e.Handled=true;
                        }
                    }
                    else
                    {
                        if(activeoct<3)
                        {
                            SelStart=activeoct+1;
                            for(int i=0;i<=(activeoct);i++)
                                SelStart+=items[i].Length;
                            SelLen=items[activeoct+1].Length;
                            e.Handled=true;
                        }
                    }
                    break;
                case Keys.A:
                    if(e.Control)
                    {
                        SelStart=0;
                        SelLen=Text.Length;
                        e.Handled=true;
                    }
                    break;
                case Keys.C:
                    if(e.Control)
                    {
                        // Copies only when something is selected; the key is consumed either way.
                        if(SelLen>0)
                            System.Windows.Forms.Clipboard.SetText(Text.Substring(SelStart,SelLen));
                        e.Handled=true;
                    }
                    break;
                case Keys.V:
                    if(e.Control)
                    {
                        // The clipboard text goes in as it is; OnTextChanged fixes the group
                        // count, and FormatText drops other characters when focus leaves.
                        if(SelLen>0)
                            Text=Text.Remove(SelStart,SelLen);
                        Text=Text.Insert(SelStart,System.Windows.Forms.Clipboard.GetText());
                        e.Handled=true;
                    }
                    break;
                case Keys.X:
                    if(e.Control)
                    {
                        // Copies, then removes the selection, which may leave fewer groups for
                        // OnTextChanged to pad.
                        if(SelLen>0)
                        {
                            System.Windows.Forms.Clipboard.SetText(Text.Substring(SelStart,SelLen));
                            Text=Text.Remove(SelStart,SelLen);
                        }
                        e.Handled=true;
                    }
                    break;
            }
            if(e.Handled)
            {
                CheckSelection();
                if(prevSelLen>0||SelLen>0)
                    this.Refresh();
                SetCursor();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Pulls SelStart and the selection end back inside Text after it shrank; a start past the
        /// end also drops the selection.
        /// </summary>
        private void CheckSelection()
        {
            if(SelStart>Text.Length)
            {
                SelStart=Text.Length;
                SelLen=0;
            }
            if((SelStart+SelLen)>Text.Length)
            {
                SelLen=Text.Length-SelStart;
            }
        }

        /// <summary>
        /// Reacts only to digits and to '.' or ','; here the group is counted from SelStart, not
        /// from the caret end.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            int activeoct=Text.Substring(0,Math.Min(Text.Length,SelStart)).Split('.').Length-1;
            switch(e.KeyChar)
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
                // Builds the text with the selection replaced by the digit, so it can be checked
                // before it is committed.
                string newcontent=Text.Substring(0,SelStart)+System.Convert.ToString(e.KeyChar)+Text.Substring(SelStart+SelLen);
                SelLen=0;
                string[] items=(newcontent).Split('.');
                // The "0" prefix lets an empty group parse; the digit is kept only if its group
                // stays at most 255, so "25" plus "6" is refused and "19" plus "2" is kept.
                if(System.Convert.ToUInt16("0"+items[activeoct])<=255)
                {
                    Text=newcontent;					
                    SelStart++;
                    // A third digit in groups 0 to 2 moves on and selects the whole next group, so
                    // the next digit typed replaces it.
                    if(((activeoct<3)&&(items[activeoct].Length==3)))
                    {
                        SelStart=activeoct+1;
                        for(int i=0;(i<(activeoct+1));i++)
                            SelStart+=items[i].Length;
                        SelLen=items[activeoct+1].Length;
                    }
                    this.Refresh();
                    SetCursor();
                }
                    e.Handled=true;
                    break;
                case ',':
                case '.':
                    // A dot or comma ends the group: if the group has digits and isn't the last,
                    // the next group is selected as with Tab. The character itself is never
                    // inserted.
                    if(activeoct<3)
                    {
                        items=Text.Split('.');
                        if(items[activeoct].Length>0)
                        {
                            SelStart=activeoct+1;
                            for(int i=0;(i<(activeoct+1));i++)
                                SelStart+=items[i].Length;
                            SelLen=items[activeoct+1].Length;
                            this.Refresh();
                            SetCursor();
                        }
                    }
                    e.Handled=true;
                    break;
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// With the left button down, drags the selection: left of the press x the start follows
        /// the mouse and the end stays, while right of it the length reaches the mouse.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Cursor.Current=Cursors.IBeam;
            if(e.Button==MouseButtons.Left)
            {
                int textPos=MouseCursor2TextCursor(e.Location);
                if(e.X<=mx)
                {
                    SelLen+=SelStart-textPos;
                    SelStart=textPos;
                    SelRight=false;
                }
                else
                {
                    SelLen=textPos-SelStart;
                    SelRight=true;
                }
                this.Refresh();
                SetCursor();
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// A left press puts the anchor at the character under the mouse, clears the selection and
        /// records x for OnMouseMove; the caret stays hidden until release.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if(e.Button==MouseButtons.Left)
            {
                SelStart=MouseCursor2TextCursor(e.Location);
                SelLen=0;
                mx=e.X;
                this.Refresh();
            }
            HideCaret(this.Handle);
            base.OnMouseDown(e);
        }
        /// <summary>
        /// Shows the caret again at the selection's caret end.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            ShowCaret(this.Handle);
            SetCursor();
            base.OnMouseUp(e);
        }
        private int MouseCursor2TextCursor(System.Drawing.Point mousepos)
        {
            int xpos1=mousepos.X-xpos;
            int counter=0;
            while(xpos1>psz.Width)
            {
                counter++;
                if((counter&0x3)==0)
                    xpos1-=psz.Width;
                else
                    xpos1-=nsz.Width;
            }
            string[] items=Text.Split('.');
            int abzug=3-items[0].Length;
            if(counter>4)
            {
                abzug+=3-items[1].Length;
            }
            if(counter>8)
            {
                abzug+=3-items[2].Length;
            }
            if(counter>12)
            {
                abzug+=3-items[3].Length;
            }
            return Math.Max(0,Math.Min(Text.Length,counter-abzug));
        }

        /// <summary>
        /// Remeasures cell sizes and the grid origin on every paint and stores them for caret and
        /// mouse mapping. It then draws the frame and draws each character in its cell.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            nsz=TextRenderer.MeasureText(pe.Graphics, "0", Font, new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPadding);
            psz=TextRenderer.MeasureText(pe.Graphics, ".", Font, new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPadding);
            // Centers the digit height vertically.
            ypos=(Size.Height-nsz.Height)>>1;
            xpos=(Size.Width-nsz.Width*12-psz.Width*3)>>1;

            // Only the frame needs visual styles; the digits are drawn in any case.
            if(TextBoxRenderer.IsSupported)
            {
                TextBoxRenderer.DrawTextBox(pe.Graphics, new Rectangle(0,0,this.Size.Width,this.Size.Height), System.Windows.Forms.VisualStyles.TextBoxState.Normal);
                TextBoxRenderer.DrawTextBox(pe.Graphics, new Rectangle(0,0,this.Size.Width,this.Size.Height), System.Windows.Forms.VisualStyles.TextBoxState.Normal);
            }

            int skipcount=0;
            
            int gesamtc=0;

            int octetnumber=0;
            
            // The three extra dots make sure indexes 0 to 3 exist even when Text has fewer groups.
            string[] originaltext=(Text+"...").Split('.');

            xpos=(Size.Width-nsz.Width*12-psz.Width*3)>>1;
            Point cursorpos=new Point(xpos,ypos);
            for(int i=0;i<Text.Length;i++)
            {
                char c=Text[i];
                bool sel;
                if((gesamtc>=SelStart)&&(gesamtc<SelStart+SelLen))
                    sel=true;
                else
                    sel=false;
                // A character's cell is group*3, plus the group's empty leading cells, plus its
                // place in the group. A dot gets the group's full length, so it lands right after
                // the third cell.
                int temppos=octetnumber*3+(3-originaltext[octetnumber].Length)+skipcount;
                cursorpos.X=xpos+nsz.Width*temppos+psz.Width*octetnumber;

                if(this.Focused)
                    SetCaretPos(cursorpos.X,cursorpos.Y);

                // A dot starts the next group and is never highlighted; skipcount becomes -1 so
                // the increment below gives the next character place 0.
                if(c=='.')
                {
                    octetnumber++;
                    skipcount=-1;
                    sel=false;
                }
                // Selected characters use the system highlight colors.
                if(sel)
                {
                    TextRenderer.DrawText(pe.Graphics, c.ToString(), Font,cursorpos, SystemColors.HighlightText,SystemColors.Highlight, TextFormatFlags.NoPadding);
                }
                else
                {
                    TextRenderer.DrawText(pe.Graphics, c.ToString(), Font,cursorpos, ForeColor, TextFormatFlags.NoPadding);
                }
                skipcount++;
                gesamtc++;
            }
        }

        /// <summary>
        /// Each group is prefixed with "0" so an empty one becomes 0, and only its low byte is
        /// kept.
        /// </summary>
        private IPAddress ParseIP(string ipstring)
        {
            byte[] ipBytes=new byte[4];
            byte adrcount=0;
            foreach(string item in ipstring.Split('.'))
            {
                ipBytes[adrcount]=(byte)(System.Convert.ToUInt32("0"+item)&0x000000FF);
                adrcount++;
            }
            return new IPAddress(ipBytes);
        }
    }
}
