using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using RENSALIN;

namespace Renroren_Report {
    /// <summary>
    /// The table "transactions" of one monthly file Renroren-yyMM.cdb, as
    /// DatabaseADO.SaveTransaction writes it.
    /// </summary>
    public class DB_Transactions {
        private const string Columns = "id,copier,copy_a4_sw,copy_a3_sw,copy_a4_singlecolor,copy_a3_singlecolor,"
                + "copy_a4_color,copy_a3_color,print_a4_sw,print_a3_sw,print_a4_color,print_a3_color,scan,fax,date,time,price";
        private string file;

        public DB_Transactions(string file) {
            this.file = file;
        }

        /// <summary>
        /// The transactions dated from..until. The columns are always there, also when the file or
        /// its table is missing (then without rows). id and time are text, and so is price: the amount
        /// before a space and the currency symbol, so the report can put its sum row in.
        /// </summary>
        public DataTable GetTransactions(DateTime from, DateTime until) {
            DataTable result = new DataTable();
            foreach (string col in Columns.Split(',')) {
                if (col == "id" || col == "price" || col == "time")
                    result.Columns.Add(col, typeof(string));
                else if (col == "date")
                    result.Columns.Add(col, typeof(DateTime));
                else
                    result.Columns.Add(col, typeof(long));
            }
            // A missing month is not created by asking for it.
            if (!File.Exists(file))
                return result;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@from", from.ToString("yyyy-MM-dd"));
            param.Add("@until", until.ToString("yyyy-MM-dd"));
            DataTable data = new DataBase(DataBase.DataBaseType.SQLite, file, "", "", "").SQL_GetData(
                    "SELECT " + Columns + " FROM transactions WHERE date BETWEEN @from AND @until;", param);
            if (data == null)
                return result;
            foreach (DataRow dr in data.Rows) {
                DataRow row = result.Rows.Add(dr.ItemArray);
                // DataBase reads a time as today's date with that time: only the time is kept.
                row["time"] = ((DateTime)dr["time"]).ToLongTimeString();
                row["price"] = string.Format("{0:N2} {1}", dr["price"], NumberFormatInfo.CurrentInfo.CurrencySymbol);
            }
            return result;
        }
    }
}
