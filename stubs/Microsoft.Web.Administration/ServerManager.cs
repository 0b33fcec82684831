// Stand-in for Microsoft.Web.Administration (IIS 7's configuration API, not served by NuGet),
// over an applicationHost.config-like XML file named by the appSettings key "applicationHostStandInFile"
// (relative to the application's folder; "applicationHost.config" there when the key is absent).
// Each ServerManager works on its own copy of the document until CommitChanges writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Entry point: the loaded configuration file, its sites and its sections.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private static readonly object sync = new object();
        private readonly string file;
        private readonly XDocument doc;

        public ServerManager()
        {
            string name = ConfigurationManager.AppSettings["applicationHostStandInFile"];
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, String.IsNullOrEmpty(name) ? "applicationHost.config" : name);
            lock (sync)
            {
                doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(
                    new XElement("configuration", new XElement("system.applicationHost", new XElement("sites",
                        new XElement("site", new XAttribute("name", "Default Web Site"), new XAttribute("id", "1"),
                            new XElement("application", new XAttribute("path", "/"),
                                new XElement("virtualDirectory", new XAttribute("path", "/"),
                                    new XAttribute("physicalPath", @"%SystemDrive%\inetpub\wwwroot"))))))));
            }
        }

        public SiteCollection Sites
        {
            get
            {
                XElement host = doc.Root.Element("system.applicationHost");
                return new SiteCollection { el = (host == null ? null : host.Element("sites")) ?? new XElement("sites") };
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration { root = doc.Root };
        }

        public void CommitChanges()
        {
            lock (sync)
            {
                doc.Save(file);
            }
        }

        public void Dispose() { }

        /// <summary>
        /// Case-insensitive comparison of names and paths, as IIS does.
        /// </summary>
        internal static bool Same(XElement e, string attribute, string value)
        {
            return String.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The &lt;site&gt; entries of &lt;sites&gt;.
    /// </summary>
    public class SiteCollection : IEnumerable<Site>
    {
        internal XElement el;

        public Site this[string name]
        {
            get { return this.FirstOrDefault(s => String.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return el.Elements("site").Select(e => new Site { el = e }).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A &lt;site&gt; element.
    /// </summary>
    public class Site
    {
        internal XElement el;

        public string Name { get { return (string)el.Attribute("name"); } }

        public ApplicationCollection Applications { get { return new ApplicationCollection { el = el }; } }
    }

    /// <summary>
    /// The &lt;application&gt; entries of a site.
    /// </summary>
    public class ApplicationCollection : IEnumerable<Application>
    {
        internal XElement el;

        public Application this[int index] { get { return this.ElementAt(index); } }

        public IEnumerator<Application> GetEnumerator()
        {
            return el.Elements("application").Select(e => new Application { el = e }).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// An &lt;application&gt; element.
    /// </summary>
    public class Application
    {
        internal XElement el;

        public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection { el = el }; } }
    }

    /// <summary>
    /// The &lt;virtualDirectory&gt; entries of an application.
    /// </summary>
    public class VirtualDirectoryCollection : IEnumerable<VirtualDirectory>
    {
        internal XElement el;

        public VirtualDirectory this[string path]
        {
            get
            {
                XElement e = el.Elements("virtualDirectory").FirstOrDefault(v => ServerManager.Same(v, "path", path));
                return e == null ? null : new VirtualDirectory { el = e };
            }
        }

        public VirtualDirectory Add(string path, string physicalPath)
        {
            XElement e = new XElement("virtualDirectory", new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
            el.Add(e);
            return new VirtualDirectory { el = e };
        }

        public void Remove(VirtualDirectory element)
        {
            if (element.el.Parent == el)
            {
                element.el.Remove();
            }
        }

        public IEnumerator<VirtualDirectory> GetEnumerator()
        {
            return el.Elements("virtualDirectory").Select(e => new VirtualDirectory { el = e }).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A &lt;virtualDirectory&gt; element.
    /// </summary>
    public class VirtualDirectory
    {
        internal XElement el;

        public string Path
        {
            get { return (string)el.Attribute("path"); }
            set { el.SetAttributeValue("path", value); }
        }

        public string PhysicalPath
        {
            get { return (string)el.Attribute("physicalPath"); }
            set { el.SetAttributeValue("physicalPath", value); }
        }
    }

    /// <summary>
    /// The sections of the document, globally or per &lt;location path="..."&gt;.
    /// </summary>
    public class Configuration
    {
        internal XElement root;

        /// <summary>
        /// This reads only the location element's own contents and creates that element when it is
        /// missing; unlike the real API, it does not merge in values inherited from the global
        /// configuration or from a parent location.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = root.Elements("location").FirstOrDefault(l => ServerManager.Same(l, "path", locationPath));
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
            return Section(location, sectionPath);
        }

        public void RenameLocationPath(string locationPath, string newLocationPath)
        {
            foreach (XElement l in Below(locationPath))
            {
                l.SetAttributeValue("path", newLocationPath + ((string)l.Attribute("path")).Substring(locationPath.Length));
            }
        }

        public void RemoveLocationPath(string locationPath)
        {
            Below(locationPath).Remove();
        }

        /// <summary>
        /// The locations at locationPath and below it.
        /// </summary>
        private List<XElement> Below(string locationPath)
        {
            return root.Elements("location").Where(l => ServerManager.Same(l, "path", locationPath)
                || ((string)l.Attribute("path") ?? "").StartsWith(locationPath + "/", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// The nested elements named by the segments of sectionPath under parent, created when missing.
        /// </summary>
        private static ConfigurationSection Section(XElement parent, string sectionPath)
        {
            foreach (string name in sectionPath.Split('/'))
            {
                XElement child = parent.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    parent.Add(child);
                }
                parent = child;
            }
            return new ConfigurationSection { el = parent };
        }
    }

    /// <summary>
    /// An element of a section: its attributes, as strings, and its collection of &lt;add&gt; entries.
    /// </summary>
    public class ConfigurationElement
    {
        internal XElement el;

        public object this[string attributeName]
        {
            get { return GetAttributeValue(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        /// <summary>
        /// This always returns the attribute's text, or null when the attribute is absent.
        /// Microsoft.Web.Administration instead returns a value typed by the IIS schema, such as
        /// bool or int, and the schema default for an absent attribute, so a caller that casts the
        /// result gets a string here.
        /// </summary>
        public object GetAttributeValue(string attributeName)
        {
            return (string)el.Attribute(attributeName);
        }

        /// <summary>
        /// Any attribute name is written without a schema check, whereas the real API rejects
        /// attributes that the section does not define.
        /// </summary>
        public void SetAttributeValue(string attributeName, object value)
        {
            el.SetAttributeValue(attributeName, value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection { el = el };
        }
    }

    /// <summary>
    /// A configuration section.
    /// </summary>
    public class ConfigurationSection : ConfigurationElement
    {
    }

    /// <summary>
    /// The &lt;add&gt; entries of an element.
    /// </summary>
    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement { el = new XElement(elementTagName) };
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            el.Add(element.el);
            return element;
        }

        public void Clear()
        {
            el.Elements("add").Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return el.Elements("add").Select(e => new ConfigurationElement { el = e }).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
