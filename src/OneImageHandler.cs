/*
 * HTTP module that builds the sprites listed in the "oneimage" config section when the application
 * initialises. Each element of the section names a folder and its outputs. With
 * autorefresh="true", the module also watches each folder and rebuilds that sprite when files are
 * created, deleted or renamed. It watches web.config too, so a changed section tears down all
 * watchers and reruns Init. Folder rebuilds and config reloads share one static lock.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Web;

namespace WebsiteHandler
{
    public class OneImageHandler : IHttpModule
    {
        /// <summary>
        /// The section's XML as last read. The config watcher compares the current section against
        /// it to decide whether to reload.
        /// </summary>
        private string vOneImageXML;
        private HttpApplication vApp;
        private bool vStarted;
        private FileSystemWatcher vWebConfigWatcher;
        /// <summary>
        /// Both dictionaries are keyed by the watcher's Path, which is the folder exactly as
        /// written in the config. A folder event finds its settings through the watcher that raised
        /// it.
        /// </summary>
        private Dictionary<string, FileSystemWatcher> vWatchers;
        private Dictionary<string, OneImageConfigItem> vConfigItems;
        // Every instance of the module watches the same folders and writes the same files, so
        // rebuilds and reloads take this lock one at a time.
        private static readonly object vRebuildLock = new object();

        public string OneImageXML
        {
            get
            {
                return vOneImageXML;
            }
            set
            {
                vOneImageXML = value;
            }
        }

        public bool Started
        {
            get
            {
                return vStarted;
            }
            set
            {
                vStarted = value;
            }
        }

        public FileSystemWatcher WebConfigWatcher
        {
            get
            {
                return vWebConfigWatcher;
            }
            set
            {
                vWebConfigWatcher = value;
            }
        }

        public Dictionary<string, FileSystemWatcher> Watchers
        {
            get
            {
                return vWatchers;
            }
            set
            {
                vWatchers = value;
            }
        }

        public Dictionary<string, OneImageConfigItem> ConfigItems
        {
            get
            {
                return vConfigItems;
            }
            set
            {
                vConfigItems = value;
            }
        }

        public OneImageHandler()
        {
            vOneImageXML = string.Empty;
            vStarted = false;
            vWatchers = null;
            vConfigItems = null;
        }

        public void Dispose() { }

        public void Init(HttpApplication _Context)
        {
            // vStarted stops a repeated Init on the same instance from building twice. The config
            // reload clears it before calling Init again.
            if (vStarted)
            {
                return;
            }

            vStarted = true;

            XmlDocument lDoc = null;
            bool lAutoRefresh = false;
                
            vApp = _Context;
            // The section handler returns OuterXml, so this is a string. It is null when the
            // section is absent, and then nothing is built.
            vOneImageXML = (string)ConfigurationManager.GetSection("oneimage");

            if (!string.IsNullOrEmpty(vOneImageXML))
            {
                lDoc = new XmlDocument();
                lDoc.LoadXml(vOneImageXML);

                // The autorefresh attribute sits on the section root. If it is missing or its value
                // does not parse as a boolean, TryParse leaves false, so the module falls back to a
                // one-time build.
                bool.TryParse(lDoc.FirstChild.Attributes["autorefresh"]?.Value, out lAutoRefresh);

                if (lAutoRefresh)
                {
                    // In both branches, each element must carry all four attributes, because a
                    // missing one makes its .Value lookup throw.
                    AutoRefreshing(lDoc.FirstChild.ChildNodes);
                }
                else
                {
                    LoadOnce(lDoc.FirstChild.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Builds each existing folder's sprite once without watching. Nodes whose imagedirectory
        /// does not exist are skipped silently, and so are comments.
        /// </summary>
        private void LoadOnce(XmlNodeList _Nodes)
        {
            OneImageConfigItem lItem = null;
            OneImage lOneImage = null;

            foreach (XmlNode lNode in _Nodes)
            {
                if (lNode.NodeType == XmlNodeType.Element && Directory.Exists(lNode.Attributes["imagedirectory"].Value))
                {

                    lItem = new OneImageConfigItem(lNode.Attributes["imagedirectory"].Value, lNode.Attributes["outputimagepath"].Value, lNode.Attributes["outputcsspath"].Value, lNode.Attributes["outputimagewebpath"].Value);
                    lOneImage = new OneImage();
                    lOneImage.ImageDirectory = lItem.ImageDirectory;
                    lOneImage.OutputImagePath = lItem.OutputImagePath;
                    lOneImage.OutputCssPath = lItem.OutputCssPath;
                    lOneImage.OutputImageWebPath = lItem.OutputImageWebPath;
                    lOneImage.Combine();
                }

            }
        }

        /// <summary>
        /// Builds each sprite first and only then enables its watcher, so writing the outputs at
        /// start-up raises no folder events. Two elements naming the same folder make Watchers.Add
        /// throw, since the path is the key.
        /// </summary>
        private void AutoRefreshing(XmlNodeList _Nodes)
        {
            OneImageConfigItem lItem = null;
            FileSystemWatcher lWatcher = null;
            OneImage lOneImage = null;
            string lWebConfigPath = string.Empty;

            vConfigItems = new Dictionary<string, OneImageConfigItem>();
            Watchers = new Dictionary<string, FileSystemWatcher>();

            foreach (XmlNode lNode in _Nodes)
            {
                if (lNode.NodeType == XmlNodeType.Element && Directory.Exists(lNode.Attributes["imagedirectory"].Value))
                {

                    lWatcher = new FileSystemWatcher(lNode.Attributes["imagedirectory"].Value);
                    // Changed is not subscribed, so editing an image in place without renaming it
                    // does not trigger a rebuild.
                    lWatcher.Created += new FileSystemEventHandler(Watcher_Changed);
                    lWatcher.Deleted += new FileSystemEventHandler(Watcher_Changed);
                    lWatcher.Renamed += new RenamedEventHandler(Watcher_Changed);
                    Watchers.Add(lWatcher.Path, lWatcher);

                    lItem = new OneImageConfigItem(lNode.Attributes["imagedirectory"].Value, lNode.Attributes["outputimagepath"].Value, lNode.Attributes["outputcsspath"].Value, lNode.Attributes["outputimagewebpath"].Value);
                    vConfigItems.Add(lWatcher.Path, lItem);

                    lOneImage = new OneImage();
                    lOneImage.ImageDirectory = lItem.ImageDirectory;
                    lOneImage.OutputImagePath = lItem.OutputImagePath;
                    lOneImage.OutputCssPath = lItem.OutputCssPath;
                    lOneImage.OutputImageWebPath = lItem.OutputImageWebPath;
                    lOneImage.Combine();

                    lWatcher.EnableRaisingEvents = true;
                }
            }

            lWebConfigPath = vApp.Context.Server.MapPath("web.config");
            // Strips the ten characters of "web.config" from the mapped path, leaving the
            // application folder with its trailing separator. For example, "...\site\web.config"
            // becomes "...\site\".
            lWebConfigPath = lWebConfigPath.Substring(0, lWebConfigPath.Length - 10);

            vWebConfigWatcher = new FileSystemWatcher(lWebConfigPath);
            vWebConfigWatcher.Filter = "web.config";
            // Only last-write changes to that single file raise events.
            vWebConfigWatcher.NotifyFilter = NotifyFilters.LastWrite;
            vWebConfigWatcher.Changed += new FileSystemEventHandler(WebConfigWatcher_Changed);
            vWebConfigWatcher.EnableRaisingEvents = true;
        }

        private void WebConfigWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (vRebuildLock)
            {
                // An event that waited while a reload let this watcher go is ignored.
                if (sender != WebConfigWatcher)
                {
                    return;
                }

                WebConfigWatcher.EnableRaisingEvents = false;

                // The raw XML strings are compared, so any edit to the section text triggers a
                // reload. Edits elsewhere in web.config only re-enable the watcher.
                if (vOneImageXML != (string)ConfigurationManager.GetSection("oneimage"))
                {
                    vOneImageXML = (string)ConfigurationManager.GetSection("oneimage");

                    foreach (FileSystemWatcher lWatcher in vWatchers.Values)
                    {
                        lWatcher.Dispose();
                    }

                    vWatchers.Clear();

                    WebConfigWatcher.Dispose();
                    WebConfigWatcher = null;
                    vConfigItems.Clear();

                    vStarted = false;
                    Init(vApp);
                }
                else
                {
                    // After a reload the old watcher is disposed, and Init has already enabled the
                    // new one.
                    WebConfigWatcher.EnableRaisingEvents = true;
                }
            }
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            OneImage lOneImage = null;
            FileSystemWatcher lWatcher = (FileSystemWatcher)sender;
            string lKeyPath = lWatcher.Path;

            lock (vRebuildLock)
            {
                // An event that waited while a reload disposed this watcher is ignored.
                if (!vWatchers.ContainsValue(lWatcher))
                {
                    return;
                }

                // Raising is switched off during the rebuild, because the rebuild's own writes
                // into the folder would otherwise raise further events on this watcher.
                lWatcher.EnableRaisingEvents = false;

                if (vConfigItems.ContainsKey(lKeyPath))
                {
                    // Skips events for the output PNG itself. The test is an exact string match,
                    // so it only catches them when OutputImagePath is written in the same form the
                    // watcher reports as FullPath.
                    if (e.FullPath != vConfigItems[lKeyPath].OutputImagePath)
                    {
                        lOneImage = new OneImage();
                        lOneImage.ImageDirectory = vConfigItems[lKeyPath].ImageDirectory;
                        lOneImage.OutputImagePath = vConfigItems[lKeyPath].OutputImagePath;
                        lOneImage.OutputCssPath = vConfigItems[lKeyPath].OutputCssPath;
                        lOneImage.OutputImageWebPath = vConfigItems[lKeyPath].OutputImageWebPath;
                        try
                        {
                            lOneImage.Combine();
                        }
                        catch
                        {
                            // A rebuild that fails, say on an image that cannot be read, keeps the
                            // last sprite; the folder's next event rebuilds again.
                        }
                    }
                }

                lWatcher.EnableRaisingEvents = true;
            }
        }
    }
}
