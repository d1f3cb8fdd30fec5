/*
 * Exercises ipBox, ValueBox, OldPriceBox, the price and number grid columns and the progress
 * controls on one real form. Each test adds its control to the shared form through Show and drives
 * it with Key, Type and Click, which hand window messages straight to the control; afterwards it
 * reads Text, Value or the grid cells. A box is left by selecting the other text box, and the
 * formatted text is checked after that. The constructor switches to de-DE, and Dispose closes the
 * form and puts the earlier culture back.
 */
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RENSALIN;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The controls on a shown form, fed keys the way the message loop hands them over. The price
    /// boxes write German amounts ("12,50 €"), so the tests run in de-DE.
    /// </summary>
    public class ControlsTests : IDisposable
    {
        /// <summary>
        /// Captured at construction, before the switch to de-DE, so that Dispose can restore it.
        /// </summary>
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        readonly Form form = new Form();
        // Focus goes here when a box is left.
        readonly TextBox other = new TextBox();

        public ControlsTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // other sits on the form from the start, so every test has a place for focus to go.
            form.Controls.Add(other);
        }

        public void Dispose()
        {
            form.Dispose();
            Thread.CurrentThread.CurrentCulture = culture;
        }

        /// <summary>
        /// The form is shown and pending messages are processed, so the control has a handle and a
        /// layout before any messages are sent to it.
        /// </summary>
        T Show<T>(T control) where T : Control
        {
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return control;
        }

        static void Send(Control c, int msg, Keys key)
        {
            // The key code goes in wParam; for Keys.Control | Keys.A the modifier bit rides along
            // above the key code.
            Message m = Message.Create(c.Handle, msg, (IntPtr)(int)key, IntPtr.Zero);
            // WM_KEYDOWN is offered to PreProcessMessage first, as the message loop does.
            if (msg == 0x100 && c.PreProcessMessage(ref m))
                return;
            // WndProc is protected, so it is called through reflection; the message is handled at
            // once, without going through the queue.
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { m });
        }

        /// <summary>A key without a character (modifiers in the key data).</summary>
        static void Key(Control c, Keys key)
        {
            Send(c, 0x100, key);
        }

        /// <summary>Each character as key down and WM_CHAR.</summary>
        static void Type(Control c, string text)
        {
            foreach (char ch in text)
            {
                // A plain cast would be wrong for punctuation: (Keys)'.' is Keys.Delete, (Keys)','
                // is Keys.PrintScreen and (Keys)'-' is Keys.Insert, while digits cast correctly to
                // D0 through D9.
                Keys key = ch == ',' ? Keys.Oemcomma : ch == '.' ? Keys.OemPeriod : ch == '-' ? Keys.OemMinus : (Keys)ch;
                Send(c, 0x100, key);
                Send(c, 0x102, (Keys)ch);
            }
            // Handles anything the control posted while it reacted to the keys, before the caller
            // asserts.
            Application.DoEvents();
        }

        [Fact]
        public void IpBox_TakesATypedAddress()
        {
            ipBox ip = Show(new ipBox());
            ip.Select();
            Key(ip, Keys.Control | Keys.A);
            // Ctrl+A first selects everything, so the typed address replaces whatever the box
            // held.
            Type(ip, "10.0.0.25");

            Assert.Equal("10.0.0.25", ip.Text);
            Assert.Equal(IPAddress.Parse("10.0.0.25"), ip.IP_Address);

            Clipboard.SetText("192.168.1.12");
            Key(ip, Keys.Control | Keys.A);
            // Ctrl+V pastes over the selection, and the whole address is taken in one step.
            Key(ip, Keys.Control | Keys.V);
            Assert.Equal("192.168.1.12", ip.Text);
            Assert.Equal(IPAddress.Parse("192.168.1.12"), ip.IP_Address);

            ip.SelectionStart = 4;
            ip.SelectionLength = 3;
            Key(ip, Keys.Control | Keys.X);
            Assert.Equal("192..1.12", ip.Text);
            Assert.Equal("168", Clipboard.GetText());
        }

        /// <summary>A left click: button down and up at x, y.</summary>
        static void Click(Control c, int x, int y)
        {
            foreach (int msg in new int[] { 0x201, 0x202 })
            {
                // lParam carries y in the high word and x in the low word, so x 1 and y 10 give
                // 0x000A0001; wParam is 1 on button down and 0 on button up.
                Message m = Message.Create(c.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)((y << 16) | x));
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { m });
            }
        }

        [Fact]
        public void IpBox_AClickBesideTheDigitsPutsTheCaretAtAnEndAndTheDigitsArePainted()
        {
            ipBox ip = Show(new ipBox());
            ip.Text = "10.0.0.25";
            ip.Select();
            // x 1 lies to the left of the digits, so the caret goes to the start and the typed "1"
            // makes 110.
            Click(ip, 1, ip.Height / 2);
            Type(ip, "1");
            Assert.Equal("110.0.0.25", ip.Text);

            // At the right edge the caret goes to the end, so the "1" follows 25.
            Click(ip, ip.Width - 1, ip.Height / 2);
            Type(ip, "1");
            Assert.Equal("110.0.0.251", ip.Text);

            // Visual styles are off only for the drawing; finally turns them back on so later
            // tests are unaffected.
            Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.NoneEnabled;
            try
            {
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ip.Width, ip.Height))
                {
                    ip.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, ip.Width, ip.Height));
                    int ink = 0;
                    for (int x = 0; x < bmp.Width; x++)
                        for (int y = 0; y < bmp.Height; y++)
                            if (bmp.GetPixel(x, y).GetBrightness() < 0.5)
                                ink++;
                    Assert.True(ink > 0);
                }
            }
            finally
            {
                Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.ClientAndNonClientAreasEnabled;
            }
        }

        [Fact]
        public void IpBox_RefusesAGroupAbove255AndMovesOnAfterThreeDigits()
        {
            ipBox ip = Show(new ipBox());
            ip.Select();
            Key(ip, Keys.Control | Keys.A);
            Type(ip, "256");
            // "2" and "5" are taken and the "6" is refused because 256 is over 255; the empty
            // groups still show their dots.
            Assert.Equal("25...", ip.Text);

            Type(ip, "51");
            // "5" completes the three digits of 255, which moves the caret on, so "1" lands in the
            // second group; empty groups read as 0 in IP_Address.
            Assert.Equal("255.1..", ip.Text);
            Assert.Equal(IPAddress.Parse("255.1.0.0"), ip.IP_Address);
        }

        [Fact]
        public void ValueBox_TakesAndFormatsAPrice()
        {
            ValueBox box = Show(new ValueBox());
            // A fresh box shows zero with two decimals and the euro sign.
            Assert.Equal("0,00 €", box.Text);
            box.Select();
            Type(box, "12,5");
            other.Select();

            // The text is formatted once focus has moved away, and Value reads the same amount as
            // a double.
            Assert.Equal("12,50 €", box.Text);
            Assert.Equal(12.5, box.Value);
        }

        [Theory]
        [InlineData(false, "1,25 €")]
        [InlineData(true, "1,255 €")]
        public void ValueBox_TakesAThirdDecimalOnlyWithAllowTenth(bool allowTenth, string shown)
        {
            ValueBox box = Show(new ValueBox() { AllowTenth = allowTenth });
            box.Select();
            Type(box, "1,255");
            other.Select();

            // Without AllowTenth the third decimal is refused, so "1,255" ends as 1,25.
            Assert.Equal(shown, box.Text);
        }

        [Fact]
        public void ValueBox_RefusesAboveMaximumAndAMinus()
        {
            ValueBox box = Show(new ValueBox() { MaximumValue = 100 });
            box.Select();
            Type(box, "-123");
            other.Select();

            // The minus is refused, and after "12" the "3" would go past 100, so it is refused
            // too.
            Assert.Equal("12,00 €", box.Text);
        }

        [Fact]
        public void ValueBox_SeparatorAfterSelectAllAndPlusBeforeAMinus()
        {
            ValueBox box = Show(new ValueBox() { MinimumValue = -10 });
            box.Select();
            Type(box, "12");
            // Ctrl+A selects "12", so the comma typed next replaces it and the amount is built
            // from ",5"; after the "-" and the "+" typed at Home, the box must still read a
            // positive 0,50 €.
            Key(box, Keys.Control | Keys.A);
            Type(box, ",5-");
            Key(box, Keys.Home);
            Type(box, "+");
            other.Select();

            Assert.Equal("0,50 €", box.Text);
        }

        [Fact]
        public void ValueBox_StepsMinimumAndNumbers()
        {
            ValueBox secs = Show(new ValueBox() { BoxType = ValueBox.BoxTypes.SecondsBox, ValueSteps = 0.1 });
            ValueBox min = Show(new ValueBox() { MinimumValue = 5 });
            secs.Select();
            Type(secs, "0,3");
            min.Select();
            // The seconds box shows one decimal for a step of 0.1, followed by the unit "s".
            Assert.Equal("0,3 s", secs.Text);
            Assert.True(min.Focused);

            // 2 lies under MinimumValue 5, so leaving is refused and focus stays in min.
            Type(min, "2");
            other.Select();
            Assert.True(min.Focused);

            ValueBox number = new ValueBox() { BoxType = ValueBox.BoxTypes.NumberBox, Value = 42 };
            // A NumberBox shows the bare number without unit or decimals, here without ever being
            // shown.
            Assert.Equal("42", number.Text);

            // Switched here to check a value set in en-US; Dispose restores the saved culture in
            // any case.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            secs = new ValueBox() { BoxType = ValueBox.BoxTypes.SecondsBox, ValueSteps = 0.25, Value = 3.5 };
            Assert.Equal(3.5, secs.Value);
        }

        [Fact]
        public void OldPriceBox_TakesAndFormatsAPrice()
        {
            OldPriceBox box = Show(new OldPriceBox());
            box.Select();
            Type(box, "7,5");
            other.Select();

            Assert.Equal("7,50 €", box.Text);
            Assert.Equal(7.5, box.Value);
        }

        [Fact]
        public void OldPriceBox_RefusesAboveMaximumAndAMinusAndTakesATenthWhenAllowed()
        {
            OldPriceBox box = Show(new OldPriceBox());
            box.Select();
            // The minus is refused and so is the fifth digit, so the default maximum lets 1000
            // through but not 10000.
            Type(box, "-10000");
            other.Select();
            Assert.Equal("1000,00 €", box.Text);

            box.AllowTenth = true;
            // Setting AllowTenth rewrites the shown text at once with three decimals.
            Assert.Equal("1000,000 €", box.Text);
            box.Select();
            Type(box, "1,2555");
            other.Select();
            Assert.Equal("1,255 €", box.Text);
        }

        [Fact]
        public void OldPriceBox_AllowNegativeAddsOrDropsTheSignAndANegativeValueReads()
        {
            OldPriceBox box = Show(new OldPriceBox() { Value = 7.5 });
            box.AllowNegative = true;
            // AllowNegative writes an explicit plus on a positive amount, and Value still reads
            // 7.5.
            Assert.Equal("+7,50 €", box.Text);
            Assert.Equal(7.5, box.Value);

            box.Value = -5;
            Assert.Equal(-5, box.Value);
            box.AllowTenth = true;
            Assert.Equal("-5,000 €", box.Text);
            box.AllowNegative = false;
            // Turning AllowNegative off drops the sign from the text.
            Assert.Equal("5,000 €", box.Text);
        }

        [Fact]
        public void OldPriceBox_CommaOverASelectionWithTheCommaGoesWhereTheSelectionWas()
        {
            OldPriceBox box = Show(new OldPriceBox());
            box.Select();
            Type(box, "12,5");
            box.SelectionStart = 1;
            // The selection covers "2,5", so the comma replaces it and the text becomes "1,",
            // which is shown as 1,00 €.
            box.SelectionLength = 3;
            Type(box, ",");
            other.Select();

            Assert.Equal("1,00 €", box.Text);
        }

        DataGridView Grid(out DataGridViewPriceBoxColumn price, out DataGridViewNumberBoxColumn number)
        {
            DataGridView grid = new DataGridView() { Width = 400, Height = 200 };
            price = new DataGridViewPriceBoxColumn();
            number = new DataGridViewNumberBoxColumn();
            grid.Columns.Add(price);
            grid.Columns.Add(number);
            // Two rows give two cells per column to edit and compare.
            grid.Rows.Add(2);
            // The grid takes focus so that the typed keys reach it.
            Show(grid).Select();
            return grid;
        }

        /// <summary>Selects the cell, types into the grid and commits with Enter.</summary>
        static void Edit(DataGridView grid, DataGridViewCell cell, string text)
        {
            // Typing a character into the current cell starts editing, and Enter then commits the
            // value and leaves edit mode.
            grid.CurrentCell = cell;
            Type(grid, text);
            Key(grid, Keys.Enter);
            Application.DoEvents();
        }

        [Fact]
        public void Grid_EditsAndCommitsAPriceAndANumber()
        {
            DataGridViewPriceBoxColumn price;
            DataGridViewNumberBoxColumn number;
            DataGridView grid = Grid(out price, out number);
            DataGridViewRow row = grid.Rows[0];

            Edit(grid, row.Cells[0], "7,5");
            Edit(grid, row.Cells[1], "42");

            Assert.False(grid.IsCurrentCellInEditMode);
            // The cell stores a double, and its formatted value is the text the editor writes: two
            // decimals, a space and the symbol.
            Assert.Equal(7.5, row.Cells[0].Value);
            Assert.Equal("7,50 €", row.Cells[0].FormattedValue);
            Assert.Equal(42L, Convert.ToInt64(row.Cells[1].Value));
            Assert.Equal("42", row.Cells[1].FormattedValue);
            // The untouched number cell in the second row shows 0.
            Assert.Equal("0", grid.Rows[1].Cells[1].FormattedValue);
        }

        [Fact]
        public void Grid_ColumnSettingsReachExistingCellsClonesAndTheEditor()
        {
            DataGridViewPriceBoxColumn price;
            DataGridViewNumberBoxColumn number;
            DataGridView grid = Grid(out price, out number);
            price.AllowTenth = true;
            price.MaximumValue = 50;
            number.MaximumValue = 999;
            number.RowNullFixed = true;
            // This row is added after the column settings changed, so the loop also checks a row
            // made after the change.
            grid.Rows.Add();

            foreach (DataGridViewRow r in grid.Rows)
            {
                DataGridViewPriceBoxCell p = (DataGridViewPriceBoxCell)r.Cells[0];
                DataGridViewNumberBoxCell n = (DataGridViewNumberBoxCell)r.Cells[1];
                Assert.True(p.AllowTenth);
                Assert.Equal(50, p.MaximumValue);
                Assert.Equal(999, n.MaximumValue);
                Assert.True(n.RowNullFixed);
            }
            // Clones keep the settings as well as the cells they come from.
            Assert.True(((DataGridViewPriceBoxCell)grid.Rows[0].Cells[0].Clone()).AllowTenth);
            Assert.Equal(999, ((DataGridViewNumberBoxCell)grid.Rows[0].Cells[1].Clone()).MaximumValue);

            // 60 is over 50, the fourth decimal too many, the minus refused; 1234 is over 999.
            Edit(grid, grid.Rows[0].Cells[0], "-60,1255");
            Edit(grid, grid.Rows[0].Cells[1], "1234");

            Assert.Equal(6.125, grid.Rows[0].Cells[0].Value);
            Assert.Equal("6,125 €", grid.Rows[0].Cells[0].FormattedValue);
            // 1234 goes past 999 at its fourth digit, so 123 stays.
            Assert.Equal(123L, Convert.ToInt64(grid.Rows[0].Cells[1].Value));
        }

        [Fact]
        public void Grid_TakesAPastedPriceWithAGroupingDot()
        {
            DataGridViewPriceBoxColumn price;
            DataGridViewNumberBoxColumn number;
            DataGridView grid = Grid(out price, out number);
            // The maximum is raised so that 1234,5 fits.
            price.MaximumValue = 5000;
            grid.CurrentCell = grid.Rows[0].Cells[0];
            grid.BeginEdit(true);
            Clipboard.SetText("1.234,5");
            grid.EditingControl.Focus();
            ((TextBox)grid.EditingControl).Paste();
            // Moving focus away ends the edit and commits the cell value.
            other.Select();
            Application.DoEvents();

            Assert.Equal(1234.5, grid.Rows[0].Cells[0].Value);
        }

        [Fact]
        public void MyProgressBar_ShowsProgressUpToTheMaximum()
        {
            MyProgressBar bar = Show(new MyProgressBar());
            bar.Value = 40;
            Assert.Equal(40, bar.Value);

            bar.Value = 100;
            Assert.Equal(100, bar.Value);
            // A value equal to the maximum is kept, and the maximum stays at 100.
            Assert.Equal(100, bar.Maximum);
        }

        [Fact]
        public void SimpleProgress_ShowsProgressOverItsOwner()
        {
            Show(new Label());
            SimpleProgress sp = new SimpleProgress();
            sp.Text = "Fortschritt\r\nGeräte";
            // The dialog is shown with form as its owner, so it appears among form.OwnedForms.
            sp.Show(form);
            sp.ChangeProgress(0);
            sp.ChangeProgress(33);
            Application.DoEvents();

            Form dlg = Assert.Single(form.OwnedForms);
            Assert.True(dlg.Visible);
            MyProgressBar bar = (MyProgressBar)dlg.Controls["progressBar"];
            Assert.Equal(33, bar.Value);
            Assert.Equal("Fortschritt\r\nGeräte", dlg.Controls["textBox"].Text);

            // The first argument becomes the maximum and the second the value.
            sp.ChangeProgress(200, 150);
            Assert.Equal(150, bar.Value);
            Assert.Equal(200, bar.Maximum);

            sp.Close();
            Application.DoEvents();
            // Closing hides the dialog.
            Assert.False(dlg.Visible);
        }
    }
}
