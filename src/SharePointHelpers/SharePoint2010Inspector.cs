/*
 * Reports on a SharePoint farm's service applications and their databases to the console, and
 * checks whether the current Windows account can open each database. GetSPServiceApplications
 * walks every service application of every farm service, prints its type, name and status, and
 * then finds its databases according to its runtime type name. Search applications give their
 * admin and crawl-store databases directly; user profile, web analytics and all other types are
 * read by property name through GetPrivatePropertyValue. Each database found goes to
 * CheckServAppDBAccess, which asks SQL Server over that database's own connection string and
 * returns TRUE, FALSE or an empty string on error, which callers print as FALSE. All methods are
 * static and share no state.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using Microsoft.Office.Server.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.WebAnalytics.Administration;


namespace SharePointHelpers
{
    public class SharePoint2010Inspector
    {
        /// <summary>
        /// Runs HAS_DBACCESS for the named database on the given connection and maps its single
        /// result: "1" becomes TRUE, and any other value becomes FALSE, including 0 and a NULL for
        /// an unknown name, which prints as an empty string. If no row comes back the result stays
        /// empty. Any exception, from opening the connection onward, is written to the console and
        /// the method returns an empty string, so an empty result means the check itself did not
        /// complete.
        /// </summary>
        public static string CheckServAppDBAccess(string connectionstring, string contentDBname)
        {
            string hasDBAccess = string.Empty;
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {


                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;

                    cmd.CommandText = "SELECT HAS_DBACCESS(@dbname)";
                    // A null name is sent as an empty string rather than as null.
                    cmd.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);


                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataSet ds = new DataSet();
                    da.Fill(ds);

                    if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        hasDBAccess = ds.Tables[0].Rows[0][0].ToString();
                        if (hasDBAccess == "1")
                        {
                            hasDBAccess = "TRUE" ;
                        }
                        else
                        {
                            hasDBAccess = "FALSE";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in talking to the database " + contentDBname + " Message : " + ex.Message);
                hasDBAccess = string.Empty;
            }

            return hasDBAccess;
        }


        /// <summary>
        /// Prints only whether Remote BLOB Storage is enabled for the given content database;
        /// nothing here catches exceptions, so a null argument throws to the caller.
        /// </summary>
        public static void GetContentDBDetailsforSP2010(SPContentDatabase contentDB)
        {
            SPRemoteBlobStorageSettings sPRemoteBlobStorageSettings = contentDB.RemoteBlobStorageSettings;
            Console.WriteLine("  Remote Blob Storage Enabled : " + sPRemoteBlobStorageSettings.Enabled);
        }

        /// <summary>
        /// Lists every application proxy of every farm service proxy with one running number across
        /// all of them, so the third proxy overall prints as 3 whichever service owns it. An
        /// exception stops the listing where it happened; lines already printed stay.
        /// </summary>
        public static void GetServiceApplicationProxies()
        {
            try
            {
                SPServiceProxyCollection svcProxyCollection = SPFarm.Local.ServiceProxies;
                Console.WriteLine("Service Application Proxy details  \n");
                int appproxycount = 1;
                foreach (SPServiceProxy svcProxy in svcProxyCollection)
                {

                    SPServiceApplicationProxyCollection appProxyCollection = svcProxy.ApplicationProxies;
                    foreach (SPServiceApplicationProxy spAppProxy in appProxyCollection)
                    {
                        Console.WriteLine("     Service Application Proxy " + appproxycount + " : " + spAppProxy.Name + "  Status : " + spAppProxy.Status.ToString());
                        appproxycount++;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("*Exception caught in GetServiceApplicationProxies : " + ex.Message);
            }
        }
        /// <summary>
        /// Reads a property by name from the instance's runtime type, including non-public instance
        /// properties, which is how service-application databases are reached here. Every failure
        /// returns null: a null instance, no such property (the null PropertyInfo throws inside the
        /// try), an ambiguous match, or a getter that throws.
        /// </summary>
        public static object GetPrivatePropertyValue(object instance, string name)
        {
            try
            {
                Type type = instance.GetType();
                PropertyInfo pi = type.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                return pi.GetValue(instance, null);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Prints one database of a service application, found through the named property, with its
        /// status and the current account's access. A null lookup result prints nothing, and an
        /// empty access answer prints FALSE. The cast sits outside the reflection helper's try, so
        /// a property value that is not an SPDatabase throws to the caller.
        /// </summary>
        public static void PrintServiceAppAndDB(SPServiceApplication serviceApp, string dbNameLookup)
        {
            SPDatabase spDB = (SPDatabase)GetPrivatePropertyValue(serviceApp, dbNameLookup);
            if (null != spDB)
            {
                Console.WriteLine("         Database                 : " + spDB.Name + "  Status : " + spDB.Status);
                string hasAccess = CheckServAppDBAccess(spDB.DatabaseConnectionString, spDB.Name);
                if (hasAccess != string.Empty)
                {
                    Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + hasAccess);
                }
                else
                {
                    Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + "FALSE");
                }

            }
        }
        /// <summary>
        /// Numbers service applications with one counter across all farm services, and for each one
        /// chooses how to find its databases by exact full type name.
        /// </summary>
        public static void GetSPServiceApplications()
        {
            try
            {
                List<SPDatabase> listOfSPDB;
                SPServiceCollection serviceCollection = SPFarm.Local.Services;

                Console.WriteLine("Service Application details");
                int count = 1;
                string hasAccess = string.Empty;

                foreach (SPService service in serviceCollection)
                {

                    foreach (SPServiceApplication serviceApp in service.Applications)
                    {
                        // From 10 on, the space before the colon is dropped so the columns stay
                        // aligned: 9 prints "9 : " and 10 prints "10: ", both four characters
                        // wide.
                        if (count > 9)
                        {
                            Console.WriteLine("\n     " + count + ": Service Application Type : " + serviceApp.GetType().ToString());
                        }
                        else
                        {
                            Console.WriteLine("\n     " + count + " : Service Application Type : " + serviceApp.GetType().ToString());
                        }
                        Console.WriteLine("         Service Application Name : " + serviceApp.Name + "  Status : " + serviceApp.Status.ToString());

                        switch (serviceApp.GetType().ToString())
                        {
                            // User profile applications have three databases, each read through
                            // its own property name.
                            case "Microsoft.Office.Server.Administration.UserProfileApplication":
                                {
                                    PrintServiceAppAndDB(serviceApp, "SocialDatabase");
                                    PrintServiceAppAndDB(serviceApp, "ProfileDatabase");
                                    PrintServiceAppAndDB(serviceApp, "SynchronizationDatabase");
                                }
                                break;
                            case "Microsoft.Office.Server.WebAnalytics.Administration.WebAnalyticsServiceApplication":
                                {
                                    // The Databases property is cast to List<SPDatabase>; a null
                                    // result makes the foreach throw, and the outer catch then
                                    // reports it and ends the whole listing.
                                    listOfSPDB = (List<SPDatabase>)GetPrivatePropertyValue(serviceApp, "Databases");

                                    foreach (SPDatabase spDB in listOfSPDB)
                                    {
                                        if (null != spDB)
                                        {
                                            Console.WriteLine("         Database                 : " + spDB.Name + "  Status : " + spDB.Status);
                                            hasAccess = CheckServAppDBAccess(spDB.DatabaseConnectionString, spDB.Name);
                                            if (hasAccess != string.Empty)
                                            {
                                                Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + hasAccess);
                                            }
                                            else
                                            {
                                                Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + "FALSE");
                                            }

                                        }
                                    }
                                }
                                break;
                            case "Microsoft.Office.Server.Search.Administration.SearchServiceApplication":
                                {
                                    SearchServiceApplication searchService = serviceApp as SearchServiceApplication;
                                    // Collects the admin database and then each crawl store's
                                    // database into one list, skipping nulls, so they print in
                                    // that order.
                                    listOfSPDB = new List<SPDatabase>();

                                    SPDatabase spDB = searchService.SearchAdminDatabase;
                                    if (null != spDB)
                                    {
                                        listOfSPDB.Add(spDB);
                                    }

                                    foreach (CrawlStore crawlStore in searchService.CrawlStores)
                                    {
                                        if (null != crawlStore.Database)
                                        {
                                            listOfSPDB.Add(crawlStore.Database);
                                        }
                                    }

                                    foreach (SPDatabase spDB1 in listOfSPDB)
                                    {
                                        if (null != spDB1)
                                        {
                                            Console.WriteLine("         Database                 : " + spDB1.Name + "  Status : " + spDB1.Status);
                                            hasAccess = CheckServAppDBAccess(spDB1.DatabaseConnectionString, spDB1.Name);
                                            if (hasAccess != string.Empty)
                                            {
                                                Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + hasAccess);
                                            }
                                            else
                                            {
                                                Console.WriteLine("         Account " + Environment.UserDomainName + @"\" + Environment.UserName + " has access : " + "FALSE");
                                            }

                                        }
                                    }


                                }
                                break;
                            // Other service applications are probed for a property named Database;
                            // those without one print only their name and status.
                            default:
                                {
                                    PrintServiceAppAndDB(serviceApp, "Database");
                                }
                                break;

                        }
                        count++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole listing; output already written stays on the
                // console.
                Console.WriteLine("*Exception caught in GetSPServiceApplications : " + ex.Message);
            }
        }
    }
}
