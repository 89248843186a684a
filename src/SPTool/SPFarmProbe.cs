/*
 * Command-line probe that reports on the local SharePoint farm to the console. Main turns flags
 * into static switches, then runs each selected report. The farm report walks web applications,
 * then content databases, then site collections, webs, lists and list items, with each level
 * calling the next. Every level has its own try/catch, so a failure prints a message and the walk
 * goes on with the next sibling. Static counters number the output and are reset by the level
 * above, and switches such as isGranular and isListItem must be set before the walk because the
 * deeper levels read them.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.SharePoint.Search.Administration;
using Microsoft.Office.Server.Search;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Win32;
using System.Net;
using System.Web;
using SharePointHelpers;

namespace SPTool
{
    class SPFarmProbe
    {
        private string version = SPFarm.Local.BuildVersion.Major.ToString();
        /// <summary>
        /// Option switches set by Main during one pass over args. Each stays false unless its flag
        /// appears, and the report methods read them directly during the walk.
        /// </summary>
        static bool isWebApplicationFlag = false;
        static bool isUserFlag = false;
        static bool isFarmFlag = false;
        /// <summary>
        /// Besides starting a farm report in Main, this switch gates the per-list details in
        /// GetListsDetails.
        /// </summary>
        static bool isGranular = false;
        /// <summary>
        /// Turns on folder and item traversal in GetListsItemDetails, and stops GetSiteDetails from
        /// adding its own blank line after the list summary.
        /// </summary>
        static bool isListItem = false;
        /// <summary>
        /// Read twice: GetActiveWebServers lists each server's online services when it is set, and
        /// Main adds the search service report.
        /// </summary>
        static bool isServices = false;
        static bool isServApp = false;
        /// <summary>
        /// Also set when there are no arguments, because help has already been printed then; this
        /// stops the later check from printing help a second time.
        /// </summary>
        static bool wasAnyArgMatched = false;
        static bool isAllFarmAdmins = false;
        static bool isHelp = false;
        /// <summary>
        /// Stays empty unless -user gives a value. It is also passed by -farmadmins, where
        /// IsFarmAdmin ignores it.
        /// </summary>
        static string domainUserName = "";
        /// <summary>
        /// An empty value means the whole farm is reported; otherwise GetFarmDetails looks up only
        /// this URL.
        /// </summary>
        static string webAppURL = "";
        /// <summary>
        /// Numbering counters. sc_count is reset after each content database and subsite_count for
        /// each site collection. webapp_count is never reset, so web application numbers run across
        /// the whole farm.
        /// </summary>
        static int sc_count = 0;
        static int subsite_count = 0;
        static int webapp_count = 0;
        static bool issql = false;
        static string query = "";
        /// <summary>
        /// The SQL version is printed and classified only once, from the first content database
        /// whose version query returns text. isGreaterThan2005 then decides for every later
        /// database whether encryption and compression are queried.
        /// </summary>
        static bool isSQLVersionFetched = false;
        static string sqlVersion = string.Empty;
        static bool isGreaterThan2005 = false;
        
        /// <summary>
        /// Prints the build version, then one block for each instance of the content web service:
        /// server name, status, whether Central Administration is online there, and, with
        /// -services, its online services. Main calls it before the farm, web application and
        /// services reports.
        /// </summary>
        public static void GetActiveWebServers()
        {
            SPFarm frm = SPFarm.Local;
            if (frm != null)
            {
                Console.WriteLine("Environment Status " + Environment.NewLine);

                Console.WriteLine("SharePoint Version and Patch Level : " + frm.BuildVersion + Environment.NewLine);
                Console.WriteLine("Servers in the farm " + Environment.NewLine);
                // Servers come from the content web service's instances, so a server without that
                // service is not listed.
                foreach (SPWebServiceInstance svc in SPWebService.ContentService.Instances)
                {
                    Console.WriteLine("Server <" + svc.Server.Name + "> Status : " + svc.Status);
                    if (IsServerRunningCA(svc.Server.ServiceInstances))
                    {
                        Console.WriteLine("Central Administration service is running on server : " + svc.Server.Name + "\n");
                    }
                    if (isServices)
                    {
                        Console.WriteLine("Services running on server: " + svc.Server.Name + "\n");
                        foreach (SPServiceInstance service in svc.Server.ServiceInstances)
                        {
                            // Status is compared as text, so only instances whose status renders
                            // as "Online" are listed.
                            if (Convert.ToString(service.Status) == "Online")
                            {
                                Console.WriteLine(service.TypeName);
                            }
                            

                        }
                        Console.WriteLine("");
                    }
                }
                Console.WriteLine("User Context : " + Environment.UserDomainName + "\\" + Environment.UserName);
                Console.WriteLine("Is Current user Administrator of server farm : " + SPFarm.Local.CurrentUserIsAdministrator());

            }
            else
            {
                Console.WriteLine("SPFarm.Local returned null" + Environment.NewLine);
            }


        }

        /// <summary>
        /// Returns true as soon as one instance is both online and of type name "Central
        /// Administration", and stops looking. An empty collection, or one with only stopped
        /// instances, gives false.
        /// </summary>
        public static bool IsServerRunningCA(SPServiceInstanceCollection coll)
        {
            bool isInstanceRunningCA = false;
            foreach (SPServiceInstance svc1 in coll)
            {
                if ((Convert.ToString(svc1.Status) == "Online") && (svc1.TypeName == "Central Administration"))
                {
                    isInstanceRunningCA = true;
                    break;
                }
            }
            return isInstanceRunningCA;
        }

        /// <summary>
        /// Increments the farm-wide web application counter and prints the name, Default zone
        /// authentication mode, application pool account and database count. It then hands each
        /// content database to GetContentDatabaseDetails with a 1-based index. A failure outside
        /// the inner try skips the rest of this web application, and the caller goes on to the
        /// next.
        /// </summary>
        public static void GetWebApplicationDetails(SPWebApplication webApp)
        {
            try
            {
                webapp_count++;
                Console.WriteLine("_______________________________________________________________________________________________________\n");
                Console.WriteLine(webapp_count+".Web Application : " + webApp.DisplayName);

                // Reading the Default zone settings is isolated, so a failure here only drops the
                // authentication line.
                try
                {
                    SPIisSettings wa = webApp.IisSettings[SPUrlZone.Default];
                    Console.WriteLine("  Authentication Mode : "+wa.AuthenticationMode);

                }
                catch (Exception ex)
                {
                    Console.WriteLine("*Exception occured in getting Authentication Mode " + ex.Message);
                }

                 Console.WriteLine("  Application Pool Username : " + webApp.ApplicationPool.Username);

                SPContentDatabaseCollection coll = webApp.ContentDatabases;
                Console.WriteLine("  Number of Content Databases in Web Application : " + coll.Count);
                // Local to each web application, so database numbering restarts at 1 for every web
                // application.
                int c_count = 1;
                foreach (SPContentDatabase cont in coll)
                {
                    Console.WriteLine("");
                    GetContentDatabaseDetails(cont,c_count);
                    c_count++;
                }


            }
            catch (Exception sp)
            {
                Console.WriteLine("  Exception in getting web application details : " + sp.Message);
            }
        }

        /// <summary>
        /// Runs a set of SQL lookups through SharePointDatabaseInspector, each taking this
        /// database's connection string and name, and prints each result. It then prints the site
        /// collection count and calls GetSiteCollectionDetails for every site collection in the
        /// database.
        /// </summary>
        public static void GetContentDatabaseDetails(SPContentDatabase contentDB,int count)  
        {                        
            try
            {
               
                Console.WriteLine(" " + count + ".Content DB Name : " + contentDB.Name);
                Console.WriteLine("  Server\\Instance hosting content DB : " + contentDB.Server.ToString());

                // The version is queried for every database but acted on only until a non-empty
                // result has been handled once.
                string ver = SharePointDatabaseInspector.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Version");
                if ((ver != string.Empty) && (!isSQLVersionFetched))
                {
                    // Newlines and tabs become spaces so that multi-line version text prints on
                    // one line.
                    ver = ver.Replace('\n', ' ');
                    ver = ver.Replace('\t', ' ');
                    Console.WriteLine("  SQL Version : " + ver);                    
                    // Version text that contains "2005" sets false, and later databases then skip
                    // the encryption and compression lines; any other text sets true. If every
                    // result is empty, the flag stays false and the query is retried on each
                    // database.
                    isGreaterThan2005 = (ver.IndexOf("2005") == -1);
                    isSQLVersionFetched = true;
                }                    

                string contentDBSize = SharePointDatabaseInspector.FindDBSize(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Content DB size : " + contentDBSize.TrimStart(' '));

                string filegroup = SharePointDatabaseInspector.FindContentDBFileGroup(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Content DB Filegroup : " + filegroup);

                string filePath = SharePointDatabaseInspector.FindDBPhysicalLocation(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Content DB physical location: " + filePath);

                string logFilePath = SharePointDatabaseInspector.FindLogFilesPhysicalLocation(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Log File physical location: " + logFilePath);
                string recovery = SharePointDatabaseInspector.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Recovery");
                Console.WriteLine("  Content DB Recovery Model : " + recovery);
                string status = SharePointDatabaseInspector.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Status");
                Console.WriteLine("  Content DB Status : " + status);
                string useracc = SharePointDatabaseInspector.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "UserAccess");
                Console.WriteLine("  Content DB User Access : " + useracc);
                string cluster = SharePointDatabaseInspector.FindServerProperty(contentDB.DatabaseConnectionString, contentDB.Name, "IsClustered");
                // Only the exact text "0" is shown as "Not Clustered". Any other result, including
                // an empty one, is shown as "Clustered".
                if (cluster == "0")
                {
                    cluster = "Not Clustered";
                }
                else
                {
                    cluster = "Clustered";
                }
                Console.WriteLine("  Is SQL Instance Clustered : " + cluster);
                // Each of the two queries has its own try, so a failure in one still lets the
                // other and the rest of the database report print.
                if (isGreaterThan2005)
                {
                    try
                    {
                        string isEncrypted = SharePointDatabaseInspector.IsDatabaseEncrypted(contentDB.DatabaseConnectionString, contentDB.Name);
                        Console.WriteLine("  Is Database Encrypted : " + isEncrypted);
                    }
                    catch(Exception enc_err)
                    {
                        Console.WriteLine("Exception in getting encryption status : " + enc_err.Message);
                    }
                    try
                    {
                        string isDbCompressed = SharePointDatabaseInspector.IsDatabaseCompressed(contentDB.DatabaseConnectionString, contentDB.Name);
                        Console.WriteLine("  Is Database Compressed : " + isDbCompressed);
                    }
                    catch (Exception com_err)
                    {
                        Console.WriteLine("Exception in getting encryption status : " + com_err.Message);
                    }
                }
                
                Console.WriteLine("  Number of site collections in content DB : " + contentDB.CurrentSiteCount.ToString());

                // The 2010-specific extra details are skipped when config.FarmVersionChecker
                // reports a 2007 farm.
                if (!config.FarmVersionChecker.IsSP2007())
                {
                    SharePoint2010Inspector.GetContentDBDetailsforSP2010(contentDB);
                }

                SPSiteCollection siteCollCol = contentDB.Sites;
               
                // GetSiteCollectionDetails catches its own exceptions, so the walk reaches the
                // Dispose call below for each site collection.
                foreach (SPSite siteColl in siteCollCol)
                {
                    GetSiteCollectionDetails(siteColl);
                    // Each enumerated site collection opens its own handle, released here.
                    siteColl.Dispose();
                }
                // Resetting here makes the next content database number its site collections from
                // 1 again.
                sc_count = 0;
                
            }
            catch (Exception cont)
            {
                Console.WriteLine("  Exception in getting content db details : " + cont.Message);
            }
        }

        /// <summary>
        /// Prints the URL, the host header flag, the owner, and lock and admin settings read
        /// through SPSiteAdministration. It then reports the root web and every named subsite
        /// through GetSiteDetails. Any failure outside the inner guards drops the rest of this site
        /// collection.
        /// </summary>
        public static void GetSiteCollectionDetails(SPSite siteCollection)
        {
            try
            {
                sc_count++;
                Console.WriteLine("\n  " + sc_count+". Site Collection Url : " + siteCollection.Url);
                Console.WriteLine("     Host Header  : " + siteCollection.HostHeaderIsSiteName);
                // Only UnauthorizedAccessException is handled here. Other errors from reading
                // Owner go to the outer catch and end this site collection's report.
                try
                {
                    Console.WriteLine("     Owner : " + siteCollection.Owner);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.WriteLine("     *UnauthorizedAccessException occured in getting site owner, User " + Environment.UserDomainName + "\\" + Environment.UserName + " might not have access to the site collection." + ex.Message);
                }
                // Opened separately by URL and disposed in the finally, even when one of the
                // property reads throws.
                SPSiteAdministration spa = new SPSiteAdministration(siteCollection.Url);

                try
                {
                    Console.WriteLine("     Primary Admin Name : " + spa.OwnerLoginName);
                    // An empty secondary contact is printed as "Not Set".
                    string secAdminName = (spa.SecondaryContactLoginName.Length > 0 ? spa.SecondaryContactLoginName : "Not Set");
                    Console.WriteLine("     Secondary Admin Name : " + secAdminName);
                    Console.WriteLine("     Read Locked : " + spa.ReadLocked);
                    Console.WriteLine("     Write Locked : " + spa.WriteLocked);
                    Console.WriteLine("     Read Only : " + spa.ReadOnly);
                }
                finally
                {
                    if (spa != null)
                    {
                        spa.Dispose();
                    }
                }
                try
                {
                    // The root web has an empty Name, so GetSiteDetails takes its IsRootWeb
                    // branch: only its list summary prints and it is not numbered as a subsite.
                    GetSiteDetails(siteCollection.RootWeb);
                }
                catch (Exception rw)
                {
                    Console.WriteLine("     *Exception in getting root web site details : "+rw.Message);
                }
                // Subsite numbering starts from 1 for each site collection.
                subsite_count =0;
                SPWebCollection subsitesCollection = siteCollection.AllWebs;
                // AllWebs includes the root web, so one less is the subsite count. For example, 4
                // webs print "There are 3 subsite(s)", and a site with only a root web prints
                // nothing here.
                if ((subsitesCollection.Count - 1) > 0)
                {
                    Console.WriteLine("     There are " + (subsitesCollection.Count - 1) + " subsite(s) under site collection " + siteCollection.Url);
                }

                foreach (SPWeb web1 in subsitesCollection)
                {
                    // Skips the nameless root web, which was already reported above, so its lists
                    // are not printed twice.
                    if (web1.Name.Length > 0)
                    {
                        try
                        {
                          GetSiteDetails(web1);
                        }
                        catch (Exception sw)
                        {
                            Console.WriteLine("     *Exception in getting web site details : " + sw.Message);
                        }
                    }
                    // Every web that AllWebs opens, the root web's copy too, is released here.
                    web1.Dispose();
                }
                subsite_count =0;
                          
         
            }
            catch (Exception sc)
            {
                Console.WriteLine("     *Exception in getting site collection details : " + sc.Message);
            }
        }

        /// <summary>
        /// Takes one of two paths by name length. A named web is numbered as a subsite and gets
        /// URL, master page, author, permission flag, administrators and a deeply indented list
        /// report. A nameless root web gets only a shallow list report.
        /// </summary>
        public static void GetSiteDetails(SPWeb site)
        {
            try
            {             
                int nameLen = 0;
                // If reading Name fails, nameLen stays 0, and the web is then handled like the
                // root: its lists print only when IsRootWeb is true, otherwise nothing prints.
                try
                {    
                    nameLen = site.Name.Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("     *Exception in getting site name length : " + ex.Message);
                }
                if (nameLen > 0)
                {
                    subsite_count++;
                    Console.WriteLine("\n     " +subsite_count+".Sub Site : " + site.Url);                 
                    Console.WriteLine("         Default master page : " + site.MasterUrl);
                    try
                    {
                        Console.WriteLine("         Author : " + site.Author);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("*Exception Occured in Getting Author"+ex.Message);
                    }
                    Console.WriteLine("         Has unique permissions set : " + site.HasUniquePerm);
                    Console.Write("         Site Administrators : ");
                    SPUserCollection userCollection = site.SiteAdministrators;
                    // 1-based position used to put ", " after every name but the last; for
                    // example, three administrators print as "A, B, C".
                    int count = 1;
                    foreach (SPUser user in userCollection)
                    {
                        Console.Write(user.Name);
                        if (count != userCollection.Count)
                        {
                            Console.Write(", ");
                        }                        
                        count++;
                    }
                    Console.WriteLine("");
                    GetListsDetails(site.Lists, true);
                    // With -listitems every printed item already ends with a blank line, so the
                    // extra one is added only without it.
                    if (!isListItem)
                    {
                        Console.WriteLine("");
                    }
                }
                else if(site.IsRootWeb)
                {
                    GetListsDetails(site.Lists, false);
                    if (!isListItem)
                    {
                        Console.WriteLine("");
                    }
                }
            }
            catch (Exception sw)
            {
                Console.WriteLine("         *Exception Occured in Getting Site Details " + sw.Message);
            }
        }

        /// <summary>
        /// Always prints the list count, indented by whether the lists belong to a subsite. Only
        /// with -granular does it print per-list details and hand each list to GetListsItemDetails.
        /// Any exception stops the remaining lists of this web.
        /// </summary>
        public static void GetListsDetails(SPListCollection listCollection, bool subsite)
        {
            try
            {
                string strTab = "";
                // Subsite lists are indented 9 spaces and root web lists 5, to match the
                // surrounding site output.
                if (subsite)
                {
                    strTab = "         ";
                }
                else
                {
                    strTab = "     ";
                }
                Console.WriteLine(strTab + "Lists Count : " + listCollection.Count);
                if (isGranular)
                {
                    int count = 1;
                    foreach (SPList list in listCollection)
                    {
                        Console.WriteLine(strTab + "  " + count + ".List Title : " + list.Title);
                        try
                        {
                            Console.WriteLine(strTab + "     Created by : " + list.Author);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(strTab + "  *Exception Occured in Getting Author" + ex.Message);
                        }
                        string Security = "";
                        // Only the values 1, 2 and 4 have a description; any other value prints an
                        // empty Write Security.
                        if (list.WriteSecurity == 1)
                        {
                             Security = "All users can modify all items";
                        }
                        if (list.WriteSecurity == 2)
                        {
                            Security = "Users can modify only items that they create";
                        }
                        if (list.WriteSecurity == 4)
                        {
                            Security = "Users cannot modify any list item";
                        }
                        Console.WriteLine(strTab + "     Write Security : " + Security);
                        Console.WriteLine(strTab + "     Is List Versioned : " + list.EnableVersioning);
                        Console.WriteLine(strTab + "     Has Unique Role Assignments Set : " + list.HasUniqueRoleAssignments);
                        Console.WriteLine(strTab + "     Effective Base Permissions for current User : " + list.EffectiveBasePermissions);
                        Console.WriteLine(strTab + "     List Items Count : " + list.Items.Count);
                        // Does nothing unless -listitems was given.
                        GetListsItemDetails(list,subsite);
                        // Only empty lists get a separating blank line here; each printed item
                        // adds its own.
                        if (list.Items.Count == 0)
                        {
                            Console.WriteLine("");
                        }
                        count++;
                    }
                }
            }
            catch (Exception spg)
            {
                Console.WriteLine("     *Exception Occured in Getting List Details " + spg.Message);
            }
        }

        /// <summary>
        /// Starts the recursive folder walk at the list's root folder with depth 0 when -listitems
        /// is on. A failure prints a message, and the caller goes on with the next list.
        /// </summary>
        public static void GetListsItemDetails(SPList list,bool subsite)
        {
            if (isListItem)
            {
                try
                {
                    TraverseListFolder(list.RootFolder, 0,subsite);            
                }
                catch (Exception spg)
                {
                    Console.WriteLine("     *Exception Occured in Getting List Item Details " + spg.Message);
                }
            }
        }

        /// <summary>
        /// Depth-first walk of one folder's contents. Folders recurse at depth plus one, and other
        /// items are numbered and printed with their effective permissions. The depth picks the
        /// indent: 11 spaces at depth 0, then 13, 15, 17, 19 and 21 spaces for depths 1 to 5, and
        /// back to 11 for depth 6 or more. Subsite lists add 4 more spaces.
        /// </summary>
        public static void TraverseListFolder(SPFolder folder, int fmtCnt,bool subsite)
        {
            string format ="";
            string pre ="";
            if (subsite)
            {
                pre = "    ";               
            }
            switch (fmtCnt)
            {
                case 1:
                    format = "             ";
                    break;
                case 2:
                    format = "               ";
                    break;
                case 3:
                    format = "                 ";
                    break;
                case 4:
                    format = "                   ";
                    break;
                case 5:
                    format = "                     ";
                    break;
                default:
                    format = "           ";
                    break;

            }
            format = format + pre;
            
            int count = 0;
            // Setting Folder limits GetItems to this folder's direct contents, so subfolders come
            // back as items with a non-null Folder and are handled by recursion, not flattened.
            SPQuery query = new SPQuery();
            query.Folder = folder;
            SPWeb site = null;
            try
            {
                site = folder.ParentWeb;
                // The list is looked up again in the folder's parent web by ParentListId to run
                // the folder-scoped query.
                SPListItemCollection itmcol = site.Lists[folder.ParentListId].GetItems(query);

                for (int i = 0; i < itmcol.Count; i++)
                {
                    var item = itmcol[i];
                    // Folder items recurse and do not advance count, so only non-folder items are
                    // numbered, from 1 again in each folder.
                    if (item.Folder != null)
                    {
                        System.Console.WriteLine(format + "Folder Name : " + item.Folder.Url);
                        TraverseListFolder(item.Folder, fmtCnt + 1, subsite);
                    }
                    else
                    {
                        // When an item has an empty Name, its URL becomes the numbered line.
                        if (item.Name != "")
                        {
                            Console.WriteLine(format + ++count + ".Item Name : " + item.Name);
                            Console.WriteLine(format + "  Item URL : " + item.Url);
                        }
                        else
                        {
                            Console.WriteLine(format + ++count + ".Item URL : " + item.Url);
                        }
                        Console.WriteLine(format + "  Effective Base Permissions : " + item.EffectiveBasePermissions);
                        System.Console.WriteLine("");

                    }
                }
                
            }
            catch (Exception folderExp)
            {
                // An error ends only this folder's remaining items. A recursive call catches its
                // own errors, so the parent folder's loop goes on.
                Console.WriteLine("Exception in getting list items : " + folderExp.Message);
            }

        }




        /// <summary>
        /// Finds the content web service, then reports either every web application in the farm or
        /// the single one matching webAppURL, through GetWebApplicationDetails.
        /// </summary>
        public static void GetFarmDetails()
        {
            
            try
            {
                SPFarm farm = SPFarm.Local;
                SPWebService ssvc = farm.Services.GetValue<SPWebService>("");
                // An empty webAppURL means no -webapp URL was given, so every web application in the
                // farm is reported. Otherwise only the one found by lookup on that URL is
                // reported.
                if (webAppURL == "")
                {
                    foreach (SPWebApplication webApp in ssvc.WebApplications)
                    {
                        GetWebApplicationDetails(webApp);
                    }
                }
                else
                {
                    // A malformed URL or a failed lookup prints a message, and no web application
                    // is reported.
                    try
                    {
                        Uri url = new Uri(webAppURL);
                        SPWebApplication webApp = SPWebApplication.Lookup(url);
                        GetWebApplicationDetails(webApp);
                    }
                    catch (Exception w)
                    {
                        Console.WriteLine("     *Exception occured in finding WebApplication." + w.Message);
                    }

                }

            }
            catch (Exception e)
            {
                Console.WriteLine("     *Exception occured in getting farm details " + e.Message);
            }

        }

        /// <summary>
        /// Combines a farm admin check with the configuration database string. IsFarmAdmin catches
        /// its own errors, so status becomes -1 only when GetConfigDBName throws, and the returned
        /// string then stays empty. On success, status stays 0.
        /// </summary>
        public static string GetConfigWizardData(string userAccountToBeVerified, out bool isFarmAdmin, out int status)
        {
            isFarmAdmin = false;
            string configedDsn = string.Empty;
            status = 0;

            try
            {
                isFarmAdmin = IsFarmAdmin(userAccountToBeVerified, false);
                configedDsn = GetConfigDBName();                
            }



            catch (Exception e)
            {
                Console.WriteLine(" Exception in GetConfigWizardData() " + e.Message);
                status = -1;
            }


            return configedDsn;
        }

        /// <summary>
        /// With printList false, it compares loginName against each Farm Administrators member,
        /// ignoring case with ordinal comparison, and returns true at the first match. With
        /// printList true, it prints every member as a numbered login and returns false. Any error,
        /// such as a missing group or site, is printed, and the method returns false.
        /// </summary>
        public static bool IsFarmAdmin(string loginName, bool printList)
        {
            bool isAdmin = false;

            try
            {
                // The group is read from the first web of the first site collection of the Central
                // Administration web application, by its group name.
                // The site and web opened here are released when the try block ends.
                using SPSite adminSite = SPAdministrationWebApplication.Local.Sites[0];
                using SPWeb adminWeb = adminSite.AllWebs[0];
                SPGroup farmAdminGroup = adminWeb.SiteGroups["Farm Administrators"];
                if (printList)
                {
                    int count = 1;
                    foreach (SPUser user in farmAdminGroup.Users)
                    {
                        Console.WriteLine(count + ". " + user.LoginName);
                        count++;
                    }
                }
                else
                {
                    foreach (SPUser user in farmAdminGroup.Users)
                    {
                        if (user.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase))
                        {
                            isAdmin = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(" Exception in Getting Farm Administrator List. " + e.Message);
            }



            return isAdmin;
        }

        public static string GetConfigDBName()
        {
            string registryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\Secure\ConfigDB";
            string valueName = "dsn";
            string value, actualConfigName;
            string retValue = string.Empty;

            // A missing key or value yields null here, and the Split below then throws to the
            // caller.
            value = (string)Registry.GetValue(registryPath, valueName, null);

            string[] strvalPart = value.Split(';');
            /*	[0]	"DSN=MachinName\\OfficeServers"	string
	            [1]	"Trusted_Connection=Yes"	string*/

            string[] dsn = strvalPart[0].Split('=');
            string[] trusted_Conn = strvalPart[1].Split('=');

            string trustedConnection = trusted_Conn[1];

            // Keeps the text after the first backslash. If there is none, IndexOf gives -1, and
            // the whole DSN value is kept.
            actualConfigName = dsn[1].Substring(dsn[1].IndexOf('\\')+1);
            string actualServername = System.Net.Dns.GetHostEntry("localhost").HostName;

            retValue = trustedConnection;
            retValue += "@";
            retValue += actualServername;
            retValue += "@";
            retValue += actualConfigName;
            return retValue;
        }


        /// <summary>
        /// Prints the usage line and one description for each flag; Main calls it for no arguments,
        /// no recognized flag, or -help.
        /// </summary>
        public static void PrintHelp()
        {
            System.Console.WriteLine("\nspprobe2013 [-help] [-farm] [-granular] [-webapp [\"url\"] ] [-sql] [-services] [-listitems] [-help] [-user [\"userAccount\"] ] [-servapp] [-farmadmins]. \n");
            Console.WriteLine("-help      : Provides help on the tool usage. \n");
            Console.WriteLine("-farm      : Gets information about the compete SharePoint farm. \n");
            System.Console.WriteLine("-granular  : Gets detailed information about the compete SharePoint farm. \n");
            System.Console.WriteLine("-webapp    : Provides information about the webapp specified as the next argument. \n");
            System.Console.WriteLine("-sql       : Opens up an SQL interface to write queries to interact with SQL backend. \n");
            System.Console.WriteLine("-services  : Provides the list of services running on each server in the farm. \n");
            System.Console.WriteLine("-listitems : Gets detailed information all items in the list, including permissions. \n");
            System.Console.WriteLine("-user      : Validates if the passed user is a Farm Administrator. \n");
            System.Console.WriteLine("-servapp   : Gets detailed information of Shared Service Applications along with Service Application Database access and status. \n");
            System.Console.WriteLine("-farmadmins: Get the list of all the farm administrators in the sharePoint farm. \n");
        }

        /// <summary>
        /// Parses all flags first, then runs the selected actions in a fixed order whatever the
        /// argument order: help, user check, farm admin list, farm, granular, web application,
        /// services, service applications, then SQL. Returns -1 only for a badly formed or missing
        /// -user or -webapp value; otherwise 0. Each of -farm, -granular and -webapp runs its own
        /// server and farm pass, so combining them repeats that output.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            

            // With no arguments, help is printed and marked as handled, and no report runs.
            if (args.Length == 0)
            {

                PrintHelp();
                wasAnyArgMatched = true;
            }


            // Every argument is compared against every flag, including the value after -user or
            // -webapp; unknown arguments are ignored. For example, "-webapp -farm" sets webAppURL
            // to "-farm" and also turns on the farm report.
            for (int i = 0; i < args.Length; i++)
            {

                if (args[i] == "-user")
                {
                    isUserFlag = true;
                    wasAnyArgMatched = true;
                    try
                    {
                        // When -user is the last argument, the index error is caught below and
                        // Main returns -1. An empty next argument leaves domainUserName empty, and
                        // the later check runs with an empty name.
                        if (args[i + 1] != "")
                        {
                            domainUserName = args[i + 1];
                            if (!domainUserName.Contains("\\") || domainUserName.Contains("\\\\"))
                            {
                                System.Console.WriteLine("User name should be in the format \"Domain\\UserName\" . ");
                                return -1;
                            }
                        }
                    }
                    catch (IndexOutOfRangeException ioe)
                    {
                        Console.WriteLine("Please provide the user name to be checked for Farm Admin. " + ioe.Message);
                        System.Console.WriteLine("Usage : spprobe2010.exe [-user [\"domain\\userAccount\"] | -farm ] <-granular> | [-sql]");
                        return -1;
                    }
                }
                if (args[i] == "-webapp")
                {
                    isWebApplicationFlag = true;
                    wasAnyArgMatched = true;
                    try
                    {

                        // When -webapp is the last argument, the index error is caught below. An
                        // empty next argument leaves webAppURL empty, so the whole farm is reported.
                        if (args[i + 1] != "")
                        {
                            webAppURL = args[i + 1];
                        }
                    }
                    catch (IndexOutOfRangeException ioe)
                    {
                        Console.WriteLine("Please provide the web application URL. " + ioe.Message);
                        Console.WriteLine("Usage : spprobe2010.exe [-webapp [\"URL of the web Application\"] | -farm ] <-granular> | [-sql]");
                        return -1;
                    }
                }
                if (args[i] == "-farmadmins")
                {
                    isAllFarmAdmins = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-farm")
                {
                    isFarmFlag = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-granular")
                {
                    isGranular = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-sql")
                {
                    issql = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-listitems")
                {
                    isListItem = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-services")
                {
                    isServices = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-servapp")
                {
                    isServApp = true;
                    wasAnyArgMatched = true;
                }
                if (args[i] == "-help")
                {
                    isHelp = true;
                    wasAnyArgMatched = true;
                }
            }
            // Only unrecognized arguments: help is printed, and Main still returns 0.
            if (!wasAnyArgMatched)
            {
                PrintHelp();
            }
            if (isHelp)
            {
                PrintHelp();
            }
            if (isUserFlag)
            {
                // Uses the value checked during parsing; the result is only as reliable as
                // IsFarmAdmin, which gives false on any error.
                string adminOrNotAdmin = IsFarmAdmin(domainUserName, false) ? " is a Farm Administrator" : " is NOT a Farm Administrator";
                System.Console.WriteLine("The User Account " + domainUserName + adminOrNotAdmin);
            }
            if (isAllFarmAdmins)
            {
                System.Console.WriteLine("List of Farm Administrator Accounts ");                
                // printList true makes IsFarmAdmin list all members and ignore domainUserName.
                IsFarmAdmin(domainUserName, true);
            }
            if (isFarmFlag)
            {
                GetActiveWebServers();
                GetFarmDetails();
                Console.WriteLine("_______________________________________________________________________________________________________\n");
            }
            if (isGranular)
            {
                GetActiveWebServers();
                GetFarmDetails();
                Console.WriteLine("_______________________________________________________________________________________________________\n");
            }
            // GetFarmDetails reads webAppURL, which parsing has already set.
            if (isWebApplicationFlag)
            {
                GetActiveWebServers();
                GetFarmDetails();
            }

            // Because isServices is set, this GetActiveWebServers call also lists each server's
            // online services before the search service report.
            if (isServices)
            {
                GetActiveWebServers();
                Console.WriteLine("_______________________________________________________________________________________________________");
                SharePointDatabaseInspector.EnumerateSearchServiceApplications();
                Console.WriteLine("_______________________________________________________________________________________________________");
            }

            if (isServApp)
            {
                SharePoint2010Inspector.GetSPServiceApplications();
                Console.WriteLine("_______________________________________________________________________________________________________");
                SharePoint2010Inspector.GetServiceApplicationProxies();
                Console.WriteLine("_______________________________________________________________________________________________________");         
            }

            // Lists every content database in the farm, numbered from 1 across all web
            // applications. It reads a 1-based choice, then passes one typed line and the chosen
            // database's connection string to QuerySQLBackend. For example, with 3 databases
            // listed, typing 2 selects dbList[1].
            if (issql)
            {
                SPFarm farm = SPFarm.Local;
                SPWebService ssvc = farm.Services.GetValue<SPWebService>("");
                int i = 1;
                List<SPContentDatabase> dbList = new List<SPContentDatabase>();
                Console.WriteLine("Available content databases in the farm. \n");
                foreach (SPWebApplication webApp in ssvc.WebApplications)
                {
                    SPContentDatabaseCollection coll = webApp.ContentDatabases;
                    foreach (SPContentDatabase c in coll)
                    {
                        Console.WriteLine(" " + i + ".  " + c.Name);
                        dbList.Add(c);
                        i++;
                    }
                }
                Console.Write("\nSelect the content DB to Query : ");
                string selDbIndx = "";
                int selDbIndxInt = 0;
                selDbIndx = Console.ReadLine();
                if (Int32.TryParse(selDbIndx, out selDbIndxInt))
                {
                    // A number outside 1 to the listed count, or text that is not an integer,
                    // prints a message; no query runs, and Main still returns 0.
                    if(selDbIndxInt >= 1 && selDbIndxInt <= dbList.Count)
                    {
                        SPContentDatabase selConDB = dbList[selDbIndxInt-1];
                        Console.WriteLine("\nWrite the query and end it by pressing enter ");
                        query = Console.ReadLine();
                        SharePointDatabaseInspector.QuerySQLBackend(query, selConDB.DatabaseConnectionString);
                    }
                    else
                    {
                        System.Console.WriteLine("Invalid Input. Re run the tool and select appropriate content DB in range.");
                    }
                }
                else
                {
                    System.Console.WriteLine("Invalid Input enter integer choice. Re run the tool and select appropriate content DB.");
                }
             }
            return 0;

        }
       
    }
   
    

}
