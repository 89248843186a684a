// Stand-in for the SharePoint 2010 server object model (Microsoft.SharePoint.Administration), not the
// product: a plain host stand-in that builds the farm from the XML file named by the SPFARM environment
// variable (see stubs/farm.xml) and answers only what the diagnostic reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus { Online, Disabled, Offline, Unprovisioning, Provisioning, Upgrading, Patching }

    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public class SPFarm
    {
        static SPFarm local;
        static bool loaded;
        readonly Dictionary<string, SPUser> users = new Dictionary<string, SPUser>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, XElement> databaseServers = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        internal SPAdministrationWebApplication AdministrationWebApplication;

        /// <summary>The farm described by the file that SPFARM names; null when unset or missing, as outside a farm.</summary>
        public static SPFarm Local
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    string path = Environment.GetEnvironmentVariable("SPFARM");
                    if (File.Exists(path))
                    {
                        local = new SPFarm(XElement.Load(path));
                    }
                }
                return local;
            }
        }

        public Version BuildVersion { get; }
        public SPServiceCollection Services { get; } = new SPServiceCollection();
        public SPServiceProxyCollection ServiceProxies { get; } = new SPServiceProxyCollection();

        SPFarm(XElement x)
        {
            BuildVersion = Version.Parse(Xml.A(x, "buildVersion"));
            foreach (XElement u in x.Elements("user"))
            {
                users[Xml.A(u, "login")] = new SPUser(Xml.A(u, "login"), Xml.A(u, "name"));
            }
            foreach (XElement s in x.Elements("databaseServer"))
            {
                databaseServers[Xml.A(s, "name")] = s;
            }
            foreach (XElement e in x.Elements("service"))
            {
                SPService service = (SPService)Activator.CreateInstance(Xml.Type(e) ?? typeof(SPService));
                service.Name = Xml.A(e, "name");
                foreach (XElement a in e.Elements("application"))
                {
                    SPServiceApplication app = (SPServiceApplication)Activator.CreateInstance(Xml.Type(a) ?? typeof(SPServiceApplication));
                    app.X = a;
                    app.Farm = this;
                    service.Applications.Items.Add(app);
                }
                if (service is SPWebService web)
                {
                    web.WebApplications.Items.AddRange(e.Elements("webApplication").Select(w => new SPWebApplication(this, w)));
                }
                Services.Items.Add(service);
            }
            foreach (XElement s in x.Elements("server"))
            {
                SPServer server = new SPServer { Name = Xml.A(s, "name") };
                foreach (XElement i in s.Elements("instance"))
                {
                    SPService service = Services.FirstOrDefault(v => v.Name == (string)i.Attribute("service"));
                    SPServiceInstance instance = service?.NewInstance() ?? new SPServiceInstance();
                    instance.TypeName = Xml.A(i, "type");
                    instance.Status = Xml.Status(i);
                    instance.Server = server;
                    server.ServiceInstances.Items.Add(instance);
                    service?.Instances.Items.Add(instance);
                }
            }
            AdministrationWebApplication = new SPAdministrationWebApplication(this, x.Element("administrationWebApplication"));
            foreach (XElement p in x.Elements("serviceProxy"))
            {
                SPServiceProxy proxy = new SPServiceProxy();
                proxy.ApplicationProxies.Items.AddRange(p.Elements("applicationProxy").Select(a => new SPServiceApplicationProxy { Name = Xml.A(a, "name"), Status = Xml.Status(a) }));
                ServiceProxies.Items.Add(proxy);
            }
        }

        public bool CurrentUserIsAdministrator()
        {
            string current = Environment.UserDomainName + "\\" + Environment.UserName;
            return AdministrationWebApplication.Sites[0].RootWeb.SiteGroups["Farm Administrators"].Users
                .Any(u => u.LoginName.Equals(current, StringComparison.OrdinalIgnoreCase));
        }

        internal SPUser User(string login)
        {
            return users.TryGetValue(login, out SPUser user) ? user : new SPUser(login, login);
        }

        /// <summary>SQL login credentials from the farm file: Integrated Security cannot work on Linux.</summary>
        internal string ConnectionString(string server, string database)
        {
            XElement s = databaseServers[server];
            return "Data Source=" + Xml.A(s, "address") + ";Initial Catalog=" + database + ";User ID=" + Xml.A(s, "login") + ";Password=" + Xml.A(s, "password");
        }

        internal IEnumerable<SPSite> AllSites()
        {
            return SPWebService.ContentService.WebApplications.Append(AdministrationWebApplication)
                .SelectMany(w => w.ContentDatabases).SelectMany(d => d.Sites);
        }
    }

    public class SPServiceCollection : SPObjectCollection<SPService>
    {
        /// <summary>The service of type T with that name, or null when none.</summary>
        public T GetValue<T>(string name) where T : SPService
        {
            return Items.OfType<T>().FirstOrDefault(s => s.Name == name);
        }
    }

    public class SPService
    {
        public string Name { get; internal set; }
        public SPServiceInstanceCollection Instances { get; } = new SPServiceInstanceCollection();
        public SPObjectCollection<SPServiceApplication> Applications { get; } = new SPObjectCollection<SPServiceApplication>();

        internal virtual SPServiceInstance NewInstance()
        {
            return new SPServiceInstance();
        }
    }

    public class SPWebService : SPService
    {
        public static SPWebService ContentService => SPFarm.Local.Services.GetValue<SPWebService>("");
        public SPObjectCollection<SPWebApplication> WebApplications { get; } = new SPObjectCollection<SPWebApplication>();

        internal override SPServiceInstance NewInstance()
        {
            return new SPWebServiceInstance();
        }
    }

    public class SPServer
    {
        public string Name { get; internal set; }
        public SPServiceInstanceCollection ServiceInstances { get; } = new SPServiceInstanceCollection();
    }

    public class SPServiceInstanceCollection : SPObjectCollection<SPServiceInstance> { }

    public class SPServiceInstance
    {
        public string TypeName { get; internal set; }
        public SPObjectStatus Status { get; internal set; }
        public SPServer Server { get; internal set; }
    }

    public class SPWebServiceInstance : SPServiceInstance { }

    public class SPWebApplication
    {
        readonly Uri url;

        internal SPWebApplication(SPFarm farm, XElement x)
        {
            url = new Uri(Xml.A(x, "url"));
            DisplayName = Xml.A(x, "name");
            // This stub fills IisSettings only for the Default zone. SharePoint holds an entry for
            // every zone the web application is extended to.
            IisSettings[SPUrlZone.Default] = new SPIisSettings { AuthenticationMode = Xml.A(x, "authenticationMode") };
            ApplicationPool = new SPApplicationPool { Username = Xml.A(x, "poolAccount") };
            ContentDatabases.Items.AddRange(x.Elements("contentDatabase").Select(d => new SPContentDatabase(farm, d)));
        }

        public string DisplayName { get; }
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; } = new Dictionary<SPUrlZone, SPIisSettings>();
        public SPApplicationPool ApplicationPool { get; }
        public SPContentDatabaseCollection ContentDatabases { get; } = new SPContentDatabaseCollection();

        /// <summary>The web application whose URL has the same scheme, host and port; throws for none.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            // This stub compares only the one URL read from the file, so a URL of another zone or
            // alternate access mapping finds nothing. SharePoint resolves the request through its
            // alternate access mappings.
            return SPWebService.ContentService.WebApplications.FirstOrDefault(w => Uri.Compare(w.url, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                ?? throw new FileNotFoundException("No web application is configured at " + requestUri + ".");
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPFarm farm, XElement x) : base(farm, x) { }

        public static SPAdministrationWebApplication Local => SPFarm.Local.AdministrationWebApplication;
        /// <summary>
        /// In this stub, Sites is rebuilt from the content databases on every read and exists only
        /// on the administration web application. SharePoint's SPWebApplication offers Sites on
        /// every web application.
        /// </summary>
        public SPSiteCollection Sites => SPObjectCollection<SPSite>.Of<SPSiteCollection>(ContentDatabases.SelectMany(d => d.Sites));
    }

    public class SPIisSettings
    {
        /// <summary>
        /// AuthenticationMode is a plain string copied from the file in this stub. SharePoint types
        /// it as the System.Web.Configuration.AuthenticationMode enum.
        /// </summary>
        public string AuthenticationMode { get; internal set; }
    }

    public class SPApplicationPool
    {
        public string Username { get; internal set; }
    }

    public class SPContentDatabaseCollection : SPObjectCollection<SPContentDatabase> { }

    public class SPDatabase
    {
        internal readonly XElement X;
        readonly SPFarm farm;

        internal SPDatabase(SPFarm farm, XElement x)
        {
            this.farm = farm;
            X = x;
        }

        public string Name => Xml.A(X, "name");
        public SPObjectStatus Status => Xml.Status(X);
        public string DatabaseConnectionString => farm.ConnectionString(Xml.A(X, "server"), Name);
    }

    public class SPContentDatabase : SPDatabase
    {
        internal SPContentDatabase(SPFarm farm, XElement x) : base(farm, x)
        {
            Sites.Items.AddRange(x.Elements("site").Select(s => new SPSite(farm, s)));
        }

        public string Server => Xml.A(X, "server");
        public SPSiteCollection Sites { get; } = new SPSiteCollection();
        public int CurrentSiteCount => Sites.Count;
        public SPRemoteBlobStorageSettings RemoteBlobStorageSettings => new SPRemoteBlobStorageSettings { Enabled = Xml.B(X, "rbs") };
    }

    public class SPRemoteBlobStorageSettings
    {
        public bool Enabled { get; internal set; }
    }

    /// <summary>The administration view of the site collection at that URL.</summary>
    public class SPSiteAdministration : IDisposable
    {
        readonly XElement x;

        public SPSiteAdministration(string url)
        {
            x = SPFarm.Local.AllSites().FirstOrDefault(s => s.Url == url)?.X ?? throw new FileNotFoundException("No site collection is found at " + url + ".");
        }

        public string OwnerLoginName => Xml.A(x, "owner");
        public string SecondaryContactLoginName => Xml.A(x, "secondaryContact");
        public bool ReadLocked => Xml.B(x, "readLocked");
        public bool WriteLocked => Xml.B(x, "writeLocked");
        public bool ReadOnly => Xml.B(x, "readOnly");

        public void Dispose() { }
    }

    public class SPServiceApplication
    {
        internal XElement X;
        internal SPFarm Farm;

        public string Name => Xml.A(X, "name");
        public SPObjectStatus Status => Xml.Status(X);
        internal SPDatabase Database => RoleDatabases("Database").FirstOrDefault();

        /// <summary>The application's databases of that role, or all of them for a null role.</summary>
        internal IEnumerable<SPDatabase> RoleDatabases(string role)
        {
            return X.Elements("database").Where(d => role == null || Xml.A(d, "role") == role).Select(d => new SPDatabase(Farm, d));
        }
    }

    public class SPServiceProxyCollection : SPObjectCollection<SPServiceProxy> { }

    public class SPServiceProxy
    {
        public SPServiceApplicationProxyCollection ApplicationProxies { get; } = new SPServiceApplicationProxyCollection();
    }

    public class SPServiceApplicationProxyCollection : SPObjectCollection<SPServiceApplicationProxy> { }

    public class SPServiceApplicationProxy
    {
        public string Name { get; internal set; }
        public SPObjectStatus Status { get; internal set; }
    }

    static class Xml
    {
        internal static string A(XElement e, string name) => (string)e.Attribute(name) ?? "";

        internal static bool B(XElement e, string name) => (bool?)e.Attribute(name) ?? false;

        internal static SPObjectStatus Status(XElement e) => Enum.Parse<SPObjectStatus>((string)e.Attribute("status") ?? "Online");

        /// <summary>The stand-in class named by the element's full type name, or null.</summary>
        internal static Type Type(XElement e) => e.Attribute("type") == null ? null : typeof(Xml).Assembly.GetType(A(e, "type"));

        /// <summary>The permissions set on the element or, failing that, on its nearest ancestor.</summary>
        internal static SPBasePermissions Permissions(XElement e) =>
            Enum.Parse<SPBasePermissions>((string)e.AncestorsAndSelf().Select(a => a.Attribute("permissions")).FirstOrDefault(a => a != null) ?? "EmptyMask");
    }
}
