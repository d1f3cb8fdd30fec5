/*
 * Tests the report program and its data classes against SQLite files written the way the Renroren
 * program writes them. DatabaseADO fills the counters file, and SaveTransaction plus a date
 * rewrite fills one transactions file per month. The UI tests start RenrorenReport.exe through
 * ProgramRun with Ini and MakeData, then read the grid back through its driver. The other tests
 * call DB_Transactions, DB_Counters and DataBase directly on temporary folders. The asserted
 * counts follow from the sums of the Cnt calls in MakeData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RENSALIN;
using Renroren_Report;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        /// <summary>
        /// UseDataBase=1 is the value the refusal test replaces with 0 to get the database-off
        /// error.
        /// </summary>
        const string Ini = "[Renroren]\nUseDataBase=1\n[1]\nInfo=Flur\n[2]\nInfo=Keller\n";

        static readonly DateTime LastMonth = DateTime.Today.AddMonths(-1);

        static Counters Cnt(uint copyA4sw, uint copyA3color, uint printA4sw, uint fax)
        {
            Counters c = new Counters();
            c.Copies.A4_sw = copyA4sw;
            c.Copies.A3_Color = copyA3color;
            c.Prints.A4_sw = printA4sw;
            c.Faxes = fax;
            return c;
        }

        /// <summary>
        /// Transactions are split by month: for March 2026 this gives Renroren-2603.cdb in dir.
        /// </summary>
        static string MonthFile(string dir, DateTime month)
        {
            return Path.Combine(dir, "Renroren-" + month.ToString("yyMM") + ".cdb");
        }

        /// <summary>A transaction as the Renroren program saves it, dated the given day.</summary>
        static void Transaction(string dir, ushort copier, Counters cnt, decimal price, DateTime day)
        {
            string file = MonthFile(dir, day);
            Customer cst = new Customer() { ToPay = price };
            // The customer's ToPay is the price the saved row carries.
            cst.Add(cnt, 0, copier);
            Assert.True(new DatabaseADO() { Server = file }.SaveTransaction(cst));
            // SaveTransaction dates a row today: an earlier month's row gets its day afterwards.
            using (SQLiteConnection con = new SQLiteConnection("data source=" + file))
            {
                con.Open();
                // Targets the row just inserted, the one with the highest id; the date is stored
                // as yyyy-MM-dd text.
                SQLiteCommand cmd = new SQLiteCommand("UPDATE transactions SET date=@d WHERE id=(SELECT MAX(id) FROM transactions);", con);
                cmd.Parameters.AddWithValue("@d", day.ToString("yyyy-MM-dd"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Two copiers with counters of every type (DatabaseADO writes day, week, periode and
        /// total), transactions last month and this month.
        /// </summary>
        static void MakeData(string dir)
        {
            DatabaseADO db = new DatabaseADO() { Server = Path.Combine(dir, "Renroren.cdb") };
            // Copier 1 gets two increments, so it holds 10 + 3 = 13 copies A4 s/w, 2 A3 colour, 5
            // + 1 = 6 prints and 1 fax; copier 2 holds 7, 0, 0, 2.
            Assert.True(db.IncCounters(1, Cnt(10, 2, 5, 0)));
            Assert.True(db.IncCounters(1, Cnt(3, 0, 1, 1)));
            Assert.True(db.IncCounters(2, Cnt(7, 0, 0, 2)));

            // 1 - Day moves to the 1st of last month and +9 to the 10th; the next row lands on the
            // 20th. Today's row goes to this month's file, so the data spans two files.
            Transaction(dir, 1, Cnt(4, 0, 0, 0), 0.40M, LastMonth.AddDays(1 - LastMonth.Day + 9));
            Transaction(dir, 2, Cnt(0, 1, 2, 0), 1.25M, LastMonth.AddDays(1 - LastMonth.Day + 19));
            Transaction(dir, 1, Cnt(6, 0, 1, 1), 0.85M, DateTime.Today);
        }

        /// <summary>
        /// Index of a header in the grid's first row. It is -1 when the header is absent, and the
        /// indexing that follows then throws.
        /// </summary>
        static int Col(string[][] grid, string header)
        {
            return Array.IndexOf(grid[0], header);
        }

        [Fact]
        public void Report_CountersView_ShowsPeriodeAndTotalPerCopier()
        {
            using (ProgramRun run = new ProgramRun("RenrorenReport.exe", Ini, MakeData))
            {
                // Header plus four rows: a Periode and a Total row for each of the two copiers.
                string[][] grid = run.Driver.Show(0, DateTime.Today, DateTime.Today);

                Assert.Equal(5, grid.Length);
                // Rows are joined into strings and sorted, so the assertion does not depend on the
                // order the grid lists them in.
                string[] rows = grid.Skip(1).Select(r => r[Col(grid, "Kopierer")] + " " + r[Col(grid, "Typ")] + " "
                    + r[Col(grid, "Kopie A4 s/w")] + " " + r[Col(grid, "Kopie A3 farbig")] + " " + r[Col(grid, "Druck A4 s/w")] + " " + r[Col(grid, "Fax")])
                    .OrderBy(s => s).ToArray();
                Assert.Equal(new[] { "1 Periode 13 2 6 1", "1 Total 13 2 6 1", "2 Periode 7 0 0 2", "2 Total 7 0 0 2" }, rows);
            }
        }

        [Fact]
        public void Report_TransactionsView_ListsBothMonthsAndTheSumRow()
        {
            using (ProgramRun run = new ProgramRun("RenrorenReport.exe", Ini, MakeData))
            {
                // From the 1st of last month to today covers both transaction files: three rows,
                // then the sum row, plus the header gives 5.
                string[][] grid = run.Driver.Show(1, LastMonth.AddDays(1 - LastMonth.Day), DateTime.Today);

                Assert.Equal(5, grid.Length);
                // Price cells hold the number, a space and the currency symbol; only the number
                // part is compared.
                Assert.Equal(new[] { 0.40.ToString("N2"), 1.25.ToString("N2"), 0.85.ToString("N2") }, grid.Skip(1).Take(3).Select(r => r[Col(grid, "Preis")].Split(' ')[0]).ToArray());
                Assert.Equal(new[] { "4", "0", "6" }, grid.Skip(1).Take(3).Select(r => r[Col(grid, "Kopie A4 s/w")]).ToArray());
                string[] sum = grid[4];
                Assert.Equal("Summe", sum[Col(grid, "ID")]);
                // Sum row: 0.40 + 1.25 + 0.85 = 2.50 as currency. The counts are A4 s/w 4 + 0 + 6
                // = 10, A3 colour 1, prints 2 + 1 = 3 and fax 1.
                Assert.Equal(2.50.ToString("C"), sum[Col(grid, "Preis")]);
                Assert.Equal(new[] { "10", "1", "3", "1" }, new[] { "Kopie A4 s/w", "Kopie A3 farbig", "Druck A4 s/w", "Fax" }.Select(h => sum[Col(grid, h)]).ToArray());
                // Show appends each row's back colour name as its last element, which is how the
                // sum row's highlight is read.
                Assert.Equal("LightPink", sum[sum.Length - 1]);
                Assert.NotEqual("LightPink", grid[1][grid[1].Length - 1]);

                // No file for these months, and last month's file has nothing in its first days.
                grid = run.Driver.Show(1, new DateTime(2020, 1, 1), new DateTime(2020, 2, 29));
                // With no transactions the grid still carries the sum row with a zero price, so
                // header plus one row makes 2.
                Assert.Equal(new[] { "Summe", 0.0.ToString("C") }, new[] { grid[1][Col(grid, "ID")], grid[1][Col(grid, "Preis")] });
                Assert.Equal(2, grid.Length);
                // Days 1 to 6 of last month hold no transaction, since MakeData's rows sit on the
                // 10th and 20th.
                grid = run.Driver.Show(1, LastMonth.AddDays(1 - LastMonth.Day), LastMonth.AddDays(1 - LastMonth.Day + 5));
                Assert.Equal(2, grid.Length);
                // Reading a month without a file must not create that file.
                Assert.False(File.Exists(MonthFile(ProgramRun.DataDir, new DateTime(2020, 1, 1))));
            }
        }

        [Fact]
        public void Report_Export_WritesHeaderAndEveryRowShown()
        {
            using (ProgramRun run = new ProgramRun("RenrorenReport.exe", Ini, MakeData))
            {
                string[][] grid = run.Driver.Show(1, LastMonth.AddDays(1 - LastMonth.Day), DateTime.Today);
                // A fresh folder; Export waits until the name with .csv appended exists.
                string file = Path.Combine(TestUtil.NewDir(), "bericht");

                string[] csv = File.ReadAllLines(run.Driver.Export(file));

                Assert.Equal(string.Join(",", grid[0].Select(h => "\"" + h.Replace(' ', '_') + "\"")), csv[0]);
                Assert.Equal(grid.Length, csv.Length);
                // The sum row is row 5 of the file: text cells are quoted and counts are not, so
                // it starts with quoted Summe, an empty cell, then bare numbers.
                Assert.StartsWith("\"Summe\",,10,0,0,0,0,1,3,0,0,0,0,1,", csv[4]);
                Assert.EndsWith(",\"" + 2.50.ToString("C") + "\"", csv[4]);
                Assert.Contains(",\"" + 0.40.ToString("N2") + " " + NumberFormatInfo.CurrentInfo.CurrencySymbol + "\"", csv[1]);
            }
        }

        [Fact]
        public void Report_RefusesToStartWithoutIniOrWithDatabaseOff()
        {
            // With ini null no data folder is made, so the program shows its error and Main
            // returns.
            using (ProgramRun run = new ProgramRun("RenrorenReport.exe", null, null))
            {
                Assert.Equal(new[] { "Fehler", "Konfigurationsdatei nicht gefunden (RenrorenReport.ini)" }, run.Driver.CloseMessage());
                Assert.True(run.Driver.Ended());
            }
            using (ProgramRun run = new ProgramRun("RenrorenReport.exe", Ini.Replace("UseDataBase=1", "UseDataBase=0"), null))
            {
                Assert.Equal(new[] { "Fehler", "Die Datenbank ist in der Konfiguration ausgeschaltet (UseDataBase)" }, run.Driver.CloseMessage());
                Assert.True(run.Driver.Ended());
            }
        }

        [Fact]
        public void Transactions_MissingMonthOrTable_ColumnsWithoutRows_PriceAndTimeAsText()
        {
            string dir = TestUtil.NewDir();
            string missing = MonthFile(dir, new DateTime(2020, 1, 1));
            // A month without a file yields an empty table that still has its columns, price typed
            // as string.
            DataTable t = new DB_Transactions(missing).GetTransactions(new DateTime(2020, 1, 1), new DateTime(2020, 1, 31));
            Assert.Empty(t.Rows);
            Assert.Equal(typeof(string), t.Columns["price"].DataType);
            Assert.False(File.Exists(missing));

            string noTable = Path.Combine(dir, "Renroren-2001.cdb");
            // A file that exists but lacks the transactions table gives no rows rather than an
            // error.
            new DataBase(DataBase.DataBaseType.SQLite, noTable, "", "", "").SQL_DoCommand("CREATE TABLE other (id int);");
            Assert.Empty(new DB_Transactions(noTable).GetTransactions(new DateTime(2020, 1, 1), DateTime.Today).Rows);

            // Both ends of the range count, whatever the time of day the pickers hold.
            DateTime day = new DateTime(2026, 3, 31);
            // Both rows go into the March 2026 file: 30 days before March 31 is March 1.
            Transaction(dir, 3, Cnt(1, 0, 0, 0), 1234.5M, day);
            Transaction(dir, 3, Cnt(2, 0, 0, 0), 0.1M, day.AddDays(-30));
            DB_Transactions db = new DB_Transactions(MonthFile(dir, day));
            // The range starts at 15:00 on March 1 and ends at 09:00 on March 31, yet both
            // midnight-dated rows come back, so whole days count at both ends.
            t = db.GetTransactions(day.AddDays(-30).AddHours(15), day.AddHours(9));
            Assert.Equal(2, t.Rows.Count);
            // Parsing the number before the space gives back 1234.5.
            Assert.Equal(1234.5, Convert.ToDouble(Convert.ToString(t.Rows[0]["price"]).Split(' ')[0]));
            Assert.EndsWith(" " + NumberFormatInfo.CurrentInfo.CurrencySymbol, Convert.ToString(t.Rows[0]["price"]));
            Assert.Equal(day, t.Rows[0]["date"]);
            Assert.DoesNotContain(day.Year.ToString(), Convert.ToString(t.Rows[0]["time"]));
            Assert.Empty(db.GetTransactions(day.AddDays(1), day.AddDays(2)).Rows);
        }

        [Fact]
        public void Counters_ReadWhatDatabaseADOWrites()
        {
            string file = Path.Combine(TestUtil.NewDir(), "Renroren.cdb");
            DatabaseADO ado = new DatabaseADO() { Server = file };
            Assert.True(ado.IncCounters(2, Cnt(5, 1, 2, 3)));
            // After the reset Periode starts over, so the later increment leaves Periode at 1
            // while Total and Day go on to 6.
            Assert.True(ado.ResetCounter(2, DatabaseADO.CounterTypes.Periode));
            Assert.True(ado.IncCounters(2, Cnt(1, 0, 0, 0)));

            DB_Counters db = new DB_Counters(file);
            Assert.True(db.CheckTable());
            // GetCounter takes date by ref and overwrites it: asked for three days ahead, it comes
            // back as today.
            DateTime date = DateTime.Today.AddDays(3);
            Counters total = db.GetCounter(2, DB_Counters.CounterTypes.Total, ref date);
            Assert.Equal(DateTime.Today, date);
            Assert.Equal(new uint[] { 6, 1, 2, 3 }, new[] { total.Copies.A4_sw, total.Copies.A3_Color, total.Prints.A4_sw, total.Faxes });
            Assert.Equal(1u, db.GetCounter(2, DB_Counters.CounterTypes.Periode, ref date).Copies.A4_sw);
            Assert.Equal(6u, db.GetCounter(2, DB_Counters.CounterTypes.Day, ref date).Copies.A4_sw);
            date = DateTime.Today.AddDays(-1);
            Assert.True(db.GetCounter(2, DB_Counters.CounterTypes.Week, ref date).IsZero);
            Assert.Equal(DateTime.Today.AddDays(-1), date);
        }

        [Fact]
        public void Counters_TableOfTheReport_IsOneDatabaseADOWritesTo_UnreadableThrows()
        {
            string dir = TestUtil.NewDir();
            string file = Path.Combine(dir, "Renroren.cdb");
            DB_Counters db = new DB_Counters(file);
            DateTime date = DateTime.Today;
            // Reading a missing file gives zero counters and leaves a counters table with one
            // column per entry of COUNTER_COLUMNS, which the SELECT * count checks.
            Assert.True(db.GetCounter(1, DB_Counters.CounterTypes.Total, ref date).IsZero);
            Assert.Equal(RenrorenReport.COUNTER_COLUMNS.Split(',').Length, db.GetSQLData("SELECT * FROM counters").Columns.Count);

            Assert.True(new DatabaseADO() { Server = file }.IncCounters(1, Cnt(4, 0, 0, 0)));
            Assert.Equal(4u, db.GetCounter(1, DB_Counters.CounterTypes.Total, ref date).Copies.A4_sw);

            string broken = TestUtil.Write(dir, "kaputt.cdb", "keine Datenbank");
            // A file that is not a SQLite database makes GetCounter throw instead of returning
            // zero.
            Assert.ThrowsAny<Exception>(() => new DB_Counters(broken).GetCounter(1, DB_Counters.CounterTypes.Day, ref date));
        }

        [Fact]
        public void Counters_CountOfAColumn()
        {
            // Every column of the table gets its number: the first five are no counters.
            Counters c = new Counters();
            // Each column name is the first word of its COUNTER_COLUMNS entry, the rest being its
            // SQL type.
            string[] columns = RenrorenReport.COUNTER_COLUMNS.Split(',').Select(l => l.Split(' ')[0]).ToArray();
            for (int i = 0; i < columns.Length; i++)
                DB_Counters.SetCount(c, columns[i], (uint)i);
            // Column i is set to i, so the twelve counters read 5 to 16 in this order, the first
            // counter column being index 5.
            Assert.Equal(new uint[] { 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, new[] { c.Copies.A4_sw, c.Copies.A3_sw, c.Copies.A4_1C,
                c.Copies.A3_1C, c.Copies.A4_Color, c.Copies.A3_Color, c.Prints.A4_sw, c.Prints.A3_sw, c.Prints.A4_Color, c.Prints.A3_Color, c.Scans, c.Faxes });
            // GetCount gives uint.MaxValue for the five non-counter columns, 5 for column 5 and 16
            // for fax, the last column.
            Assert.Equal(new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, 5, 16 },
                columns.Take(6).Concat(new[] { "fax" }).Select(col => DB_Counters.GetCount(c, col)).ToArray());
        }

        [Fact]
        public void DataBase_GetData_TakesParametersAndKeepsComputedColumns()
        {
            string file = Path.Combine(TestUtil.NewDir(), "t.cdb");
            DataBase db = new DataBase(DataBase.DataBaseType.SQLite, file, "", "", "");
            Assert.True(db.CheckTable("t", new[] { "id INTEGER PRIMARY KEY AUTOINCREMENT", "name varchar(20)", "n int" }));
            // 'b''x' is escaped SQL: the stored name is b'x, found later through a parameter.
            Assert.True(db.SQL_DoCommand("INSERT INTO t (name, n) VALUES ('a', 1), ('a', 2), ('b''x', 5);"));

            // Group a sums to 1 + 2 = 3; the assertion expects the string "3", so computed columns
            // come back as text.
            DataTable dt = db.SQL_GetData("SELECT name, SUM(n) AS 'Summe', CASE WHEN name='a' THEN 'A' END AS 'Gross' FROM t WHERE name=@name GROUP BY name;",
                new Dictionary<string, object> { { "@name", "a" } });
            Assert.Equal(new object[] { "a", "3", "A" }, dt.Rows[0].ItemArray);
            Assert.Single(db.SQL_GetData("SELECT * FROM t WHERE name=@name;", new Dictionary<string, object> { { "@name", "b'x" } }).Rows);
        }
    }

}
