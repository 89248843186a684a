// Stand-in for the SharePoint 2010 search and Office server service types, not the product: the classes
// the diagnostic dispatches on by full type name, with the databases it reads (some by reflection).
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Search.Administration
{
    public class SPSearchService : SPService
    {
        internal override SPServiceInstance NewInstance()
        {
            return new SPSearchServiceInstance();
        }
    }

    public class SPSearchServiceInstance : SPServiceInstance { }
}

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchServiceApplication : SPServiceApplication
    {
        public SPDatabase SearchAdminDatabase => RoleDatabases("SearchAdminDatabase").FirstOrDefault();
        public IEnumerable<CrawlStore> CrawlStores => RoleDatabases("CrawlStore").Select(d => new CrawlStore { Database = d });
    }

    public class CrawlStore
    {
        public SPDatabase Database { get; internal set; }
    }
}

namespace Microsoft.Office.Server.Administration
{
    public class UserProfileApplication : SPServiceApplication
    {
        internal SPDatabase SocialDatabase => RoleDatabases("SocialDatabase").FirstOrDefault();
        internal SPDatabase ProfileDatabase => RoleDatabases("ProfileDatabase").FirstOrDefault();
        internal SPDatabase SynchronizationDatabase => RoleDatabases("SynchronizationDatabase").FirstOrDefault();
    }
}

namespace Microsoft.Office.Server.WebAnalytics.Administration
{
    public class WebAnalyticsServiceApplication : SPServiceApplication
    {
        internal List<SPDatabase> Databases => RoleDatabases(null).ToList();
    }
}
