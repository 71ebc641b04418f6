/*
 * xUnit tests that drive LauncherSubject against the stub farm and check the strings the Launcher
 * shows: site URLs, web URLs, list titles, receiver classes and receiver lines. They expect the
 * farm file to hold the intranet and localhost site collections and the webs and lists named here,
 * and a receiver enrolled by one test stays in the process's memory after that test ends.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Xunit;

namespace Torlano.Launcher.Tests
{
    public class OrderReceiver : SPItemEventReceiver { }

    /// <summary>
    /// These two also derive from SPItemEventReceiver, but the expected class list holds only
    /// OrderReceiver, since one is abstract and the other is not public.
    /// </summary>
    public abstract class AbstractReceiver : SPItemEventReceiver { }

    class HiddenReceiver : SPItemEventReceiver { }

    public class LauncherSubjectTests
    {
        readonly LauncherSubject subject = new LauncherSubject();

        [Fact]
        public void SitesOfAWebApplicationFallBackToLocalhost()
        {
            Assert.Equal(new[] { "http://intranet" }, subject.GetSiteUrl("http://intranet/"));
            // The trailing slash on the intranet URL is expected to be dropped, and a blank URL is
            // expected to fall back to localhost, giving both of its site collections.
            Assert.Equal(new[] { "http://localhost", "http://localhost/sites/team" }, subject.GetSiteUrl(" "));
        }

        [Fact]
        public void WebsAndListsNeedTheirFields()
        {
            Assert.Equal(new[] { "/sites/team", "/sites/team/projects" }, subject.GetWebsUrl("http://localhost/sites/team"));
            Assert.Equal(new[] { "Shared Documents", "Announcements" }, subject.GetListsName("http://localhost", "/"));
            Assert.Empty(subject.GetWebsUrl(""));
            // A blank web URL is expected to give no lists rather than an exception.
            Assert.Empty(subject.GetListsName("http://localhost", " "));
        }

        [Fact]
        public void ReceiverClassesArePublicConcreteSubclasses()
        {
            // The result is the assembly's full name followed by its qualifying class names, the
            // same layout LoadAssembly splits.
            Assert.Equal(new[] { typeof(OrderReceiver).Assembly.FullName, typeof(OrderReceiver).FullName },
                subject.GetAssemblyInfo(typeof(OrderReceiver).Assembly.Location));
        }

        [Fact]
        public void EnrolListAndDeleteReceivers()
        {
            string dll = typeof(OrderReceiver).Assembly.FullName, cls = typeof(OrderReceiver).FullName;
            subject.EnrolEvent("http://localhost/sites/team", "/sites/team/projects", "Project Issues", dll, cls,
                new List<SPEventReceiverType> { SPEventReceiverType.ItemAdding, SPEventReceiverType.ItemDeleted });
            List<string> receivers = subject.GetEventRecvs("http://localhost/sites/team", "/sites/team/projects", "Project Issues");
            Assert.Equal(2, receivers.Count);
            // Each receiver line reads type, class and assembly, then CRLF, then the receiver's
            // Id, the text the Launcher's Delete parses.
            Assert.StartsWith("ItemAdding: Class=" + cls + ", Assembly=" + dll + ";\r\n", receivers[0]);

            Guid id = new Guid(receivers[0].Substring(receivers[0].LastIndexOf('\n') + 1));
            subject.DeleteEventRecv("http://localhost/sites/team", "/sites/team/projects", "Project Issues", id);
            // Deleting the first receiver must leave only the second, with its line unchanged.
            Assert.Equal(new[] { receivers[1] },
                subject.GetEventRecvs("http://localhost/sites/team", "/sites/team/projects", "Project Issues"));
        }
    }
}
