/*
 * A Windows Forms window for managing list event receivers in a SharePoint farm: a web application
 * URL fills the site collection box, and each selection in sites, webs and lists refills the next
 * box, ending with the chosen list's receivers. Loading an assembly lists its receiver classes,
 * Enrol adds the chosen class for each checked event type, and Delete removes the selected
 * receiver by the Guid at the end of its text. Every SharePoint call goes through the one
 * LauncherSubject field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SharePoint;

namespace Torlano.Launcher
{
    class Launcher : Form
    {
        readonly LauncherSubject subject = new LauncherSubject();
        readonly TextBox webAppUrl = new TextBox { Text = "http://localhost", Width = 300 };
        readonly TextBox assemblyPath = new TextBox { Width = 300 };
        /// <summary>
        /// Cascading selection boxes, each refilled through Fill when the box before it changes
        /// selection.
        /// </summary>
        readonly ListBox sites = Choice(), webs = Choice(), lists = Choice(), classes = Choice(), receivers = Choice();
        readonly CheckedListBox types = new CheckedListBox { Width = 300, Height = 100 };
        /// <summary>
        /// Set only by LoadAssembly, so an Enrol before the Assembly button is pressed passes an
        /// empty assembly name.
        /// </summary>
        string dll = "";

        public Launcher()
        {
            Text = "Torlano Launcher";
            Width = 660;
            Height = 640;
            receivers.Width = 600;
            // Items hold the boxed enum values themselves, which is what lets Enrol cast
            // CheckedItems straight back to SPEventReceiverType.
            types.Items.AddRange(Enum.GetValues(typeof(SPEventReceiverType)).Cast<object>().ToArray());
            sites.SelectedIndexChanged += (s, e) => Fill(webs, subject.GetWebsUrl(sites.Text));
            webs.SelectedIndexChanged += (s, e) => Fill(lists, subject.GetListsName(sites.Text, webs.Text));
            lists.SelectedIndexChanged += (s, e) => ShowReceivers();
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            panel.Controls.AddRange(new Control[] {
                webAppUrl, MakeButton("Sites", () => Fill(sites, subject.GetSiteUrl(webAppUrl.Text))),
                sites, webs, lists,
                assemblyPath, MakeButton("Assembly", LoadAssembly), classes, types, MakeButton("Enrol", Enrol),
                receivers, MakeButton("Delete", Delete),
                MakeButton("GAC Install", () => LauncherSubject.GacInstall(assemblyPath.Text)) });
            Controls.Add(panel);
        }

        void ShowReceivers()
        {
            // With no list selected the receiver box is just emptied, so subject is never asked
            // about a blank list title.
            Fill(receivers, lists.Text == "" ? new List<string>() :
                subject.GetEventRecvs(sites.Text, webs.Text, lists.Text));
        }

        void LoadAssembly()
        {
            List<string> info = subject.GetAssemblyInfo(assemblyPath.Text);
            // The first entry is the assembly's full name and the rest are class names, so an
            // empty result throws here.
            dll = info[0];
            Fill(classes, info.Skip(1).ToList());
        }

        void Enrol()
        {
            subject.EnrolEvent(sites.Text, webs.Text, lists.Text, dll, classes.Text,
                types.CheckedItems.Cast<SPEventReceiverType>().ToList());
            // Refreshing from subject shows the new receivers with their Ids, which Delete needs.
            ShowReceivers();
        }

        void Delete()
        {
            string text = receivers.Text;
            // A receiver line ends with a line break and then its Id, so the text after the last
            // '\n' is the Guid; with nothing selected the text is empty and new Guid throws
            // FormatException.
            subject.DeleteEventRecv(sites.Text, webs.Text, lists.Text,
                new Guid(text.Substring(text.LastIndexOf('\n') + 1)));
            ShowReceivers();
        }

        static void Fill(ListBox box, List<string> items)
        {
            // Clearing the selection before the items keeps the box from pointing at an index that
            // no longer exists.
            box.SelectedIndex = -1;
            box.Items.Clear();
            box.Items.AddRange(items.ToArray());
        }

        static ListBox Choice() => new ListBox { Width = 300, Height = 80 };

        static Button MakeButton(string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            // Discards the sender and event args so callers can pass any parameterless action.
            button.Click += (s, e) => click();
            return button;
        }
    }
}
