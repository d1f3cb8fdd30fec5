/*
 * Checks DatabaseADO, which keeps per-copier counters and customer transactions in SQLite files.
 * It also checks the DataBase class beneath it, which creates and extends tables, runs commands
 * and builds SQL strings. Each test works on a file in a fresh directory and reads rows back
 * through a separate DataBase on that file, so the checks see what reached disk. Several steps run
 * under de-DE to show that decimal commas reach neither the SQL nor the values read back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        static Counters Cnt(uint a4sw, uint prtA3col, uint fax)
        {
            Counters c = new Counters();
            c.Copies.A4_sw = a4sw;
            c.Prints.A3_Color = prtA3col;
            c.Faxes = fax;
            return c;
        }

        [Fact]
        public void DatabaseADO_IncrementsReadsAndResetsCounters()
        {
            string file = Path.Combine(TestUtil.NewDir(), "Renroren.cdb");
            DatabaseADO db = new DatabaseADO() { Server = file };

            // Each IncCounters call adds to every counter type of the copier at once, which is why
            // Day and Week show the same sums as Total.
            Assert.True(db.IncCounters(1, Cnt(5, 1, 0)));
            Assert.True(db.IncCounters(1, Cnt(2, 0, 3)));
            Assert.True(db.IncCounters(2, Cnt(1, 0, 0)));

            Counters total = db.GetCounter(1, DatabaseADO.CounterTypes.Total);
            Assert.Equal(7u, total.Copies.A4_sw);
            Assert.Equal(1u, total.Prints.A3_Color);
            Assert.Equal(3u, total.Faxes);
            Assert.Equal(7u, db.GetCounter(1, DatabaseADO.CounterTypes.Day).Copies.A4_sw);
            Assert.Equal(1u, db.GetCounter(2, DatabaseADO.CounterTypes.Week).Copies.A4_sw);
            // A copier that was never incremented reads as all zeros, not null.
            Assert.True(db.GetCounter(3, DatabaseADO.CounterTypes.Total).IsZero);

            // ResetCounter clears one type for one copier only: copier 1's Total and copier 2's
            // Periode keep their counts.
            Assert.True(db.ResetCounter(1, DatabaseADO.CounterTypes.Periode));
            Assert.True(db.GetCounter(1, DatabaseADO.CounterTypes.Periode).IsZero);
            Assert.Equal(7u, db.GetCounter(1, DatabaseADO.CounterTypes.Total).Copies.A4_sw);
            Assert.Equal(1u, db.GetCounter(2, DatabaseADO.CounterTypes.Periode).Copies.A4_sw);

            DataTable rows = new DataBase(DataBase.DataBaseType.SQLite, file, "", "", "").SQL_GetData("SELECT copier, cnt_type FROM counters ORDER BY id");
            // Two copiers with four rows each, created per copier with total first and day fourth;
            // SQLite integers come back as long.
            Assert.Equal(8, rows.Rows.Count);
            Assert.Equal(new object[] { 1L, "total" }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1L, "day" }, rows.Rows[3].ItemArray);
        }

        [Fact]
        public void DatabaseADO_SavesATransactionRow()
        {
            string file = Path.Combine(TestUtil.NewDir(), "Renroren-2612.cdb");
            Customer cst = new Customer() { ToPay = 0.25M };
            // The customer and its other counter are saved as one row: copies 4 + 1 = 5, price
            // 0.25 + 1 = 1.25.
            cst.Add(Cnt(4, 2, 0), 0, 3);
            Customer other = new Customer() { ToPay = 1M };
            other.Add(Cnt(1, 0, 0));
            cst.OtherCounters.Add(other);

            // Saved on a German installation: the price's decimal comma must not reach SQLite.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.True(new DatabaseADO() { Server = file }.SaveTransaction(cst)); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            DataTable rows = new DataBase(DataBase.DataBaseType.SQLite, file, "", "", "").SQL_GetData("SELECT * FROM transactions");
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal(3L, rows.Rows[0]["copier"]);
            Assert.Equal(5L, rows.Rows[0]["copy_a4_sw"]);
            Assert.Equal(2L, rows.Rows[0]["print_a3_color"]);
            Assert.Equal(1.25, Convert.ToDouble(rows.Rows[0]["price"]), 3);
            Assert.Equal(DateTime.Today, ((DateTime)rows.Rows[0]["date"]).Date);
        }

        [Fact]
        public void DatabaseADO_OneObject_CountersThenAMonthsTransactions_BusyMonth()
        {
            string dir = TestUtil.NewDir();
            DatabaseADO db = new DatabaseADO() { Server = Path.Combine(dir, "Renroren.cdb") };
            Assert.True(db.IncCounters(1, Cnt(1, 0, 0)));

            // The same object then writes a new month's file: its transactions table is made there.
            string month = Path.Combine(dir, "Renroren-2612.cdb");
            // After Server is switched, the same object must create the transactions table in the
            // new file, although it already worked with another file.
            db.Server = month;
            Customer cst = new Customer() { ToPay = 0.1M };
            cst.Add(Cnt(1, 0, 2), 0, 1);
            Assert.True(db.SaveTransaction(cst));

            // A busy month: 1300 transactions in the file, then 100 more are saved one by one.
            DataBase file = new DataBase(DataBase.DataBaseType.SQLite, month, "", "", "");
            // The recursive CTE yields 1300 rows. Every column is given by position, and a NULL id
            // lets SQLite number the rows.
            Assert.True(file.SQL_DoCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<1300) INSERT INTO transactions "
                + "SELECT NULL, 2, 11, 0, 0, 0, 0, 0, 12, 0, 0, 0, 0, 0, '2026-12-01', '08:00:00', 0.1 FROM n;"));
            for (int i = 0; i < 100; i++)
                Assert.True(db.SaveTransaction(cst), "transaction " + i);
            DataTable rows = file.SQL_GetData("SELECT copier, fax FROM transactions ORDER BY id");
            // 1 + 1300 + 100 = 1401 rows; the last one has copier 1 and cst's 2 faxes.
            Assert.Equal(1401, rows.Rows.Count);
            Assert.Equal(new object[] { 1L, 2L }, rows.Rows[1400].ItemArray);
        }

        [Fact]
        public void DataBase_SQLite_CreatesExtendsWritesAndReadsTables()
        {
            string file = Path.Combine(TestUtil.NewDir(), "test.cdb");
            DataBase db = new DataBase("sqlite", file, "", "", "");
            Assert.Equal(DataBase.DataBaseType.SQLite, db.dbType);
            // CheckDatabase creates the file when it does not exist yet.
            Assert.True(db.CheckDatabase());
            Assert.True(File.Exists(file));

            Assert.True(db.CheckTable("t", new[] { "id INTEGER PRIMARY KEY AUTOINCREMENT", "name varchar(20)", "n int" }));
            // A second CheckTable with an extra column succeeds on the existing table, so the d
            // column is added rather than the call failing.
            Assert.True(db.CheckTable("t", new[] { "id INTEGER PRIMARY KEY AUTOINCREMENT", "name varchar(20)", "n int", "d date" }));
            // The entry kaputt has no '=' and is dropped by GetInsertString, so the statement
            // still runs.
            Assert.True(db.SQL_DoCommand(DataBase.GetInsertString("t", new List<string> { "name='Flur'", "n=12", "d='2026-12-01'", "kaputt" })));
            Assert.False(db.SQL_DoCommand("INSERT INTO nix VALUES (1);"));

            // name=Flur is unquoted, and GetConditionsString quotes it, as the builder test shows
            // for x'y.
            DataTable dt = db.SQL_GetData("SELECT * FROM t" + DataBase.GetConditionsString(new List<string> { "n=12", "name=Flur" }));
            Assert.Equal(1, dt.Rows.Count);
            // The id column comes back typed as string, n as long and d as DateTime.
            Assert.Equal(typeof(string), dt.Columns["id"].DataType);
            Assert.Equal(12L, dt.Rows[0]["n"]);
            Assert.Equal("Flur", dt.Rows[0]["name"]);
            Assert.Equal(new DateTime(2026, 12, 1), dt.Rows[0]["d"]);
            // Errors give false from SQL_DoCommand and null from SQL_GetData, not exceptions.
            Assert.Null(db.SQL_GetData("SELECT * FROM nix"));

            // A double column keeps its fractions, also on a German installation; a value may hold '='.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(db.CheckTable("p", new[] { "id INTEGER PRIMARY KEY AUTOINCREMENT", "name varchar(20)", "price double" }));
                // The value 'a=b' contains '=', so only the first '=' splits column from value;
                // 2.5 must be written with a point even under de-DE.
                Assert.True(db.SQL_DoCommand(DataBase.GetInsertString("p", new List<string> { "name='a=b'", "price=2.5" })));
                dt = db.SQL_GetData("SELECT name, price FROM p");
                Assert.Equal(new object[] { "a=b", 2.5 }, dt.Rows[0].ItemArray);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void DataBase_StringBuilders()
        {
            Assert.Equal("INSERT INTO \"t\" (\"a\",\"b\") VALUES ('x',1);", DataBase.GetInsertString("t", new List<string> { "a='x'", "b=1", "c" }));
            // The empty entry is skipped, and the others are joined with ", ".
            Assert.Equal("UPDATE \"t\" SET a=1, b=2 WHERE id=1;", DataBase.GetUpdateString("t", "id=1", new List<string> { "a=1", "", "b=2" }));
            // Non-numeric values are quoted with inner quotes doubled. Values already quoted and
            // entries without '=' stay as written.
            Assert.Equal(" WHERE a=1 AND b='x''y' AND c='z' AND d BETWEEN 1 AND 2",
                DataBase.GetConditionsString(new List<string> { "a=1", "b=x'y", "c='z'", "d BETWEEN 1 AND 2" }));
            // The true argument leaves out the WHERE prefix; an empty list gives the empty string.
            Assert.Equal("a=1", DataBase.GetConditionsString(new List<string> { "a=1" }, true));
            Assert.Equal("", DataBase.GetConditionsString(new List<string>()));
            // GetDateTime joins the named date and time columns of the given row into one
            // DateTime.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 5), DataBase.GetDateTime(Table("2026-12-01", "08:30:05"), 0, "d", "t"));
        }

        static DataTable Table(string date, string time)
        {
            DataTable t = new DataTable();
            t.Columns.Add("d");
            t.Columns.Add("t");
            t.Rows.Add(date, time);
            return t;
        }
    }
}
