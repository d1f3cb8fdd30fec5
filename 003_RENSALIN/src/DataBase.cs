/*
 * Connects to either a SQLite file or a SQL Server database, chosen by a type name, and builds
 * connection strings from the server, database and credentials given to a constructor. Each
 * operation opens its own connection, runs one command and closes it again, so calls share no
 * connection. CheckDatabase tests that a connection opens, and creates the SQLite file first if it
 * is missing. CheckTable reads a table's columns and then creates the table or adds missing
 * columns through SQL_DoCommand, while SQL_GetData reads query results into a DataTable. Static
 * helpers build INSERT, UPDATE and WHERE text from "name=value" strings, and most failures come
 * back as false or null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

using System.Data.SQLite;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Data;

namespace RENSALIN
{
    /// <summary>
    /// Holds no connection between calls, so disposal has nothing to release and only sets a flag.
    /// </summary>
    public class DataBase : IDisposable
    {
        #region Variables/Properties

        /// <summary>
        /// Set once during construction and read by every switch below, so the backend cannot
        /// change for the lifetime of the object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DataBaseType _dbType;
        public DataBaseType dbType
        {
            get { return _dbType; }
        }

        /// <summary>
        /// For SQLite this is the path of the database file, used both for File.Exists and as the
        /// data source; for SQL Server it is the server name.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _server = "";
        public string Server
        {
            get { return _server; }
        }

        /// <summary>
        /// Only used as the Initial Catalog of the SQL Server connection string; the SQLite branch
        /// ignores it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _database = "";
        public string Database
        {
            get { return _database; }
        }

        /// <summary>
        /// The user name and the password are only placed into the SQL Server connection string.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _username = "";
        public string UserName
        {
            get { return _username; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _password = "";
        public string PassWord
        {
            get { return _password; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// MSSQL and MSSQL2008 take the same branch in every switch of this class.
        /// </summary>
        public enum DataBaseType
        {
            SQLite,
            MySQL,
            MSSQL,
            MSSQL2008,
            PostGreSQL
        }

        /// <summary>
        /// Matches the name after lowercasing and trimming, so " SQLite " selects SQLite. An
        /// unknown name shows a message box and construction continues with the MySQL default from
        /// the local variable.
        /// </summary>
        public DataBase(string databasetype, string server, string database, string username, string password)
        {
            DataBaseType dbType = DataBaseType.MySQL;
            try
            {
                switch (databasetype.ToLower().Trim())
                {
                    case "mssql":
                        dbType = DataBaseType.MSSQL;
                        break;
                    case "mssql2008":
                        dbType = DataBaseType.MSSQL2008;
                        break;
                    case "mysql":
                        dbType = DataBaseType.MySQL;
                        break;
                    case "postgresql":
                        dbType = DataBaseType.PostGreSQL;
                        break;
                    case "sqlite":
                        dbType = DataBaseType.SQLite;
                        break;
                    default:
                        // After the box is closed the constructor does not throw, so the object is
                        // still built with the fallback type.
                        MsgBox.Show("Fehler", MessageBoxButtons.OK, "Falscher Datenbanktyp in der Konfiguration angegeben!", "Erlaubte Typen: MSSQL, MYSQL, SQLITE, POSTGRESQL");
                        break;
                }
            }
            catch { }
            ConstructorCommon(dbType, server, database, username, password);
        }
        public DataBase(DataBaseType databasetype, string server, string database, string username, string password)
        {
            ConstructorCommon(databasetype, server, database, username, password);
        }
        /// <summary>
        /// The fields must be assigned before the check below, because the dbType property reads
        /// _dbType. For SQLite it calls Tools.LoadEmbeddedDLL with "sqlite3.dll" and a ref filename
        /// that is not used afterwards, and any exception from that call is ignored.
        /// </summary>
        private void ConstructorCommon(DataBaseType databasetype, string server, string database, string username, string password)
        {
            _dbType = databasetype;
            _server = server;
            _database = database;
            _username = username;
            _password = password;

            string filename = "";
            // SQLite
            if (dbType == DataBaseType.SQLite)
            {
                try
                {
                    Tools.LoadEmbeddedDLL(ref filename, "sqlite3.dll");
                }
                catch { }
            }
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Only runs if Dispose() was never called, because Dispose suppresses finalization.
        /// </summary>
        ~DataBase()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Sets the flag whether it is called from Dispose or from the finalizer; the empty branch
        /// means nothing else is released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
            }
            disposed = true;
        }

        #endregion

        /// <summary>
        /// Returns true only when a connection for the configured type actually opens. For SQLite a
        /// missing file at _server is created first; if creating it fails, the error is shown and
        /// opening is still attempted. Types without a branch return false.
        /// </summary>
        public bool CheckDatabase()
        {
            switch (_dbType)
            {
                case DataBaseType.SQLite:
                    SQLiteConnection wConnection = null;
                    try
                    {
                        if (!File.Exists(_server))
                        {
                            try
                            {
                                // Creates an empty database file, which is enough for the open
                                // below to succeed on a new installation.
                                SQLiteConnection.CreateFile(_server);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }
                        wConnection = new SQLiteConnection(GetConnectionString());
                        wConnection.Open();
                        // The finally block still runs after this return, so the test connection
                        // is closed before the caller sees true.
                        return true;
                    }
                    catch { }
                    finally
                    {
                        if (wConnection != null)
                        {
                            wConnection.Close();
                            wConnection.Dispose();
                            wConnection = null;
                        }
                    }
                    break;
                // Both SQL Server variants only test whether the connection opens; no database or
                // table is created here.
                case DataBaseType.MSSQL:
                case DataBaseType.MSSQL2008:
                    SqlConnection wConnection2 = null;
                    try
                    {
                        wConnection2 = new SqlConnection(GetConnectionString());
                        wConnection2.Open();
                        return true;
                    }
                    catch { }
                    finally
                    {
                        if (wConnection2 != null)
                        {
                            wConnection2.Close();
                            wConnection2.Dispose();
                            wConnection2 = null;
                        }
                    }
                    break;
            }
            // Reached when opening threw, since the catch blocks swallow the exception and fall
            // out of the switch.
            return false;
        }
        /// <summary>
        /// Builds the connection string from the stored fields. For example, _server "app.db" gives
        /// "data source=app.db;datetimeformat=ISO8601;version=3", and for SQL Server the server,
        /// catalog, user and password are put into the usual key=value list.
        /// </summary>
        private string GetConnectionString()
        {
            switch (_dbType)
            {
                case DataBaseType.SQLite:
                    // The ISO8601 setting makes System.Data.SQLite read and write DateTime values
                    // as ISO 8601 text.
                    return "data source=" + _server + ";datetimeformat=ISO8601;version=3";
                case DataBaseType.MySQL:
                    break;
                case DataBaseType.PostGreSQL:
                    break;
                case DataBaseType.MSSQL:
                case DataBaseType.MSSQL2008:
                    return "Data Source=" + _server + "; Initial Catalog = " + _database + "; User Id = " + _username + "; Password = " + _password + ";";
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// Each entry in columns has the form "name type [constraints]", for example "id INTEGER
        /// PRIMARY KEY AUTOINCREMENT". If no existing columns can be read, the table is created
        /// from all entries; otherwise each entry whose name is not present is added. Returns true
        /// only if every command it ran succeeded, and also returns true when nothing needed to
        /// change.
        /// </summary>
        public bool CheckTable(string tablename, string[] columns)
        {
            List<string> existingcolumns = new List<string>();
            // LIMIT 0 returns no rows, but the reader still exposes the column names and declared
            // types. A missing table makes ExecuteReader throw, and the list then stays empty.
            string commandstring = "SELECT * from '" + tablename + "' WHERE id=99999999 LIMIT 0;";
            switch (_dbType)
            {
                case DataBaseType.SQLite:
                    SQLiteConnection conn = null;
                    SQLiteCommand cmd = null;
                    SQLiteDataReader rdr = null;
                    try
                    {
                        conn = new SQLiteConnection(GetConnectionString());
                        conn.Open();
                        cmd = new SQLiteCommand(conn);
                        cmd.CommandText = commandstring;
                        rdr = cmd.ExecuteReader();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            // Stored as "name declaredtype", for example "id INTEGER", and split
                            // on the space again further down.
                            existingcolumns.Add(rdr.GetName(i) + " " + rdr.GetDataTypeName(i));
                        }
                    }
                    catch { }
                    finally
                    {
                        if (rdr != null)
                        {
                            rdr.Close();
                            rdr.Dispose();
                        }
                        if (cmd != null) { cmd.Dispose(); }
                        if (conn != null)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                    break;
                // Only SQLite reads the existing columns, so for other types the list stays empty
                // and the CREATE path is taken.
                default:
                    break;
            }
            string[] returncolumns = existingcolumns.ToArray();
            existingcolumns.Clear();
            existingcolumns = null;
            bool ergebnis = true;
            if (returncolumns.Length == 0)
            {
                // With columns {"id INTEGER PRIMARY KEY AUTOINCREMENT", "name TEXT"}, this runs
                // CREATE TABLE 't' (id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT); with the full
                // constraints.
                ergebnis &= SQL_DoCommand("CREATE TABLE '" + tablename + "' (" + string.Join(",", columns) + ");");
            }
            else
            {
                foreach (string newcolumn in columns)
                {
                    // Empty entries are skipped when adding columns to an existing table.
                    if (newcolumn.Length != 0)
                    {
                        bool exists = false;
                        foreach (string oldcolumn in returncolumns)
                        {
                            // Columns match by name only, compared case-sensitively, so "Name" and
                            // "name" count as different columns.
                            string wOldcolumn = oldcolumn.Split(' ')[0];
                            if (wOldcolumn.Equals(newcolumn.Split(' ')[0]))
                            {
                                exists = true;
                                string wOldTyp = oldcolumn.Split(' ')[1].ToLower();
                                string wNewTyp = newcolumn.Split(new char[] { ' ' }, 2)[1].ToLower();
                                if (wOldTyp.Equals(wNewTyp) || newcolumn.ToLower().Contains("autoincrement") || newcolumn.ToLower().Contains("primary key"))
                                { }
                                break;
                            }
                        }
                        if (!exists)
                        {
                            // Only the first word after the name is used as the type, so "age
                            // INTEGER DEFAULT 0" becomes ALTER TABLE 't' ADD COLUMN 'age' INTEGER;
                            // and the constraints are dropped.
                            ergebnis &= SQL_DoCommand("ALTER TABLE '" + tablename + "' ADD COLUMN '" + newcolumn.Split(' ')[0] + "' " + newcolumn.Split(' ')[1] + ";");
                        }
                    }
                }
            }
            // The &= operator always evaluates its right side, so later columns are still added
            // after an earlier ALTER has failed, and the result stays false.
            return ergebnis;
        }
        /// <summary>
        /// Runs one statement on a fresh connection with ExecuteNonQuery and returns true if no
        /// exception occurred. The count of affected rows is discarded, so an UPDATE that matches
        /// no rows still returns true. Errors are written to the console and return false.
        /// </summary>
        public bool SQL_DoCommand(string CommandString)
        {
            switch (_dbType)
            {
                case DataBaseType.SQLite:
                    SQLiteConnection conn = null;
                    SQLiteCommand cmd = null;
                    try
                    {
                        conn = new SQLiteConnection(GetConnectionString());
                        conn.Open();
                        cmd = new SQLiteCommand(conn);
                        cmd.CommandText = CommandString;
                        cmd.ExecuteNonQuery();
                        // The finally block disposes the command and the connection even on this
                        // successful return.
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        Console.Write(ex.Message);
                    }
                    finally
                    {
                        if (cmd != null) { cmd.Dispose(); }
                        if (conn != null)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                    break;
                case DataBaseType.MSSQL:
                case DataBaseType.MSSQL2008:
                    SqlConnection conn2 = null;
                    SqlCommand cmd2 = null;
                    try
                    {
                        conn2 = new SqlConnection(GetConnectionString());
                        conn2.Open();
                        cmd2 = new SqlCommand(CommandString, conn2);
                        cmd2.ExecuteNonQuery();
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        Console.Write(ex.Message);
                    }
                    finally
                    {
                        if (cmd2 != null) { cmd2.Dispose(); }
                        if (conn2 != null)
                        {
                            conn2.Close();
                            conn2.Dispose();
                        }
                    }
                    break;
                case DataBaseType.PostGreSQL:
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// The same as the overload below with no parameters.
        /// </summary>
        public DataTable SQL_GetData(string CommandString)
        {
            return SQL_GetData(CommandString, null);
        }
        /// <summary>
        /// Wie SQL_GetData, die Werte der Platzhalter (z.B. "@copier") als Parameter
        /// </summary>
        public DataTable SQL_GetData(string CommandString, Dictionary<string, object> Parameters)
        {
            // SQLite builds the DataTable columns from the declared column types, then turns every
            // cell into text and converts it back by that type. SQL Server leaves both schema and
            // values to SqlDataAdapter.
            switch (_dbType)
            {
                case DataBaseType.SQLite:
                    try
                    {
                        SQLiteConnection conn = new SQLiteConnection(GetConnectionString());
                        conn.Open();
                        SQLiteCommand cmd = new SQLiteCommand(conn);
                        cmd.CommandText = CommandString;
                        if (Parameters != null)
                            foreach (KeyValuePair<string, object> p in Parameters) cmd.Parameters.AddWithValue(p.Key, p.Value);
                        SQLiteDataReader rdr = cmd.ExecuteReader();
                        DataTable result = new DataTable();
                        string value;
                        string typ;
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            value = rdr.GetName(i);
                            try
                            {
                                // Drops the size and lowercases the type, so "VARCHAR(50)" becomes
                                // "varchar" and "INT8" becomes "int8". If reading the type throws,
                                // it falls to the text column.
                                typ = rdr.GetDataTypeName(i).Split('(')[0].ToLower();
                            }
                            catch
                            {
                                typ = "";
                            }
                            switch (typ)
                            {
                                case "double":
                                    result.Columns.Add(value, typeof(double));
                                    break;
                                case "integer":
                                case "int":
                                case "int2":
                                case "int4":
                                case "int8":
                                case "int32":
                                case "int64":
                                    // A column named exactly "id" is typed as string although it
                                    // is an integer, so callers of the SQLite branch read ids as
                                    // text.
                                    if (value == "id") { result.Columns.Add(value, typeof(string)); }
                                    else { result.Columns.Add(value, typeof(long)); }
                                    break;
                                case "float":
                                    result.Columns.Add(value, typeof(float));
                                    break;
                                case "date":
                                case "time":
                                    result.Columns.Add(value, typeof(DateTime));
                                    break;
                                case "varchar":
                                case "string":
                                default:
                                    // ohne bekannten Typ (SUM, CASE ...) als Text, wie die Zeilen ihn schreiben
                                    result.Columns.Add(value, typeof(string));
                                    break;
                            }
                        }
                        // For each row, every cell is read as text and then converted by its
                        // declared type into the column built above.
                        while (rdr.Read())
                        {
                            DataRow row = result.NewRow();
                            string spalte_value = "";
                            string spalte_name = "";
                            string spalte_type = "";
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                try
                                {
                                    spalte_name = rdr.GetName(i);
                                }
                                catch
                                {
                                    spalte_name = "";
                                }
                                try
                                {
                                    spalte_type = rdr.GetDataTypeName(i).Split('(')[0].ToLower();
                                }
                                catch
                                {
                                    spalte_type = "";
                                }
                                try
                                {
                                    // A NULL cell is DBNull, whose ToString is "", so numeric
                                    // cells that are NULL fail to convert and are stored as 0
                                    // below.
                                    spalte_value = rdr[i].ToString();
                                }
                                catch
                                {
                                    spalte_value = "";
                                }
                                try
                                {
                                    // Maps type names to case numbers and is rebuilt for every
                                    // cell. Types not in the table, such as "int64" or "string",
                                    // skip the switch and go to the plain text assignment below,
                                    // which leaves any conversion to the column's own type.
                                    Dictionary<string, int> switchhelper = new Dictionary<string, int>(10); 
                                    switchhelper.Add("float", 0);
                                    switchhelper.Add("integer", 1);
                                    switchhelper.Add("int", 2);
                                    switchhelper.Add("int2", 3);
                                    switchhelper.Add("int4", 4);
                                    switchhelper.Add("int8", 5);
                                    switchhelper.Add("double", 6);
                                    switchhelper.Add("date", 7);
                                    switchhelper.Add("time", 8);
                                    switchhelper.Add("varchar", 9);
                                    
                                    int auswahl;
                                    if (switchhelper.TryGetValue(spalte_type, out auswahl))
                                    {
                                        switch (auswahl)
                                        {
                                            case 0:
                                                try { row[spalte_name] = Convert.ToDouble(spalte_value); }
                                                catch (Exception exx)
                                                {
                                                    Console.WriteLine(exx.Message);
                                                    row[spalte_name] = 0;
                                                }
                                                // The continue moves on to the next column, so the
                                                // text assignment below does not overwrite the
                                                // converted value.
                                                continue;
                                            case 1:
                                            case 2:
                                            case 3:
                                            case 4:
                                            case 5:
                                                // For example, "42" becomes 42L, and an empty string
                                                // from a NULL cell becomes 0.
                                                try { row[spalte_name] = Convert.ToInt64(spalte_value); }
                                                catch
                                                {
                                                    row[spalte_name] = 0;
                                                }
                                                continue;
                                            case 6:
                                                try { row[spalte_name] = Convert.ToDouble(spalte_value); }
                                                catch
                                                {
                                                    row[spalte_name] = 0;
                                                }
                                                continue;
                                            case 7:
                                                try { row[spalte_name] = DateTime.Parse(spalte_value); }
                                                catch { row[spalte_name] = null; }
                                                continue;
                                            case 8:
                                                try { row[spalte_name] = DateTime.Parse(spalte_value); }
                                                catch { row[spalte_name] = null; }
                                                continue;
                                            case 9:
                                                // A varchar column leaves the switch and reaches the
                                                // text assignment below.
                                                break;
                                        }
                                    }
                                    // Also reached for types missing from the lookup table; the
                                    // raw text is stored as it is.
                                    try { row[spalte_name] = spalte_value; }
                                    catch { row[spalte_name] = ""; }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in a cell is logged, and that cell keeps its
                                    // default while the rest of the row is still filled.
                                    Console.WriteLine(ex.Message);
                                }
                            }
                            // The row is added even if some of its cells could not be converted.
                            result.Rows.Add(row);
                        }
                        // The reader, command and connection are closed before the table is
                        // returned.
                        rdr.Close();
                        rdr.Dispose();
                        cmd.Dispose();
                        conn.Close();
                        conn.Dispose();
                        return result;
                    }
                    catch (System.Exception ex)
                    {
                        // The error text goes to the console and the method ends by returning
                        // null.
                        Console.Write(ex.Message);
                    }
                    finally
                    { }
                    break;
                // The column types come from the provider's own mapping, so here an "id" column
                // keeps its numeric type, unlike in the SQLite branch.
                case DataBaseType.MSSQL:
                case DataBaseType.MSSQL2008:
                    SqlConnection conn2 = null;
                    SqlCommand cmd2 = null;
                    try
                    {
                        conn2 = new SqlConnection(GetConnectionString());
                        conn2.Open();
                        cmd2 = new SqlCommand(CommandString, conn2);
                        if (Parameters != null)
                            foreach (KeyValuePair<string, object> p in Parameters) cmd2.Parameters.AddWithValue(p.Key, p.Value);
                        DataTable result = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(cmd2);
                        adapter.Fill(result);
                        return result;
                    }
                    catch (System.Exception ex)
                    {
                        Console.Write(ex.Message);
                    }
                    break;
            }
            return null;
        }
        /// <summary>
        /// Takes the date from one column and the hour, minute and second from another.
        /// Milliseconds and any time part in the date column are dropped. Both cells must hold text
        /// that DateTime.Parse accepts; an empty or DBNull cell makes Parse throw a FormatException
        /// to the caller.
        /// </summary>
        public static DateTime GetDateTime(DataTable table, int rowindex, string datecolumn, string timecolumn)
        {
            DateTime datum = DateTime.Parse(table.Rows[rowindex][datecolumn].ToString());
            DateTime uhrzeit = DateTime.Parse(table.Rows[rowindex][timecolumn].ToString());
            return new DateTime(datum.Year, datum.Month, datum.Day, uhrzeit.Hour, uhrzeit.Minute, uhrzeit.Second);
        }
        /// <summary>
        /// Each value has the form "column=literal" and is split at the first '=', so the literal
        /// may itself contain '='; entries without '=' are skipped. Literals are copied as given
        /// and must already be quoted, so {"name='abc'", "age=3"} gives INSERT INTO "t"
        /// ("name","age") VALUES ('abc',3);
        /// </summary>
        public static string GetInsertString(string Table, List<string> Values)
        {
            string Spalten = "";
            string Daten = "";
            foreach (string wert in Values)
            {
                string[] splittedwert = wert.Split(new char[] { '=' }, 2);
                if (splittedwert.Length == 2)
                {
                    if (Spalten.Length > 0) { Spalten += ","; }
                    if (Daten.Length > 0) { Daten += ","; }
                    Spalten += '"' + splittedwert[0] + '"';
                    Daten += splittedwert[1];
                }
            }
            return "INSERT INTO \"" + Table + "\" (" + Spalten + ") VALUES (" + Daten + ");";
        }
        /// <summary>
        /// Values are full "column=literal" assignments joined by ", ". The Trim and the loop
        /// remove the gaps left by empty entries, so {"a=1", "", "b=2"} becomes "a=1, , b=2" and
        /// then "a=1, b=2". Conditions are added as given after WHERE, so they fit the output of
        /// GetConditionsString with withoutWhere set to true.
        /// </summary>
        public static string GetUpdateString(string Table, string Conditions, List<string> Values)
        {
            string updatestring = "";
            updatestring = string.Join(", ", Values.ToArray()).Trim(new char[] { ',', ' ' });
            while (updatestring.Contains(", ,"))
            {
                updatestring = updatestring.Replace(", ,", ",");
            }
            return "UPDATE \"" + Table + "\" SET " + updatestring + " WHERE " + Conditions + ";";
        }
        /// <summary>
        /// Puts " WHERE " in front of the joined conditions.
        /// </summary>
        public static string GetConditionsString(List<string> Conditions)
        {
            return GetConditionsString(Conditions, false);
        }
        /// <summary>
        /// Joins the conditions with AND and starts the text with " WHERE " unless withoutWhere is
        /// set; an empty list gives "". An entry with exactly one '=' keeps its value if it starts
        /// with a quote or parses as an unsigned 32-bit number; otherwise the value is quoted with
        /// inner quotes doubled, so "text=it's" becomes text='it''s' and "n=-1" becomes n='-1'.
        /// Entries with no '=' or with several, such as "a&gt;5", are added as given.
        /// </summary>
        public static string GetConditionsString(List<string> Conditions, bool withoutWhere)
        {
            string wConditions = "";
            if (Conditions.Count > 0)
            {
                foreach (string wert in Conditions)
                {
                    string[] splittedwert = wert.Split('=');
                    if (splittedwert.Length == 2)
                    {
                        if (wConditions.Length > 0) { wConditions += " AND "; }
                        if (splittedwert[1].Trim().StartsWith("'"))
                        {
                            wConditions += wert;
                        }
                        else
                        {
                            try
                            {
                                // The parsed number is thrown away; the call only tests whether
                                // the value is numeric, and an exception sends the value to the
                                // quoting branch.
                                Convert.ToUInt32(splittedwert[1]);
                                wConditions += wert;
                            }
                            catch
                            {
                                wConditions += splittedwert[0] + "='" + splittedwert[1].Replace("'", "''") + "'";
                            }
                        }
                    }
                    else
                    {
                        if (wConditions.Length > 0) { wConditions += " AND "; }
                        wConditions += wert;
                    }
                }
                if (!withoutWhere) { wConditions = " WHERE " + wConditions; }
            }
            return wConditions;
        }
    }
}
