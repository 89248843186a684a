using System;
using System.IO;
using Xunit;
using static SPTool.Tests.StandIns;

namespace SPTool.Tests
{
    /// <summary>Each job run from Main on the sample farm and the SQL Server stand-in's data script.</summary>
    public class JobTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// Each data row is one argument list: no arguments, an unknown switch, and the help
        /// switch; all three must end in the usage text.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("-bogus")]
        [InlineData("-help")]
        public void UsageIsPrintedWithoutAKnownSwitchOrWithHelp(params string[] args)
        {
            // Printing usage counts as success, so the exit code must be 0 even when the switch
            // was not recognised.
            var (exit, output) = Run(args);
            Assert.Equal(0, exit);
            Assert.Contains("-farmadmins: Get the list of all the farm administrators", output);
        }

        [Fact]
        public void UserIsCheckedAgainstFarmAdministrators()
        {
            // An account listed as a farm administrator and one that is not must each get their
            // own verdict line.
            Assert.Contains(@"The User Account CONTOSO\spfarm is a Farm Administrator", Run("-user", @"CONTOSO\spfarm").Output);
            Assert.Contains(@"The User Account CONTOSO\jdoe is NOT a Farm Administrator", Run("-user", @"CONTOSO\jdoe").Output);

            // A name without a domain part is rejected with exit code 255, as is a missing name
            // below.
            var (exit, output) = Run("-user", "jdoe");
            Assert.Equal(255, exit);
            Assert.Contains("User name should be in the format", output);
            (exit, output) = Run("-user");
            Assert.Equal(255, exit);
            Assert.Contains("Please provide the user name to be checked for Farm Admin.", output);
        }

        [Fact]
        public void FarmAdminsAreListed()
        {
            // The list is numbered from 1, one account per line, in the order the farm description
            // gives.
            Assert.Contains("1. CONTOSO\\spadmin\n2. CONTOSO\\spfarm\n", Run("-farmadmins").Output);
        }

        [Fact]
        public void FarmReportsServersWebApplicationsDatabasesAndSites()
        {
            string output = Run("-farm").Output;
            // The -farm report is checked section by section: version, server status, Central
            // Administration host, web applications, content databases, site collections and
            // subsites.
            Assert.Contains("SharePoint Version and Patch Level : 14.0.7015.1000", output);
            Assert.Contains("Server <SPAPP01> Status : Offline", output);
            Assert.Contains("Central Administration service is running on server : SPWEB01", output);
            // Central Administration is reported only for the server that runs it, never for the
            // offline application server.
            Assert.DoesNotContain("running on server : SPAPP01", output);
            Assert.Contains("2.Web Application : SharePoint - my80\n  Authentication Mode : Forms\n  Application Pool Username : CONTOSO\\svc_mysites", output);
            Assert.Contains("  SQL Version : Microsoft SQL Server 2008 R2 (SP3) - 10.50.6000.34 (X64)   Aug 19 2014", output);
            // The whole block for the second content database is compared at once, so any change
            // in field order or spacing fails it.
            Assert.Contains(
                " 2.Content DB Name : WSS_Content_Archive\n  Server\\Instance hosting content DB : SQL01\\SHAREPOINT\n"
                + "  Content DB size : 2112.00 MB\n  Content DB Filegroup : ARCHIVE\n"
                + "  Content DB physical location: E:\\SQLArchive\\WSS_Content_Archive.mdf\n"
                + "  Log File physical location: L:\\SQLLogs\\WSS_Content_Archive_log.ldf\n"
                + "  Content DB Recovery Model : SIMPLE\n  Content DB Status : ONLINE\n  Content DB User Access : RESTRICTED_USER\n"
                + "  Is SQL Instance Clustered : Not Clustered\n  Is Database Encrypted : Not Encrypted\n  Is Database Compressed : Compressed\n"
                + "  Number of site collections in content DB : 1\n  Remote Blob Storage Enabled : False\n", output);
            // Another content database must show the opposite encryption and compression values,
            // so both branches of each flag are covered.
            Assert.Contains("  Is Database Encrypted : Encrypted\n  Is Database Compressed : Not Compressed\n", output);
            Assert.Contains("     Secondary Admin Name : CONTOSO\\jdoe\n     Read Locked : False\n     Write Locked : True\n", output);
            Assert.Contains("     Secondary Admin Name : Not Set", output);
            Assert.Contains("     There are 3 subsite(s) under site collection http://intranet.contoso.com\n", output);
            Assert.Contains("     2.Sub Site : http://intranet.contoso.com/hr/benefits", output);
            // Without -granular and -listitems, the farm report stops at subsites and prints no
            // list details.
            Assert.DoesNotContain("List Title", output);
        }

        [Fact]
        public void Sql2005LeavesOutEncryptionAndCompression()
        {
            // Both the farm description and the data script are changed copies in temporary files,
            // so the shared originals stay untouched for the other tests.
            string farm = Path.GetTempFileName();
            string script = Path.GetTempFileName();
            // The copy moves the SQL address one port up, so this test's server does not collide
            // with the fixture's. For example, a farm naming port 5000 gets a copy naming 5001.
            // The comma and closing quote bound the replacement to the address value.
            int port = Port(File.ReadAllText(Farm)) + 1;
            File.WriteAllText(farm, File.ReadAllText(Farm).Replace("," + (port - 1) + "\"", "," + port + "\""));
            File.WriteAllText(script, File.ReadAllText(Script) + "UPDATE serverproperty SET value = 'Microsoft SQL Server 2005 - 9.00.5000.00 (X64)' WHERE property = '@@VERSION';");
            var server = StartServer(port, script);
            try
            {
                string output = Run(farm, "", null, "-farm").Output;
                Assert.Contains("  SQL Version : Microsoft SQL Server 2005", output);
                // For 2005 the clustered line must be followed directly by the site collection
                // count, with no encryption or compression lines between them.
                Assert.Contains("  Is SQL Instance Clustered : Not Clustered\n  Number of site collections", output);
                Assert.DoesNotContain("Is Database Encrypted", output);
            }
            finally
            {
                // The server is stopped even when an assertion fails, so its port is freed.
                Stop(server);
            }
        }

        [Fact]
        public void GranularListItemsFollowFolderDepth()
        {
            // -granular with -listitems adds lists and their items to the farm report.
            string output = Run("-granular", "-listitems").Output;
            Assert.Contains("       1.List Title : Shared Documents\n          Created by : CONTOSO\\spadmin\n"
                + "          Write Security : All users can modify all items\n          Is List Versioned : True\n", output);
            Assert.Contains("Write Security : Users cannot modify any list item", output);
            Assert.Contains("List Items Count : 5", output);
            Assert.Contains("1.Item URL : Lists/Announcements/1_.000", output);
            Assert.Contains("Effective Base Permissions : ViewListItems, OpenItems", output);
            // Folder nesting is checked through leading spaces rather than exact text. Budget.xlsx
            // sits one level inside a folder, deeper than the root-level Welcome.docx. Plan.docx
            // and Roadmap.pptx share its depth. Forecast.xlsx sits one level further in.
            int depth1 = Indent(output, "Item Name : Budget.xlsx");
            Assert.True(depth1 > Indent(output, "Item Name : Welcome.docx"));
            Assert.Equal(depth1, Indent(output, "Item Name : Plan.docx"));
            Assert.Equal(depth1, Indent(output, "Item Name : Roadmap.pptx"));
            // Sibling folders must be indented alike.
            Assert.Equal(Indent(output, "Folder Name : Shared Documents/2025"), Indent(output, "Folder Name : Shared Documents/2026"));
            Assert.True(Indent(output, "Item Name : Forecast.xlsx") > depth1);
            Assert.True(Indent(output, "Item Name : Leave.pdf") > Indent(output, "Item Name : Welcome.docx"));
        }

        [Fact]
        public void WebAppReportsOneWebApplicationOrTheLookupError()
        {
            // The URL picks one web application, and the others must not appear.
            string output = Run("-webapp", "http://my.contoso.com/").Output;
            Assert.Contains("1.Web Application : SharePoint - my80", output);
            Assert.DoesNotContain("intranet80", output);
            // An unknown URL does not end the run silently; the lookup error text is printed.
            Assert.Contains("*Exception occured in finding WebApplication.No web application is configured at http://nowhere.contoso.com/", Run("-webapp", "http://nowhere.contoso.com/").Output);
        }

        [Fact]
        public void ServicesListsOnlineServicesAndSearchInstances()
        {
            string output = Run("-services").Output;
            // Each server's online services are listed under its name, followed by a blank line.
            Assert.Contains("Services running on server: SPAPP01\n\nSharePoint Foundation Search\nUser Profile Service\n\n", output);
            // Search instances are numbered from 1 and keep their individual status, including a
            // disabled one.
            Assert.Contains("SPServiceInstance 1 : SharePoint Foundation Search  Status : Disabled\n"
                + "SPServiceInstance 2 : SharePoint Foundation Search  Status : Online\n\nName of Help Search : SharePoint Foundation Search", output);
        }

        [Fact]
        public void ServAppListsApplicationsDatabasesAccessAndProxies()
        {
            string output = Run("-servapp").Output;
            // The database access check is reported for the account the program runs under. The
            // child process inherits the test's user, so the expected name is built from the
            // test's own environment.
            string account = Environment.UserDomainName + "\\" + Environment.UserName;
            Assert.Contains("1 : Service Application Type : Microsoft.Office.Server.Search.Administration.SearchServiceApplication", output);
            Assert.Contains("Database                 : Search_Service_Application_CrawlStoreDB  Status : Online\n         Account " + account + " has access : TRUE", output);
            Assert.Contains("Database                 : Sync_DB  Status : Online\n         Account " + account + " has access : FALSE", output);
            Assert.Contains("Database                 : WebAnalyticsServiceApplication_ReportingDB  Status : Offline", output);
            Assert.Contains("Service Application Name : Managed Metadata Service  Status : Online\n         Database                 : Managed_Metadata_DB", output);
            // A service application without a database is followed directly by the separator line.
            Assert.Contains("5 : Service Application Type : Microsoft.SharePoint.Administration.SPServiceApplication\n"
                + "         Service Application Name : Application Discovery and Load Balancer Service Application  Status : Online\n___", output);
            Assert.Contains("Service Application Proxy 3 : Managed Metadata Service  Status : Disabled", output);
        }

        [Fact]
        public void SqlWritesEveryResultSetPaddedToResultLog()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string query = "SELECT name, size FROM sys.database_files; SELECT HAS_DBACCESS('Sync_DB') AS access";
            // The typed input picks content database 3 from the numbered list, then supplies a
            // query containing two statements. The working directory is a fresh temporary folder,
            // so result.log is read from there.
            string output = Run(Farm, "3\n" + query + "\n", dir, "-sql").Output;
            Assert.Contains(" 3.  WSS_Content_MySites", output);
            Assert.Contains("Query output written in result.log file", output);
            // The log repeats the query, then a blank line. Each result set follows as a header
            // line and its rows, with every column padded to a fixed width and a blank line after
            // the set.
            Assert.Equal(query + "\n\n"
                + "name                      size    \nWSS_Content_MySites       64000   \nWSS_Content_MySites_log   6400    \n\n"
                + " access   \n 0        \n\n", File.ReadAllText(Path.Combine(dir, "result.log")));
        }

        [Theory]
        [InlineData("one\n", "Invalid Input enter integer choice.")]
        [InlineData("4\n", "Invalid Input. Re run the tool and select appropriate content DB in range.")]
        [InlineData("1\n\n", "Query is Empty")]
        [InlineData("1\nSELECT * FROM sys.no_such_view\n", "Exception in query execution. Message : SQLite Error 1: 'no such table: sys.no_such_view'")]
        public void SqlRejectsBadChoicesAndQueries(string input, string message)
        {
            Assert.Contains(message, Run(Farm, input, Directory.CreateTempSubdirectory().FullName, "-sql").Output);
        }
    }
}
