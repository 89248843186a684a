/*
 * Queries SQL Server directly, over a connection string the caller supplies, for facts about one
 * named database or the server: size, file paths, recovery model and other properties, file group,
 * TDE encryption, data compression and clustering. Each lookup opens its own connection, runs one
 * command through a SqlDataAdapter into a DataSet and reads one fixed cell. Errors are printed to
 * the console and become an empty string, or the negative answer for encryption and compression.
 * QuerySQLBackend runs any query text and writes every result set as padded text columns to
 * result.log, sizing each column with FormatSpace. EnumerateSearchServiceApplications instead
 * looks up the farm service named SPSearch4 and lists its instances.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Search.Administration;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using config;
using Microsoft.Office.Server.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.WebAnalytics.Administration;


namespace SharePointHelpers
{
    public class SharePointDatabaseInspector
    {
        /// <summary>
        /// Prints the instances of the SPSearch4 service in order until it reaches the first
        /// SPSearchServiceInstance that is Online. That instance is printed, the loop stops there,
        /// and its type name is printed again as the help search name; later instances are not
        /// listed. If the lookup yields null, only the heading is printed.
        /// </summary>
        public static void EnumerateSearchServiceApplications()
        {
            try
            {
                Console.WriteLine("\nSPServiceInstance Details. \n");
                SPSearchService searchService = null;

                searchService = SPFarm.Local.Services.GetValue<SPSearchService>("SPSearch4");

                String helpName = String.Empty;
                SPSearchServiceInstance searchServiceInstanceHelpMode = null;

                if (searchService != null)
                {
                    int count = 1;
                    foreach (SPServiceInstance serviceInstance in searchService.Instances)
                    {
                        Console.WriteLine("SPServiceInstance " + count + " : " + serviceInstance.TypeName + "  Status : " + serviceInstance.Status);

                        if (serviceInstance is SPSearchServiceInstance && serviceInstance.Status == SPObjectStatus.Online)
                        {
                            searchServiceInstanceHelpMode = serviceInstance as SPSearchServiceInstance;
                            break;
                        }
                        count++;
                    }
                    if (null != searchServiceInstanceHelpMode)
                    {
                        helpName = searchServiceInstanceHelpMode.TypeName;
                        Console.WriteLine("\nName of Help Search : " + helpName);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("*Exception caught in EnumerateSearchServiceApplications : " + ex.Message);
            }
        }


        /// <summary>
        /// Runs sp_helpdb for the named database. Its first result set has one row describing the
        /// database, and column 1 of that row, db_size, is returned as the text sp_helpdb produces.
        /// A name sp_helpdb cannot find makes the call fail, and the catch turns that into an empty
        /// string.
        /// </summary>
        public static string FindDBSize(string connectionstring, string contentDBname)
        {
            string contentDBsize = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "exec sp_helpdb @dbname";
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);



                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        contentDBsize = ds.Tables[0].Rows[0][1].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting conent DB size using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                contentDBsize = string.Empty;
            }

            return contentDBsize;
        }

        /// <summary>
        /// Matches the logical file name column of sys.master_files against the given string, so a
        /// path comes back only when some file's logical name equals it. When several rows match,
        /// the first row returned is used; when none match, the result is empty.
        /// </summary>
        public static string FindDBPhysicalLocation(string connectionstring, string contentDBname)
        {
            string contentDBLocation = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT physical_name  FROM sys.master_files where name = @dbname";
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);


                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        contentDBLocation = ds.Tables[0].Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB location using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                contentDBLocation = string.Empty;
            }

            return contentDBLocation;
        }

        /// <summary>
        /// Runs sp_helpdb like FindDBSize but reads the second result set, which lists the database
        /// files one row each. The cell taken is column 2 (filename) of the second file row, so it
        /// is the log file only when that file is listed second. With fewer than two file rows the
        /// indexing throws and the catch returns an empty string.
        /// </summary>
        public static string FindLogFilesPhysicalLocation(string connectionstring, string contentDBname)
        {
            string contentDBLocation = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "exec sp_helpdb @dbname";
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        contentDBLocation = ds.Tables[1].Rows[1][2].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB location using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                contentDBLocation = string.Empty;
            }

            return contentDBLocation;
        }

        public static string FindDBProperty(string connectionstring, string contentDBname, string property)
        {
            string propertyValue = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    if (property == "Recovery")
                    {
                        cmd.CommandText = "SELECT DATABASEPROPERTYEX(name, 'Recovery') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "Status")
                    {
                        cmd.CommandText = "SELECT DATABASEPROPERTYEX(name, 'Status') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "UserAccess")
                    {
                        cmd.CommandText = "SELECT DATABASEPROPERTYEX(name, 'UserAccess') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "Version")
                    {
                        cmd.CommandText = "select @@VERSION";
                    }

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        propertyValue = ds.Tables[0].Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting conent DB size property using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                propertyValue = string.Empty;
            }

            return propertyValue;
        }

        /// <summary>
        /// Supports only IsClustered, read with SERVERPROPERTY and returned as text, "1" for a
        /// clustered instance and "0" otherwise. Any other property string leaves the command empty
        /// and ends in an empty string through the catch.
        /// </summary>
        public static string FindServerProperty(string connectionstring, string contentDBname, string property)
        {
            string serverProperty = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;

                    if (property == "IsClustered")
                    {
                        cmd.CommandText = "SELECT SERVERPROPERTY('IsClustered')";
                    }

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        serverProperty = ds.Tables[0].Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB size using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                serverProperty = string.Empty;
            }

            return serverProperty;
        }

        /// <summary>
        /// Switches the connection to the named database with USE, then joins that database's files
        /// to their file groups and returns the first row's group name. There is no ORDER BY, so
        /// SQL Server decides which group comes first.
        /// </summary>
        public static string FindContentDBFileGroup(string connectionstring, string contentDBname)
        {
            string fileGroupName = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // USE cannot take a parameter, so the name is bracket-quoted with each ]
                    // doubled: a]b becomes [a]]b].
                    string sqlinput = "[";
                    sqlinput += (contentDBname ?? string.Empty).Replace("]", "]]");
                    sqlinput += "]";
                    cmd.CommandText = "use " + sqlinput;
                    cmd.CommandText += " SELECT fg.name AS [File_Group_Name] FROM sys.database_files sdf INNER JOIN sys.filegroups fg ON sdf.data_space_id=fg.data_space_id";


                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        fileGroupName = ds.Tables[0].Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB filegroup using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                fileGroupName = string.Empty;
            }

            return fileGroupName;
        }

        /// <summary>
        /// Looks for a TDE key row of the named database with encryption_state above 1, and reports
        /// Encrypted only when that state is 3. Other states above 1 report Not Encrypted.
        /// </summary>
        public static string IsDatabaseEncrypted(string connectionstring, string contentDBname)
        {
            int state = 0;
            string encrypted = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT encryption_state FROM sys.dm_database_encryption_keys WHERE database_id = (SELECT DB_ID(@dbname)) AND encryption_state > 1";
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);


                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        // encryption_state is an int column, so the direct cast holds.
                        state = (int)ds.Tables[0].Rows[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting encryption state for content DB using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                encrypted = string.Empty;
            }

            // The answer is computed after the try, so a failed query leaves state at 0 and
            // reports Not Encrypted rather than an empty string.
            encrypted = (state == 3) ? "Encrypted" : "Not Encrypted";
            return encrypted;
        }

        /// <summary>
        /// Counts the partitions in the named database that use any data compression, after
        /// switching to it with the same bracket quoting as FindContentDBFileGroup. One compressed
        /// partition is enough for Compressed. A failure leaves the count at 0 and reports Not
        /// Compressed.
        /// </summary>
        public static string IsDatabaseCompressed(string connectionstring, string contentDBname)
        {
            int state = 0;
            string compressed = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;

                    string sqlinput = "[";
                    sqlinput += (contentDBname ?? string.Empty).Replace("]", "]]");
                    sqlinput += "]";

                    cmd.CommandText = "use " + sqlinput;
                    cmd.CommandText += " SELECT COUNT(*) FROM sys.partitions WHERE data_compression > 0";

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        // COUNT(*) returns int, so the cast holds.
                        state = (int)ds.Tables[0].Rows[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting encryption state for content DB using ConnectionString   " + connectionstring + " Message : " + ex.Message);
                compressed = string.Empty;
            }

            compressed = state > 0 ? "Compressed" : "Not Compressed";

            return compressed;
        }




        /// <summary>
        /// Returns the length of the longest text form of one column over all rows, or 0 when there
        /// are no rows; DBNull counts as length 0. QuerySQLBackend uses this as the print width of
        /// that column.
        /// </summary>
        public static int FormatSpace(DataRowCollection rows, int col)
        {
            int width = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                string s = rows[i][col].ToString();
                if (width < s.Length)
                {
                    width = s.Length;
                }
            }
            return width;
        }
        /// <summary>
        /// Runs the given query text unchanged and writes it, a blank line and then each result set
        /// as a text table to result.log in the working directory, replacing any earlier file. An
        /// empty query string prints a message and creates no file.
        /// </summary>
        public static void QuerySQLBackend(string query, string connectionstring)
        {
            if (query != "")
            {
                TextWriter logWriter = new StreamWriter("result.log");

                try
                {
                    using (SqlConnection conn = new SqlConnection(connectionstring))
                    {
                        conn.Open();
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.CommandText = query;

                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        DataSet ds = new DataSet();
                        da.Fill(ds);

                        logWriter.WriteLine(query);
                        logWriter.WriteLine("");
                        // header stays 0, so column captions are written once per result set, just
                        // before its first row. A result set with no rows writes neither captions
                        // nor values, only its two line breaks.
                        int header = 0;
                        for (int i = 0; i < ds.Tables.Count; i++)
                        {
                            for (int j = 0; j < ds.Tables[i].Rows.Count; j++)
                            {
                                if (header == j)
                                {
                                    for (int k = 0; k < ds.Tables[i].Columns.Count; k++)
                                    {

                                        string s = ds.Tables[i].Columns[k].Caption;
                                        int spacelen = FormatSpace(ds.Tables[i].Rows, k);
                                        // Each column is as wide as its widest value plus three
                                        // spaces. When the caption is longer, the caption and the
                                        // values get a leading space and are padded to caption
                                        // length plus three. Example: caption name (4) over values
                                        // no longer than ab (2) prints " name   " and " ab     ",
                                        // both eight characters.
                                        if (spacelen >= s.Length)
                                        {
                                            logWriter.Write(s.PadRight(spacelen + 3));
                                        }
                                        else
                                        {
                                            logWriter.Write(" " + s.PadRight(s.Length + 3));
                                        }

                                    }
                                }
                                // Ends the previous line, either the captions or the prior row,
                                // before this row's values are written.
                                logWriter.WriteLine("");
                                for (int k = 0; k < ds.Tables[i].Columns.Count; k++)
                                {
                                    string s = ds.Tables[i].Columns[k].Caption;
                                    string val = ds.Tables[i].Rows[j][k].ToString();
                                    int spacelen = FormatSpace(ds.Tables[i].Rows, k);
                                    if (spacelen >= s.Length)
                                    {
                                        logWriter.Write(val.PadRight(spacelen + 3));
                                    }
                                    else
                                    {
                                        logWriter.Write(" " + val.PadRight(s.Length + 3));
                                    }


                                }
                            }
                            // Ends the last row and leaves a blank line before the next result
                            // set.
                            logWriter.WriteLine("");
                            logWriter.WriteLine("");
                        }
                        Console.WriteLine("\nQuery output written in result.log file");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(" Exception in query execution. Message : " + ex.Message);
                    logWriter.WriteLine("  Exception in query execution. Message : " + ex.Message);
                    logWriter.Close();

                }
                logWriter.Close();
            }
            else
                Console.WriteLine("Query is Empty");
        }


    }
}
