using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One start of a program (RenrorenReport.exe, LizenzManager.exe) from its Main, in an
    /// AppDomain of its own: Main makes the program's exe the entry assembly, where Program finds
    /// its language file and the form its icon. The programs read Renroren.ini beside the running
    /// exe (in a test that is the runner) or from CommonApplicationData (Mono: /usr/share), and
    /// their data from the same folder: a test's config folder is filled before and removed after.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public static readonly string CommonDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string DataDir = Path.Combine(CommonDir, "RENSALIN", "Renroren");
        public readonly ProgramDriver Driver;
        readonly AppDomain domain;
        readonly bool madeCommon;

        public ProgramRun(string exe, string ini, Action<string> data)
        {
            // Never take over a folder that was there before.
            Assert.False(Directory.Exists(DataDir), DataDir + " exists");
            Assert.False(File.Exists(Path.Combine(CommonDir, "Renroren", "Renroren.ini")));
            madeCommon = !Directory.Exists(Path.Combine(CommonDir, "RENSALIN"));
            if (ini != null)
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(Path.Combine(DataDir, "Renroren.ini"), ini);
                if (data != null)
                    data(DataDir);
            }
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            domain = AppDomain.CreateDomain(exe, null, new AppDomainSetup() { ApplicationBase = bin });
            Driver = (ProgramDriver)domain.CreateInstanceAndUnwrap(typeof(ProgramDriver).Assembly.FullName, typeof(ProgramDriver).FullName);
            Driver.Start(Path.Combine(bin, exe));
        }

        public void Dispose()
        {
            try
            {
                Driver.Close();
                AppDomain.Unload(domain);
            }
            finally
            {
                if (Directory.Exists(DataDir))
                    Directory.Delete(DataDir, true);
                string common = Path.Combine(CommonDir, "RENSALIN");
                if (madeCommon && Directory.Exists(common) && !Directory.EnumerateFileSystemEntries(common).Any())
                    Directory.Delete(common);
            }
        }
    }

    /// <summary>
    /// Lives in the program's AppDomain: starts its Main on a thread of its own and works the open
    /// windows there, on the window's thread, as a user would.
    /// </summary>
    public class ProgramDriver : MarshalByRefObject
    {
        const int Timeout = 20000;
        Thread main;

        public void Start(string exe)
        {
            main = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(exe));
            main.SetApartmentState(ApartmentState.STA);
            main.IsBackground = true;
            main.Start();
        }

        static Form WaitForm(string typeName)
        {
            for (int i = 0; i < Timeout / 50; i++)
            {
                try
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f.GetType().Name == typeName && f.IsHandleCreated && f.Visible)
                            return f;
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + typeName);
        }

        /// <summary>A private field of Mono's Windows Forms, in the object's class or a base class.</summary>
        static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); ; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return (T)f.GetValue(o);
            }
        }

        /// <summary>Title and text of the message box shown, which is then closed.</summary>
        public string[] CloseMessage()
        {
            Form box = WaitForm("MessageBoxForm");
            return (string[])box.Invoke(new Func<string[]>(() =>
            {
                string[] r = { box.Text, Field<string>(box, "msgbox_text") };
                box.Close();
                return r;
            }));
        }

        /// <summary>True when Main has returned.</summary>
        public bool Ended()
        {
            return main.Join(Timeout) && Application.OpenForms.Count == 0;
        }

        /// <summary>
        /// Sets From and Until, picks the view (0 counters, 1 transactions) and gives back the
        /// grid: the header texts, then per row the cell texts and the row's back colour.
        /// </summary>
        public string[][] Show(int view, DateTime from, DateTime until)
        {
            Form report = WaitForm("RenrorenReport");
            return (string[][])report.Invoke(new Func<string[][]>(() =>
            {
                DateTimePicker p1 = (DateTimePicker)report.Controls.Find("dateTimePicker1", true)[0];
                DateTimePicker p2 = (DateTimePicker)report.Controls.Find("dateTimePicker2", true)[0];
                ComboBox box = (ComboBox)report.Controls.Find("comboBox1", true)[0];
                p1.Value = from;
                p2.Value = until;
                p1.Value = from;
                if (box.SelectedIndex == view)
                    box.SelectedIndex = 1 - view;
                box.SelectedIndex = view;

                DataGridView grid = (DataGridView)report.Controls.Find("dataGridView1", true)[0];
                List<string[]> rows = new List<string[]>();
                rows.Add(grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray());
                foreach (DataGridViewRow row in grid.Rows)
                    rows.Add(row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))
                        .Concat(new[] { row.DefaultCellStyle.BackColor.Name }).ToArray());
                return rows.ToArray();
            }));
        }

        /// <summary>Clicks Export..., saves under the given name and gives back the file written.</summary>
        public string Export(string file)
        {
            Form report = WaitForm("RenrorenReport");
            report.BeginInvoke(new Action(() => ((Button)report.Controls.Find("button1", true)[0]).PerformClick()));
            Form dialogForm = WaitForm("DialogForm");
            FileDialog dialog = Field<FileDialog>(dialogForm, "owner");
            dialogForm.Invoke(new Action(() =>
            {
                Field<ComboBox>(dialog, "fileNameComboBox").Text = file;
                Field<Button>(dialog, "openSaveButton").PerformClick();
            }));
            for (int i = 0; i < Timeout / 50 && !File.Exists(file + ".csv"); i++)
                Thread.Sleep(50);
            return file + ".csv";
        }

        /// <summary>Clicks a button of the open window (none when null), then gives a control's text.</summary>
        public string Click(string formType, string button, string control)
        {
            Form form = WaitForm(formType);
            return (string)form.Invoke(new Func<string>(() =>
            {
                if (button != null)
                    ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                return form.Controls.Find(control, true)[0].Text;
            }));
        }

        public void Close()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Invoke(new Action(f.Close));
            main.Join(Timeout);
        }
    }
}
