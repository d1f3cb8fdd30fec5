/*
 * Stores copier usage in a local SQLite file as transaction rows per customer and running counter
 * rows per copier and period. Every statement goes through SQL_DoCommand or SQL_GetDataSet, and
 * each of these opens its own connection with OpenDB and closes it when done. Query results land
 * in the single shared DataSet ds, which each query resets, so a caller must read ds right after
 * its own query and before calling anything else that queries. Check_n_Create_Table adds missing
 * tables and columns before writes. SaveTransaction inserts one transaction row, and IncCounters
 * reads each period row, adds the increments and writes the sum back.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SQLite;

namespace RENSALIN
{
    public class DatabaseADO
    {
        //DATA TABLES
        const string trTable = "transactions";
        const string cntTable = "counters";

        /// <summary>
        /// Column names used to look up columns in ds and to build value lists. Each must match the
        /// literal name in its ALTER TABLE statement in Check_n_Create_Table, because the presence
        /// check uses the constant while the statement uses the literal.
        /// </summary>
        const string COPIER = "copier";
        const string CNTTYPE = "cnt_type";
        const string COPINFO = "cop_info";

        const string COPY_A4SW = "copy_a4_sw";
        const string COPY_A3SW = "copy_a3_sw";
        const string COPY_A41C = "copy_a4_singlecolor";
        const string COPY_A31C = "copy_a3_singlecolor";
        const string COPY_A4FC = "copy_a4_color";
        const string COPY_A3FC = "copy_a3_color";

        const string PRINT_A4SW = "print_a4_sw";
        const string PRINT_A3SW = "print_a3_sw";
        const string PRINT_A4FC = "print_a4_color";
        const string PRINT_A3FC = "print_a3_color";
        
        const string SCAN = "scan";
        const string FAX = "fax";

        const string PRICE = "price";
        const string DATE = "date";
        const string TIME = "time";

        // SETTINGS

        public enum DataBaseType
        {
            SQLite,
            MySQL
        }
        /// <summary>
        /// Selects the branch taken in OpenDB, SQL_DoCommand and SQL_GetDataSet; the constructor
        /// sets it to SQLite.
        /// </summary>
        public DataBaseType dbType;

        /// <summary>
        /// For SQLite this is the data source, i.e. the path of the database file, relative to the
        /// working directory when it has no directory part.
        /// </summary>
        public string Server = "Renroren.cdb";
        public string DataBase = "renroren";
        public string UserName = "RENROREN";
        public string PassWord = "<db-password>";

        public DatabaseADO()
        {
            dbType = DataBaseType.SQLite;
        }

        /// <summary>
        /// Returns an already opened connection typed as object, so callers cast it and own closing
        /// and disposing it. On any exception it writes the message to the console and returns
        /// null, which callers treat as a failed command.
        /// </summary>
        object OpenDB()
        {
            try
            {
                switch (dbType)
                {
                    case DataBaseType.SQLite:

                        SQLiteConnectionStringBuilder scon = new SQLiteConnectionStringBuilder();
                        scon.DataSource = Server;
                        // ISO8601 keeps dates and times as text in the same yyyy-MM-dd form this
                        // class writes and compares in its WHERE clauses.
                        scon.DateTimeFormat = SQLiteDateFormats.ISO8601;
                        scon.Version = 3;
                        // MaxPageCount caps how many pages the database file may grow to; past
                        // that cap SQLite refuses further inserts, and SQL_DoCommand reports that
                        // as false. This is SQLite's own default cap.
                        scon.MaxPageCount = 1073741823;

                        SQLiteConnection sqliteCon = new SQLiteConnection(scon.ToString());
                        sqliteCon.Open();
                        return sqliteCon;

                    case DataBaseType.MySQL:
                        string myconstr = "server=" + Server;
                        myconstr += ";user id=" + UserName;
                        myconstr += ";pwd=" + PassWord;
                        myconstr += ";database=" + DataBase;
                        myconstr += ";persist security info=True";
                        return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: Failed to create a database connection.\n{0}",
                                    ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns true for both database types without opening anything; for SQLite the file is
        /// only touched when OpenDB opens it.
        /// </summary>
        public bool Check_n_Create_Database()
        {
            try
            {
                switch (dbType)
                {
                    case DataBaseType.SQLite:
                        {
                            return true;
                        }
                    case DataBaseType.MySQL:
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: database not found.\n{0}",
                                    ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Makes sure the table exists with every column this class reads or writes. Each missing
        /// column is added by its own ALTER TABLE. res collects the outcomes with &amp;=, so one
        /// failed ALTER makes the result false while the remaining ALTERs still run. The columns
        /// stay as probed before the ALTERs, so callers that need the new columns must probe again.
        /// </summary>
        public bool Check_n_Create_Table(string table)
        {
            if (!Check_n_Create_Database())
                return false;
            
            // The probe fills the shared ds; if the table is missing the SELECT throws inside
            // SQL_GetDataSet and ds holds no tables.
            SQL_GetTableColumns(table);

            // A missing table is created, then probed again; if that fails too, the Tables.Count
            // check below returns false.
            if (ds == null || ds.Tables.Count == 0)
            {
                // The new table starts with only the auto-increment id; every other column is
                // added by the ALTER statements below.
                SQL_DoCommand("CREATE TABLE " + table + "(id INTEGER PRIMARY KEY AUTOINCREMENT);");
                SQL_GetTableColumns(table);
            }
            if (ds == null || ds.Tables.Count == 0)
                return false;
            bool res = true;
            
            // DataColumnCollection returns null for an unknown name, which is what marks a column
            // as missing.
            if (ds.Tables[0].Columns[COPIER] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copier int;");

            if (ds.Tables[0].Columns[COPY_A4SW] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a4_sw int;");
            if (ds.Tables[0].Columns[COPY_A3SW] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a3_sw int;");
            if (ds.Tables[0].Columns[COPY_A41C] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a4_singlecolor int;");
            if (ds.Tables[0].Columns[COPY_A31C] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a3_singlecolor int;");
            if (ds.Tables[0].Columns[COPY_A4FC] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a4_color int;");
            if (ds.Tables[0].Columns[COPY_A3FC] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD copy_a3_color int;");

            if (ds.Tables[0].Columns[PRINT_A4SW] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD print_a4_sw int;");
            if (ds.Tables[0].Columns[PRINT_A3SW] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD print_a3_sw int;");
            if (ds.Tables[0].Columns[PRINT_A4FC] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD print_a4_color int;");
            if (ds.Tables[0].Columns[PRINT_A3FC] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD print_a3_color int;");

            if (ds.Tables[0].Columns[SCAN] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD scan int;");
            if (ds.Tables[0].Columns[FAX] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD fax int;");

            if (ds.Tables[0].Columns[DATE] == null)
                res &= SQL_DoCommand("ALTER TABLE " + table + " ADD date date;");

            // Only the counters table gets cnt_type and cop_info, and only the transactions table
            // gets time and price; both share the copier, counter and date columns.
            if (table.Equals(cntTable))
            {              
                if (ds.Tables[0].Columns[CNTTYPE] == null)
                    res &= SQL_DoCommand("ALTER TABLE " + table + " ADD cnt_type VARCHAR(8);");
                if (ds.Tables[0].Columns[COPINFO] == null)
                    res &= SQL_DoCommand("ALTER TABLE " + table + " ADD cop_info VARCHAR(64);");
            }
            if (table.Equals(trTable))
            {
                if (ds.Tables[0].Columns[TIME] == null)
                    res &= SQL_DoCommand("ALTER TABLE " + table + " ADD time time;");
                if (ds.Tables[0].Columns[PRICE] == null)
                    res &= SQL_DoCommand("ALTER TABLE " + table + " ADD price float;");
            }
            
            return res;
        }
        
        /// <summary>
        /// Inserts one row for the customer's session. The return value of Check_n_Create_Table is
        /// not used; the fresh probe below decides whether to go on.
        /// </summary>
        public bool SaveTransaction(Customer cst)
        {
            Check_n_Create_Table(trTable);
                        
            // Probed again because the ds left by Check_n_Create_Table predates any ALTER it ran,
            // so newly added columns would be missed.
            SQL_GetTableColumns(trTable);
            if (ds == null || ds.Tables.Count == 0)
            {
                return false;
            }
            List<string> vals = new List<string>();
            // Values are built only for columns that exist in the table and are named in the
            // switch. The id column matches no case, so SQLite assigns it.
            foreach(DataColumn col in ds.Tables[0].Columns)
            {
                Counters cnt = cst.All_Counters;
                switch (col.ColumnName)
                {                    
                    case COPIER:    vals.Add(COPIER + "=" + cst.CopierNo.ToString()); break;
                    
                    case COPY_A4SW: vals.Add(COPY_A4SW + "=" + cnt.Copies.A4_sw.ToString()); break;
                    case COPY_A3SW: vals.Add(COPY_A3SW + "=" + cnt.Copies.A3_sw.ToString()); break;
                    case COPY_A41C: vals.Add(COPY_A41C + "=" + cnt.Copies.A4_1C.ToString()); break;
                    case COPY_A31C: vals.Add(COPY_A31C + "=" + cnt.Copies.A3_1C.ToString()); break;
                    case COPY_A4FC: vals.Add(COPY_A4FC + "=" + cnt.Copies.A4_Color.ToString()); break;
                    case COPY_A3FC: vals.Add(COPY_A3FC + "=" + cnt.Copies.A3_Color.ToString()); break;

                    case PRINT_A4SW: vals.Add(PRINT_A4SW + "=" + cnt.Prints.A4_sw.ToString()); break;
                    case PRINT_A3SW: vals.Add(PRINT_A3SW + "=" + cnt.Prints.A3_sw.ToString()); break;
                    case PRINT_A4FC: vals.Add(PRINT_A4FC + "=" + cnt.Prints.A4_Color.ToString()); break;
                    case PRINT_A3FC: vals.Add(PRINT_A3FC + "=" + cnt.Prints.A3_Color.ToString()); break;

                    case SCAN: vals.Add(SCAN + "=" + cnt.Scans.ToString()); break;
                    case FAX: vals.Add(FAX + "=" + cnt.Faxes.ToString()); break;

                    // All_ToPay is formatted invariantly, so SQLite stores it as a number whatever the culture.
                    case PRICE: vals.Add(PRICE + "=" + cst.All_ToPay.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;                    
                    // Date and time are passed bare; GetInsertString quotes them.
                    case DATE: vals.Add(DATE + "=" + DateTime.Now.ToString("yyyy-MM-dd")); break;
                    case TIME: vals.Add(TIME + "=" + DateTime.Now.ToString("HH:mm:ss")); break;
                }
            }
            // The result is true only when the INSERT ran without throwing; the connection and SQL
            // errors are written to the console by SQL_DoCommand.
            return SQL_DoCommand(GetInsertString(trTable, vals));            
        }

        /// <summary>
        /// Turns "name=value" entries into one INSERT. For example copier=3, scan=5 and
        /// date=yyyy-MM-dd give INSERT INTO t (copier,scan,date) VALUES (3,5,'yyyy-MM-dd').
        /// </summary>
        private string GetInsertString(string Table, List<string> Values)
        {
            string strNames = "";
            string strVals = "";
            foreach (string val in Values)
            {
                string[] keyval = val.Split('=');
                // An entry without exactly one '=' is dropped, such as the empty string
                // GetValString returns for columns it does not know, or a value that itself
                // contains '='.
                if (keyval.Length == 2)
                {
                    if (strNames.Length > 0) strNames += ",";
                    if (strVals.Length > 0) strVals += ",";
                    strNames += keyval[0];
                    try
                    {
                        // Convert.ToUInt32 succeeds only for whole numbers from 0 to 4294967295.
                        // Anything else, like a negative number, a decimal such as 1.5, a date or
                        // a time, throws and is quoted as text.
                        Convert.ToUInt32(keyval[1]);
                        strVals += keyval[1];
                    }
                    catch
                    {
                        // A value that already carries quotes, such as "'2024-01-02'", would
                        // become ''2024-01-02'', so callers pass such values bare when going
                        // through this builder.
                        strVals += "'" + keyval[1] + "'";
                    }
                }
            }

            return "INSERT INTO " + Table + " (" + strNames + ") VALUES (" + strVals + ");";
        }
        /// <summary>
        /// Builds UPDATE counters SET ... WHERE Conditions with the same numeric test as
        /// GetInsertString. Numeric entries are copied unchanged and others become name='value';
        /// entries without exactly one '=' are skipped.
        /// </summary>
        private string GetUpdateString(string Table, string Conditions, List<string> Values)
        {
            string strVals = "";
            foreach (string val in Values)
            {
                string[] keyval = val.Split('=');
                if (keyval.Length == 2)
                {
                    if (strVals.Length > 0) strVals += ",";                                      
                    try
                    {
                        Convert.ToUInt32(keyval[1]);
                        strVals += val;
                    }
                    catch
                    {
                        strVals += keyval[0] + "='" + keyval[1] + "'";
                    }
                }
            }

            return "UPDATE " + cntTable + " SET " + strVals + " WHERE " + Conditions + ";";
        }
        private string GetConditionsString(List<string> Conditions)
        {
            string strWHERE = "";
            if (Conditions.Count > 0)
            {
                foreach (string condition in Conditions)
                {
                    string[] keyval = condition.Split('=');
                    if (keyval.Length == 2)
                    {
                        if (strWHERE.Length > 0) strWHERE += " AND ";

                        if (keyval[1].Trim().StartsWith("'"))
                        {
                            strWHERE += condition;
                        }
                        else
                        {
                            try
                            {
                                Convert.ToUInt32(keyval[1]);
                                strWHERE += condition;
                            }
                            catch
                            {
                                strWHERE += keyval[0] + "='" + keyval[1] + "'";
                            }
                        }
                    }
                    else
                    {
                        if (strWHERE.Length > 0) strWHERE += " AND ";
                        strWHERE += condition;
                    }
                }
                strWHERE = " WHERE " + strWHERE;
            }
            return strWHERE;
        }

        /// <summary>
        /// Runs one non-query statement on a connection of its own. It returns true if execution
        /// did not throw, even when an UPDATE matched no row, and false if no connection was made
        /// or the statement failed, after printing the message. Any type other than SQLite returns
        /// false.
        /// </summary>
        private bool SQL_DoCommand(string CommandString)
        {
            switch (dbType)
            {
                case DataBaseType.SQLite:
                    SQLiteConnection con = null;
                    try
                    {
                        con = OpenDB() as SQLiteConnection;
                        if (con == null)
                            return false;

                        SQLiteCommand comm = new SQLiteCommand(CommandString, con);
                        comm.ExecuteNonQuery();                        
                        
                        // Closed here on success and in the catch on failure, so no connection
                        // stays open after the call.
                        con.Close();
                        con.Dispose();
                        con = null;

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        if (con != null)
                        {
                            con.Close();
                            con.Dispose();
                            con = null;
                        }
                    }
                    finally
                    {
                    }
                    break;
                default:
                    break;
            }
            return false;
        }
        
        /// <summary>
        /// Shared result buffer for every query in this class, replaced on each SQL_GetDataSet
        /// call; it is null only before the first query.
        /// </summary>
        DataSet ds;
        
        /// <summary>
        /// Fills ds with the result of a query. On failure it prints the message and leaves ds
        /// reset with no tables, which callers detect with ds.Tables.Count == 0.
        /// </summary>
        private void SQL_GetDataSet(string CommandString)
        {
            if (ds == null)
                ds = new DataSet();
            // Reset drops the tables of the previous query, so a failed query leaves no tables and
            // Fill does not add to columns of another table.
            ds.Reset();

            switch (dbType)
            {
                case DataBaseType.SQLite:
                    SQLiteConnection con = null;
                    try
                    {
                        con = OpenDB() as SQLiteConnection;
                        if (con == null)
                            return;
                        SQLiteDataAdapter adapter = new SQLiteDataAdapter(CommandString, con);
                        adapter.Fill(ds);

                        con.Close();
                        con.Dispose();
                        con = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        if (con != null)
                        {
                            con.Close();
                            con.Dispose();
                            con = null;
                        }
                    }
                    finally
                    {
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The WHERE clause and LIMIT 0 return no rows, so Fill only brings back the column layout.
        /// If the table does not exist the query throws and ds stays empty.
        /// </summary>
        private void SQL_GetTableColumns(string Table)
        {
            SQL_GetDataSet("SELECT * FROM " + Table + " WHERE id=9999999 LIMIT 0;");
        }
        /// <summary>
        /// Conditions is inserted verbatim after WHERE, so it must not be empty.
        /// </summary>
        private void GetDataSet(string Table, string Conditions)
        {
            SQL_GetDataSet("SELECT * FROM " + Table + " WHERE " + Conditions + ";");
        }

        private void GetCounterDataSet(int CopierNo)
        {
            GetCounterDataSet(CopierNo, CounterTypes.All);
        }

        /// <summary>
        /// Loads the row for one copier and counter type into ds. For example copier 2 and Day give
        /// the conditions cnt_type='day' AND date='&lt;today&gt;' AND copier=2.
        /// </summary>
        private void GetCounterDataSet(int CopierNo, CounterTypes CounterType)
        {
            Check_n_Create_Table(cntTable);            
            string conds = GetCounterTypeConditions(CounterType);
            AddCondition(ref conds, COPIER + "=" + CopierNo.ToString(), "AND");                       
            GetDataSet(cntTable, conds);
        }
        
        /// <summary>
        /// Appends newCondition with Operator between the two. When Conditions is blank,
        /// newCondition becomes the whole string without the operator.
        /// </summary>
        public void AddCondition(ref string Conditions, string newCondition, string Operator)
        {
            if (Conditions.Trim().Length == 0)
            {
                Conditions = Conditions.Trim() + newCondition;
                return;
            }
            Conditions = Conditions.Trim() + " " + Operator.Trim() + " " + newCondition.Trim();
        }

        /// <summary>
        /// Returns the counters of the first matching row. A missing table, a failed query or no
        /// matching row gives a Counters with every value at 0.
        /// </summary>
        public Counters GetCounter(int CopierNo, CounterTypes CounterType)
        {
            Counters cnt = new Counters();
            GetCounterDataSet(CopierNo, CounterType);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return cnt;
            
            foreach (DataColumn col in ds.Tables[0].Columns)
            {
                uint val = 0;
                try
                {
                    // The direct unbox works only when the stored value is boxed as uint.
                    // Otherwise the string conversion is tried, and a DBNull value, which turns
                    // into an empty string, or non-numeric text leaves val at 0.
                    val = (uint)ds.Tables[0].Rows[0][col.ColumnName];
                }
                catch
                {
                    try
                    {
                        val = Convert.ToUInt32(ds.Tables[0].Rows[0][col.ColumnName].ToString());                            
                    }
                    catch (Exception ex) { }
                }
                    
                // Columns not named here, such as id, copier, date and cnt_type, are read but
                // ignored.
                switch (col.ColumnName)
                {
                    case COPY_A4SW: cnt.Copies.A4_sw = val;  break;
                    case COPY_A3SW: cnt.Copies.A3_sw = val; break;
                    case COPY_A41C: cnt.Copies.A4_1C = val; break;
                    case COPY_A31C: cnt.Copies.A3_1C = val; break;
                    case COPY_A4FC: cnt.Copies.A4_Color = val; break;
                    case COPY_A3FC: cnt.Copies.A3_Color = val; break;

                    case PRINT_A4SW: cnt.Prints.A4_sw = val; break;
                    case PRINT_A3SW: cnt.Prints.A3_sw = val; break;
                    case PRINT_A4FC: cnt.Prints.A4_Color = val; break;
                    case PRINT_A3FC: cnt.Prints.A3_Color = val; break; 
                    
                    case SCAN: cnt.Scans = val; break;
                    case FAX: cnt.Faxes = val; break;
                }                
            }
            return cnt;
        }

        /// <summary>
        /// Selects which counter row a read or write targets. Day rows are matched by today's date
        /// and Week rows by a date in the current Monday-to-Sunday week. Total and Periode rows
        /// have no date condition and keep adding up until ResetCounter clears them.
        /// </summary>
        public enum CounterTypes
        {
            All = 0,
            Total,
            Periode,
            Week,
            Day
        }
        /// <summary>
        /// The lowercase text stored in cnt_type. An int cast to CounterTypes outside the defined
        /// values maps to "NoName".
        /// </summary>
        private string GetCounterTypesString(CounterTypes Type)
        {
            switch (Type)
            {
                case CounterTypes.All: return "all";
                case CounterTypes.Total: return "total";
                case CounterTypes.Periode: return "periode";
                case CounterTypes.Week: return "week";
                case CounterTypes.Day: return "day";
            }
            return "NoName";
        }

        /// <summary>
        /// Adds the same increments to four separate rows of the copier: total, periode, week and
        /// day. All four are tried even if one fails, and the result is false if any of them
        /// failed.
        /// </summary>
        public bool IncCounters(int CopierNo, Counters IncrementCounter)
        {
            bool res = true;           
            res &= IncCounter(CopierNo, IncrementCounter, CounterTypes.Total);
            res &= IncCounter(CopierNo, IncrementCounter, CounterTypes.Periode);
            res &= IncCounter(CopierNo, IncrementCounter, CounterTypes.Week);
            res &= IncCounter(CopierNo, IncrementCounter, CounterTypes.Day);
            return res;
        }
        /// <summary>
        /// Adds cnt to the stored row of this type, reading each stored value as GetCounter does.
        /// For example a stored scan of 10 plus cnt.Scans of 3 writes scan=13. When no row matches,
        /// a new row is inserted holding just the increments.
        /// </summary>
        private bool IncCounter(int CopierNo, Counters cnt, CounterTypes Type)
        {                                  
            GetCounterDataSet(CopierNo, Type);
            if (ds == null)
                SQL_GetTableColumns(cntTable);

            if (ds == null || ds.Tables.Count == 0)
                return false;
            
            List<string> Values = new List<string>();
            
            foreach (DataColumn col in ds.Tables[0].Columns)                                
            {
                uint val = 0;
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    try
                    {
                        val = (uint)row[col.ColumnName];
                    }
                    catch
                    {
                        try
                        {
                            val = Convert.ToUInt32(row[col.ColumnName].ToString());
                        }
                        catch (Exception ex) { }
                    }
                }
                
                switch (col.ColumnName)
                {
                    case COPY_A4SW: Values.Add(COPY_A4SW + "=" + Convert.ToString(val + cnt.Copies.A4_sw)); break;
                    case COPY_A3SW: Values.Add(COPY_A3SW + "=" + Convert.ToString(val + cnt.Copies.A3_sw)); break;
                    case COPY_A41C: Values.Add(COPY_A41C + "=" + Convert.ToString(val + cnt.Copies.A4_1C)); break;
                    case COPY_A31C: Values.Add(COPY_A31C + "=" + Convert.ToString(val + cnt.Copies.A3_1C)); break;
                    case COPY_A4FC: Values.Add(COPY_A4FC + "=" + Convert.ToString(val + cnt.Copies.A4_Color)); break;
                    case COPY_A3FC: Values.Add(COPY_A3FC + "=" + Convert.ToString(val + cnt.Copies.A3_Color)); break;

                    case PRINT_A4SW: Values.Add(PRINT_A4SW + "=" + Convert.ToString(val + cnt.Prints.A4_sw)); break;
                    case PRINT_A3SW: Values.Add(PRINT_A3SW + "=" + Convert.ToString(val + cnt.Prints.A3_sw)); break;
                    case PRINT_A4FC: Values.Add(PRINT_A4FC + "=" + Convert.ToString(val + cnt.Prints.A4_Color)); break;
                    case PRINT_A3FC: Values.Add(PRINT_A3FC + "=" + Convert.ToString(val + cnt.Prints.A3_Color)); break;

                    case SCAN: Values.Add(SCAN + "=" + Convert.ToString(val + cnt.Scans)); break;
                    case FAX: Values.Add(FAX + "=" + Convert.ToString(val + cnt.Faxes)); break;
                }
            }
            // For Day a new date matches no row, so that day's counts start in a fresh row. For
            // Week the new row's date is today, which falls inside the BETWEEN range used for
            // reading.
            int recordsFound = ds.Tables[0].Rows.Count;
            if (recordsFound == 0)
            {
                // A new row needs copier, cnt_type and date so that the conditions of later reads
                // and updates find it.
                Values.Add("copier=" + CopierNo.ToString());
                Values.Add(CNTTYPE + "=" + GetCounterTypesString(Type));
                Values.Add(DATE + "=" + DateTime.Now.ToString("yyyy-MM-dd"));
                return SQL_DoCommand(GetInsertString(cntTable, Values));
            }
            else
            {                
                // The same conditions that selected the row also limit the UPDATE to that copier
                // and counter type.
                string conds = GetCounterTypeConditions(Type);                
                AddCondition(ref conds, COPIER + "=" + CopierNo.ToString(), "AND");
                
                return SQL_DoCommand(GetUpdateString(cntTable, conds, Values));
             }
        }
        /// <summary>
        /// Builds the WHERE text that picks a counter row by type, joined with AND, plus a date
        /// condition for Day and Week. Dates are compared as yyyy-MM-dd text, which sorts the same
        /// way as the dates themselves.
        /// </summary>
        private string GetCounterTypeConditions(CounterTypes type)
        {
            List<string> values = new List<string>();
            values.Add(CNTTYPE + "='" + GetCounterTypesString(type) + "'");

            if (type == CounterTypes.Day)
            {
                values.Add(DATE + "='" + DateTime.Now.ToString("yyyy-MM-dd") + "'");
            }
            if (type == CounterTypes.Week)
            {
                DateTime currentDate = DateTime.Now;
                // Maps DayOfWeek to Monday=1 through Sunday=7. Sunday (0) gives (0+6)%7+1 = 7 and
                // Monday (1) gives 7%7+1 = 1.
                int dayOfWeek = ((int)currentDate.DayOfWeek + 6) % 7 + 1;
                // On a Wednesday dayOfWeek is 3, so the start is today minus 2 days, a Monday, and
                // the stop is today plus 4 days, a Sunday. BETWEEN includes both ends.
                DateTime weekStartDate = DateTime.Now.Subtract(TimeSpan.FromDays(dayOfWeek - 1));
                DateTime weekStopDate = DateTime.Now + TimeSpan.FromDays(7 - dayOfWeek);
                values.Add(DATE + " BETWEEN " 
                    + "'" + weekStartDate.ToString("yyyy-MM-dd") + "'"
                    + " AND "
                    + "'" + weekStopDate.ToString("yyyy-MM-dd") + "'");
            }

            return string.Join(" AND ",values.ToArray());
        }
        /// <summary>
        /// Returns "column=value" for the twelve counter columns and an empty string for any other
        /// column, which the string builders then skip.
        /// </summary>
        private string GetValString(string ColumnName, uint value)
        {
            switch (ColumnName)
            {
                case COPY_A4SW: return COPY_A4SW + "=" + value.ToString();
                case COPY_A3SW: return COPY_A3SW + "=" + value.ToString();
                case COPY_A41C: return COPY_A41C + "=" + value.ToString();
                case COPY_A31C: return COPY_A31C + "=" + value.ToString();
                case COPY_A4FC: return COPY_A4FC + "=" + value.ToString();
                case COPY_A3FC: return COPY_A3FC + "=" + value.ToString();
                case PRINT_A4SW: return PRINT_A4SW + "=" + value.ToString();
                case PRINT_A3SW: return PRINT_A3SW + "=" + value.ToString();
                case PRINT_A4FC: return PRINT_A4FC + "=" + value.ToString();
                case PRINT_A3FC: return PRINT_A3FC + "=" + value.ToString();
                case SCAN: return SCAN + "=" + value.ToString();
                case FAX: return FAX + "=" + value.ToString();
            }
            return "";
        }

        /// <summary>
        /// Sets every counter column of the matching row to 0 through an UPDATE limited by the same
        /// type and copier conditions used to find it. When no row matches, the zeroed counter
        /// values are inserted as a new row instead.
        /// </summary>
        public bool ResetCounter(int CopierNo, CounterTypes Type)
        {
            GetCounterDataSet(CopierNo, Type);

            if (ds == null)
                return false;
            if (ds.Tables.Count == 0)
                return false;

            List<string> Values = new List<string>();

            foreach (DataColumn col in ds.Tables[0].Columns)            
                Values.Add(GetValString(col.ColumnName,0));

            if (ds.Tables[0].Rows.Count == 0)
            {                
                return SQL_DoCommand(GetInsertString(cntTable, Values));
            }
            else
            {                
                string conds = GetCounterTypeConditions(Type);
                AddCondition(ref conds, COPIER + "=" + CopierNo.ToString(), "AND");
                return SQL_DoCommand(GetUpdateString(cntTable, conds, Values));
            }
        }
    }

}
