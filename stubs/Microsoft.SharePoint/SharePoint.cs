// Stand-in for SharePoint Server, a host program that this machine lacks: only the members that
// Torlano.Launcher calls. Its farm, in place of SharePoint's content database, is a text file read
// once per process, from SHAREPOINT_FARM or else farm.txt beside the program, with a line for each
// web or list: <site collection url> <web server-relative url> [<list title>].
// Event receivers live in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Holds only six item event types, whereas SharePoint's SPEventReceiverType has many more
    /// members, so the Launcher's checklist shows only these.
    /// </summary>
    public enum SPEventReceiverType { ItemAdding, ItemUpdating, ItemDeleting, ItemAdded, ItemUpdated, ItemDeleted }

    public class SPItemEventReceiver { }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate under the current account, unlike SharePoint, which runs it with the
        /// application pool identity's rights.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code) => code();
    }

    public class SPSite : IDisposable
    {
        internal static readonly Dictionary<string, List<SPWeb>> Farm = Load();

        public SPSite(string url)
        {
            Url = url.Trim().TrimEnd('/');
            if (!Farm.TryGetValue(Url, out List<SPWeb> webs))
                throw new FileNotFoundException("The site " + url + " could not be found.");
            AllWebs = webs;
        }

        public string Url { get; }

        public List<SPWeb> AllWebs { get; }

        public SPWeb OpenWeb(string serverRelativeUrl) =>
            AllWebs.Find(w => w.ServerRelativeUrl == serverRelativeUrl) ??
            throw new FileNotFoundException("The web " + serverRelativeUrl + " could not be found.");

        /// <summary>
        /// Releases nothing, unlike SharePoint, where disposing an SPSite frees its unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { }

        static Dictionary<string, List<SPWeb>> Load()
        {
            var farm = new Dictionary<string, List<SPWeb>>(StringComparer.OrdinalIgnoreCase);
            string path = Environment.GetEnvironmentVariable("SHAREPOINT_FARM") ??
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.txt");
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2)
                    continue;
                string site = f[0].TrimEnd('/');
                if (!farm.ContainsKey(site))
                    farm[site] = new List<SPWeb>();
                SPWeb web = farm[site].Find(w => w.ServerRelativeUrl == f[1]);
                if (web == null)
                    farm[site].Add(web = new SPWeb { ServerRelativeUrl = f[1] });
                if (f.Length == 3)
                    web.Lists.Add(new SPList { Title = f[2].Trim() });
            }
            return farm;
        }
    }

    public class SPWeb : IDisposable
    {
        public string ServerRelativeUrl { get; internal set; }

        public SPListCollection Lists { get; } = new SPListCollection();

        public void Dispose() { }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[string title] => Find(l => l.Title == title) ??
            throw new ArgumentException("There is no list " + title + " in this web.");
    }

    public class SPList
    {
        public string Title { get; internal set; }

        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
    }

    public class SPEventReceiverDefinitionCollection : List<SPEventReceiverDefinition>
    {
        public void Add(SPEventReceiverType type, string assembly, string className) =>
            Add(new SPEventReceiverDefinition
            {
                Type = type, Assembly = assembly, Class = className, Id = Guid.NewGuid(), owner = this
            });
    }

    public class SPEventReceiverDefinition
    {
        internal SPEventReceiverDefinitionCollection owner;

        public SPEventReceiverType Type { get; internal set; }

        public string Assembly { get; internal set; }

        public string Class { get; internal set; }

        public Guid Id { get; internal set; }

        public void Delete() => owner.Remove(this);
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPSiteCollection : List<SPSite>
    {
        internal SPSiteCollection(IEnumerable<SPSite> sites) : base(sites) { }
    }

    public class SPWebApplication
    {
        public SPSiteCollection Sites { get; private set; }

        public static SPWebApplication Lookup(Uri requestUri) => new SPWebApplication
        {
            Sites = new SPSiteCollection(SPSite.Farm.Keys
                .Where(url => new Uri(url).Host == requestUri.Host).Select(url => new SPSite(url)))
        };
    }
}
