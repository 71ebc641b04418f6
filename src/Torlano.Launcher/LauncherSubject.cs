/*
 * Manages SharePoint list event receivers under elevated privileges. It lists the site collections
 * of a web application, the webs in a site collection, the lists in a web and the receivers
 * already attached to a list, and it can add or delete receivers. GetAssemblyInfo reads an
 * assembly file and reports its public, concrete SPItemEventReceiver subclasses; with a site URL,
 * web URL and list title, these are the arguments EnrolEvent needs. Enrolment ends with a blocking
 * IIS reset, and GacInstall puts an assembly into the global assembly cache. Every method opens
 * and disposes its own SPSite and SPWeb, so calls share no state.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using System.EnterpriseServices.Internal;
using System.Diagnostics;

namespace Torlano.Launcher
{
    class LauncherSubject
    {
        /// <summary>
        /// Adds one registration for each entry in erts, all bound to the same assembly name dll
        /// and class cls. An empty erts adds nothing but still forces the IIS reset.
        /// </summary>
        public void EnrolEvent(string siteUrl, string webUrl, string listName,
            string dll, string cls, List<SPEventReceiverType> erts)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        SPList list = web.Lists[listName];
                        foreach (SPEventReceiverType ert in erts)
                            list.EventReceivers.Add(ert, dll, cls);
                    }

                }
            });

            GC.Collect();
            // The reset starts only after the elevated block has disposed the site and web, and it
            // blocks until iisreset exits.
            IISReset();
        }

        public List<string> GetSiteUrl(string url)
        {
            List<string> paths = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                url = url.Trim();
                if (string.IsNullOrEmpty(url))
                    url = "http://localhost";

                SPSiteCollection sites =
                    SPWebApplication.Lookup(new Uri(url)).Sites;

                foreach (SPSite site in sites)
                {
                    paths.Add(site.Url);
                }
                sites = null;
                GC.Collect();
            });
            return paths;
        }

        public List<string> GetWebsUrl(string siteUrl)
        {
            List<string> paths = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                siteUrl = siteUrl.Trim();
                // A blank siteUrl gives back an empty list and opens no site.
                if (!string.IsNullOrEmpty(siteUrl))
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        // AllWebs yields a new SPWeb for each web, so each one is disposed as soon
                        // as its server-relative URL is read, such as "/" for the root web and
                        // "/sub" for a subsite.
                        foreach (SPWeb web in site.AllWebs)
                        {
                            paths.Add(web.ServerRelativeUrl);
                            web.Dispose();
                        }
                    }
                    GC.Collect();
                }
            });
            return paths;
        }

        /// <summary>
        /// The assembly's full name always comes first and the receiver type names follow it, so
        /// callers that want only classes must skip index 0.
        /// </summary>
        public List<string> GetAssemblyInfo(string path)
        {
            List<string> fullnames = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // LoadFrom loads the file into this process, and it stays loaded after the method
                // returns because assemblies are not unloaded from an application domain.
                Assembly a = Assembly.LoadFrom(path);
                fullnames.Add(a.FullName);

                string spAssembly =
"Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c";
                Assembly spa = Assembly.Load(spAssembly);

                // The SharePoint assembly is loaded by its strong name so that the base type is
                // taken from that exact assembly. IsSubclassOf also matches types that inherit
                // from it indirectly.
                Type spType = spa.GetType("Microsoft.SharePoint.SPItemEventReceiver");
                Type[] types = a.GetTypes();
                foreach (Type t in types)
                {
                    if (t.IsSubclassOf(spType) && t.IsPublic && !t.IsAbstract)
                    {
                        fullnames.Add(t.FullName);
                    }
                }
                a = null;
            });
            GC.Collect();
            return fullnames;
        }

        internal List<string> GetListsName(string siteUrl, string webUrl)
        {
            List<string> names = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                webUrl = webUrl.Trim();
                siteUrl = siteUrl.Trim();
                // Both URLs must be non-blank after trimming, or the result is empty.
                if (!string.IsNullOrEmpty(siteUrl) && !string.IsNullOrEmpty(webUrl))
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb(webUrl))
                        {
                            foreach (SPList list in web.Lists)
                            {
                                names.Add(list.Title);
                            }
                        }
                    }
                    GC.Collect();
                }
            });
            return names;
        }

        internal List<string> GetEventRecvs(string siteUrl, string webUrl, string listName)
        {
            List<string> infos = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        SPList list = web.Lists[listName];
                        foreach (SPEventReceiverDefinition erd in list.EventReceivers)
                        {
                            // Each entry reads "Type: Class=..., Assembly=...;", then a CRLF, then
                            // the receiver's Id. The Guid therefore sits on its own second line,
                            // where a caller can parse it and pass it to DeleteEventRecv.
                            infos.Add(erd.Type + ": Class=" + erd.Class +
                                ", Assembly=" + erd.Assembly + ";\r\n" + erd.Id);
                        }
                    }
                }
            });
            GC.Collect();
            return infos;
        }

        internal void DeleteEventRecv(string siteUrl, string webUrl, string listName, Guid erdId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb(webUrl))
                    {
                        SPList list = web.Lists[listName];
                        // Deletes only the first definition whose Id matches, then stops
                        // enumerating the collection it has just changed. If no Id matches,
                        // nothing is deleted and no error is raised.
                        foreach (SPEventReceiverDefinition erd in list.EventReceivers)
                        {
                            if (erd.Id == erdId)
                            {
                                erd.Delete();
                                break;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Starts iisreset without a visible window and waits for it to exit, so the calling thread
        /// is blocked for the whole IIS restart.
        /// </summary>
        public static void IISReset()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                Process resetProcess = new Process();
                ProcessStartInfo psi = new ProcessStartInfo("iisreset");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                resetProcess.StartInfo = psi;
                resetProcess.Start();
                resetProcess.WaitForExit();
            });
        }

        /// <summary>
        /// Publish.GacInstall from System.EnterpriseServices.Internal installs the assembly at
        /// assemblyPath into the global assembly cache, inside the same elevated block as the other
        /// operations.
        /// </summary>
        public static void GacInstall(string assemblyPath)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                Publish publish = new Publish();
                publish.GacInstall(assemblyPath);
            });
        }
    }
}
