// Stand-in for the SharePoint 2010 server object model (Microsoft.SharePoint), not the product: site
// collections, webs, lists, folders and items of the farm description that SPFarm.Local loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public class SPObjectCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;
        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static C Of<C>(IEnumerable<T> items) where C : SPObjectCollection<T>, new()
        {
            C collection = new C();
            collection.Items.AddRange(items);
            return collection;
        }
    }

    public class SPSiteCollection : SPObjectCollection<SPSite> { }

    public class SPSite : IDisposable
    {
        internal readonly XElement X;
        internal readonly SPFarm Farm;

        internal SPSite(SPFarm farm, XElement x)
        {
            Farm = farm;
            X = x;
            RootWeb = new SPWeb(this, null, x.Element("web"));
        }

        public string Url => Xml.A(X, "url");
        public bool HostHeaderIsSiteName => Xml.B(X, "hostHeader");
        public SPUser Owner => Farm.User(Xml.A(X, "owner"));
        public SPWeb RootWeb { get; }
        /// <summary>The root web first, then every descendant web.</summary>
        public SPWebCollection AllWebs => SPObjectCollection<SPWeb>.Of<SPWebCollection>(RootWeb.AndDescendants());

        /// <summary>The stand-in holds no handle, so there is nothing to release.</summary>
        public void Dispose() { }
    }

    public class SPWebCollection : SPObjectCollection<SPWeb> { }

    public class SPWeb : IDisposable
    {
        readonly XElement x;
        readonly SPWeb parent;
        readonly List<SPWeb> webs;
        internal readonly SPSite Site;

        internal SPWeb(SPSite site, SPWeb parent, XElement x)
        {
            Site = site;
            this.parent = parent;
            this.x = x;
            Lists.Items.AddRange(x.Elements("list").Select(l => new SPList(this, l)));
            webs = x.Elements("web").Select(w => new SPWeb(site, this, w)).ToList();
        }

        public string Name => Xml.A(x, "name");
        public string Url => IsRootWeb ? Site.Url : parent.Url + "/" + Name;
        public string MasterUrl => Xml.A(x, "masterUrl");
        public SPUser Author => Site.Farm.User(Xml.A(x, "author"));
        public bool HasUniquePerm => Xml.B(x, "uniquePerm");
        public bool IsRootWeb => parent == null;
        public SPListCollection Lists { get; } = new SPListCollection();

        public SPUserCollection SiteAdministrators =>
            SPObjectCollection<SPUser>.Of<SPUserCollection>(Site.X.Elements("administrator").Select(a => Site.Farm.User(Xml.A(a, "login"))));

        public SPGroupCollection SiteGroups =>
            SPObjectCollection<SPGroup>.Of<SPGroupCollection>(Site.X.Elements("group").Select(g => new SPGroup(Site.Farm, g)));

        internal IEnumerable<SPWeb> AndDescendants() => webs.SelectMany(w => w.AndDescendants()).Prepend(this);

        /// <summary>The stand-in holds no handle, so there is nothing to release.</summary>
        public void Dispose() { }
    }

    public class SPUser
    {
        internal SPUser(string loginName, string name)
        {
            LoginName = loginName;
            Name = name;
        }

        public string LoginName { get; }
        public string Name { get; }

        public override string ToString() => LoginName;
    }

    public class SPUserCollection : SPObjectCollection<SPUser> { }

    public class SPGroup
    {
        internal SPGroup(SPFarm farm, XElement x)
        {
            Name = Xml.A(x, "name");
            Users = SPObjectCollection<SPUser>.Of<SPUserCollection>(x.Elements("member").Select(m => farm.User(Xml.A(m, "login"))));
        }

        public string Name { get; }
        public SPUserCollection Users { get; }
    }

    public class SPGroupCollection : SPObjectCollection<SPGroup>
    {
        public SPGroup this[string name] => Items.FirstOrDefault(g => g.Name == name) ?? throw new ArgumentException("Group cannot be found: " + name);
    }

    public class SPListCollection : SPObjectCollection<SPList>
    {
        public SPList this[Guid id] => Items.FirstOrDefault(l => l.ID == id) ?? throw new ArgumentException("List does not exist: " + id);
    }

    public class SPList
    {
        readonly XElement x;
        readonly SPWeb web;
        int itemCount;

        internal SPList(SPWeb web, XElement x)
        {
            this.web = web;
            this.x = x;
            RootFolder = NewFolder(x, (string)x.Attribute("url") ?? Title);
        }

        /// <summary>
        /// This stub makes a new ID every time the farm file is loaded, so it never matches an ID
        /// kept from another run. SharePoint keeps a list's ID fixed.
        /// </summary>
        public Guid ID { get; } = Guid.NewGuid();
        public string Title => Xml.A(x, "title");
        public SPUser Author => web.Site.Farm.User(Xml.A(x, "author"));
        public int WriteSecurity => (int?)x.Attribute("writeSecurity") ?? 1;
        public bool EnableVersioning => Xml.B(x, "versioning");
        public bool HasUniqueRoleAssignments => Xml.B(x, "uniqueRoles");
        public SPBasePermissions EffectiveBasePermissions => Xml.Permissions(x);
        public SPFolder RootFolder { get; }

        /// <summary>The list's items in every folder; folders themselves are not items here.</summary>
        public SPListItemCollection Items => SPObjectCollection<SPListItem>.Of<SPListItemCollection>(RootFolder.AllItems());

        /// <summary>The direct children of query.Folder, folders among them with Folder set.</summary>
        public SPListItemCollection GetItems(SPQuery query) => SPObjectCollection<SPListItem>.Of<SPListItemCollection>(query.Folder.Children);

        SPFolder NewFolder(XElement e, string url)
        {
            SPFolder folder = new SPFolder(web, ID, url);
            foreach (XElement c in e.Elements().Where(c => c.Name == "item" || c.Name == "folder"))
            {
                string name = Xml.A(c, "name");
                // An item without a name is addressed by its number in the list, as list items are.
                string itemUrl = url + "/" + (name.Length > 0 ? name : ++itemCount + "_.000");
                folder.Children.Add(new SPListItem(c, itemUrl, c.Name == "folder" ? NewFolder(c, itemUrl) : null));
            }
            return folder;
        }
    }

    public class SPFolder
    {
        internal readonly List<SPListItem> Children = new List<SPListItem>();

        internal SPFolder(SPWeb web, Guid listId, string url)
        {
            ParentWeb = web;
            ParentListId = listId;
            Url = url;
        }

        public string Url { get; }
        public SPWeb ParentWeb { get; }
        public Guid ParentListId { get; }

        internal IEnumerable<SPListItem> AllItems() => Children.SelectMany(c => c.Folder == null ? new[] { c } : c.Folder.AllItems());
    }

    public class SPListItemCollection : SPObjectCollection<SPListItem> { }

    public class SPListItem
    {
        readonly XElement x;

        internal SPListItem(XElement x, string url, SPFolder folder)
        {
            this.x = x;
            Url = url;
            Folder = folder;
        }

        public SPFolder Folder { get; }
        public string Name => Xml.A(x, "name");
        public string Url { get; }
        public SPBasePermissions EffectiveBasePermissions => Xml.Permissions(x);
    }

    public class SPQuery
    {
        /// <summary>
        /// GetItems reads this folder's children directly, so in this stub a null Folder throws.
        /// SharePoint runs the query on the list's root folder when Folder is unset.
        /// </summary>
        public SPFolder Folder { get; set; }
    }
}
