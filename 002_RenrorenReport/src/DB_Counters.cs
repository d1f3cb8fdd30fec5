using System;
using System.Collections.Generic;
using System.Data;
using RENSALIN;

namespace Renroren_Report {
    /// <summary>
    /// The table "counters" in Renroren.cdb, as DatabaseADO writes it: one row per copier and
    /// counter type (cnt_type day, week, periode, total).
    /// </summary>
    public class DB_Counters {
        public enum CounterTypes {
            Day,
            Week,
            Periode,
            Total
        }

        private const string Table = "counters";
        private DataBase db;

        public DB_Counters(string file) {
            db = new DataBase(DataBase.DataBaseType.SQLite, file, "", "", "");
        }

        /// <summary>
        /// Creates the table with COUNTER_COLUMNS, or adds the columns it lacks.
        /// </summary>
        public bool CheckTable() {
            return db.CheckTable(Table, RenrorenReport.COUNTER_COLUMNS.Split(','));
        }

        public DataTable GetSQLData(string cmd) {
            return db.SQL_GetData(cmd);
        }

        /// <summary>
        /// The latest counter of this copier and type up to the given date, which becomes the
        /// date of that row; all zero when there is none. Throws when the database cannot be read.
        /// </summary>
        public Counters GetCounter(int copier, CounterTypes type, ref DateTime datetime) {
            CheckTable();
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@copier", copier);
            param.Add("@type", GetCounterTypesString(type));
            param.Add("@date", datetime.ToString("yyyy-MM-dd"));
            DataTable dt = db.SQL_GetData("SELECT * FROM counters WHERE copier=@copier AND cnt_type=@type AND date<=@date "
                    + "ORDER BY date DESC LIMIT 1;", param);
            if (dt == null)
                throw new Exception("Database not readable: " + db.Server);

            Counters cnt = new Counters();
            if (dt.Rows.Count == 0)
                return cnt;
            foreach (DataColumn col in dt.Columns) {
                if (GetCount(cnt, col.ColumnName) != uint.MaxValue)
                    SetCount(cnt, col.ColumnName, Convert.ToUInt32(dt.Rows[0][col]));
            }
            datetime = (DateTime)dt.Rows[0]["date"];
            return cnt;
        }

        /// <summary>
        /// The code DatabaseADO writes into cnt_type.
        /// </summary>
        public static string GetCounterTypesString(CounterTypes type) {
            return type.ToString().ToLower();
        }

        /// <summary>
        /// The language key of a column's header text: the column name.
        /// </summary>
        public static string GetColumnHeaderText(string column) {
            return column.ToLower();
        }

        /// <summary>
        /// The counter of a column, uint.MaxValue for a column that is no counter.
        /// </summary>
        public static uint GetCount(Counters cnt, string column) {
            switch (column) {
                case "copy_a4_sw": return cnt.Copies.A4_sw;
                case "copy_a3_sw": return cnt.Copies.A3_sw;
                case "copy_a4_singlecolor": return cnt.Copies.A4_1C;
                case "copy_a3_singlecolor": return cnt.Copies.A3_1C;
                case "copy_a4_color": return cnt.Copies.A4_Color;
                case "copy_a3_color": return cnt.Copies.A3_Color;
                case "print_a4_sw": return cnt.Prints.A4_sw;
                case "print_a3_sw": return cnt.Prints.A3_sw;
                case "print_a4_color": return cnt.Prints.A4_Color;
                case "print_a3_color": return cnt.Prints.A3_Color;
                case "scan": return cnt.Scans;
                case "fax": return cnt.Faxes;
            }
            return uint.MaxValue;
        }

        public static void SetCount(Counters cnt, string column, uint value) {
            switch (column) {
                case "copy_a4_sw": cnt.Copies.A4_sw = value; break;
                case "copy_a3_sw": cnt.Copies.A3_sw = value; break;
                case "copy_a4_singlecolor": cnt.Copies.A4_1C = value; break;
                case "copy_a3_singlecolor": cnt.Copies.A3_1C = value; break;
                case "copy_a4_color": cnt.Copies.A4_Color = value; break;
                case "copy_a3_color": cnt.Copies.A3_Color = value; break;
                case "print_a4_sw": cnt.Prints.A4_sw = value; break;
                case "print_a3_sw": cnt.Prints.A3_sw = value; break;
                case "print_a4_color": cnt.Prints.A4_Color = value; break;
                case "print_a3_color": cnt.Prints.A3_Color = value; break;
                case "scan": cnt.Scans = value; break;
                case "fax": cnt.Faxes = value; break;
            }
        }
    }
}
