// Stand-in for ADSI (WinNT and IIS providers): the tree of ADSI objects, kept in one XML file
// (appSettings "adsiStandInFile", default "adsi.xml" in the application base folder).
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// One ADSI object of the stand-in tree. Group membership is kept as member nodes (saved as their paths).
    /// </summary>
    internal class AdsiNode
    {
        public string Name, SchemaClass;
        public AdsiNode Parent;
        public readonly List<AdsiNode> Children = new List<AdsiNode>();
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly List<AdsiNode> Members = new List<AdsiNode>();

        public AdsiNode(string name, string schemaClass)
        {
            Name = name;
            SchemaClass = schemaClass;
        }

        public AdsiNode Child(string name)
        {
            return Children.FirstOrDefault(c => AdsiTree.Is(c.Name, name));
        }

        public AdsiNode Add(AdsiNode child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }

        /// <summary>False once the node or an ancestor was removed from the tree.</summary>
        public bool IsAttached
        {
            get
            {
                AdsiNode n = this;
                while (n.Parent != null) n = n.Parent;
                return n == AdsiTree.Root;
            }
        }

        /// <summary>The canonical ADsPath, e.g. WinNT://MACHINE/user or IIS://localhost/MSFTPSVC/1/Root.</summary>
        public string Path
        {
            get
            {
                var names = new List<string>();
                for (AdsiNode n = this; n.Parent != null; n = n.Parent) names.Insert(0, n.Name);
                return names.Count == 1 ? names[0] : names[0] + "//" + String.Join("/", names.Skip(1));
            }
        }

        public IEnumerable<AdsiNode> Subtree()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.Subtree()));
        }
    }

    /// <summary>
    /// The in-memory tree (loaded once per AppDomain) and its file. Callers hold <see cref="Sync"/>.
    /// </summary>
    internal static class AdsiTree
    {
        public static readonly object Sync = new object();
        private static AdsiNode root;
        private static string file;

        public static bool Is(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static COMException NotFound(object what)
        {
            return new COMException(String.Format("The directory object {0} does not exist.", what), unchecked((int)0x80070003));
        }

        public static COMException AlreadyExists(string name)
        {
            return new COMException(String.Format("The object {0} already exists.", name), unchecked((int)0x80071392));
        }

        public static AdsiNode Root
        {
            get
            {
                if (root == null)
                {
                    Load();
                }
                return root;
            }
        }

        /// <summary>Finds the node of an ADsPath ("Scheme://a/b,Class"); null when missing.</summary>
        public static AdsiNode Find(string path)
        {
            int colon = path == null ? -1 : path.IndexOf(':');
            if (colon < 0)
            {
                return null;
            }
            AdsiNode n = Root.Child(path.Substring(0, colon + 1));
            foreach (string segment in path.Substring(colon + 1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (n == null) break;
                // The ",Class" suffix of a segment is cut off and the class is never checked, so a
                // name matches whatever object has it, unlike the WinNT provider, which uses the
                // suffix to bind only to an object of that class.
                int comma = segment.IndexOf(',');
                n = n.Child(comma < 0 ? segment : segment.Substring(0, comma));
            }
            return n;
        }

        public static void Save()
        {
            new XElement("adsi", Root.Children.Select(Write)).Save(file);
        }

        private static void Load()
        {
            string setting = ConfigurationManager.AppSettings["adsiStandInFile"];
            file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, String.IsNullOrEmpty(setting) ? "adsi.xml" : setting);
            root = new AdsiNode("", "");
            if (!File.Exists(file))
            {
                Seed();
                return;
            }
            var members = new List<KeyValuePair<AdsiNode, string>>();
            foreach (XElement e in XElement.Load(file).Elements("entry"))
            {
                root.Add(Read(e, members));
            }
            foreach (var m in members)
            {
                AdsiNode member = Find(m.Value);
                if (member != null) m.Key.Members.Add(member);
            }
        }

        /// <summary>
        /// Without a saved file the tree starts from this fixed set of objects (the local computer
        /// with no accounts, plus one FTP site and one web site under localhost), unlike real ADSI,
        /// where the WinNT and IIS providers report the machine's actual accounts and IIS
        /// configuration.
        /// </summary>
        private static void Seed()
        {
            root.Add(new AdsiNode("WinNT:", "Namespace")).Add(new AdsiNode(Environment.MachineName, "Computer"));
            AdsiNode iis = root.Add(new AdsiNode("IIS:", "Namespace")).Add(new AdsiNode("localhost", "IIsComputer"));
            AdsiNode ftpRoot = iis.Add(new AdsiNode("MSFTPSVC", "IIsFtpService")).Add(Server("IIsFtpServer", "Default FTP Site"))
                .Add(new AdsiNode("Root", "IIsFtpVirtualDir"));
            ftpRoot.Properties["Path"] = "";
            ftpRoot.Properties["AccessFlags"] = 1;
            iis.Add(new AdsiNode("W3SVC", "IIsWebService")).Add(Server("IIsWebServer", "Default Web Site"))
                .Add(new AdsiNode("Root", "IIsWebVirtualDir"));
        }

        private static AdsiNode Server(string schemaClass, string comment)
        {
            var server = new AdsiNode("1", schemaClass);
            server.Properties["ServerComment"] = comment;
            server.Properties["ServerState"] = 2;
            return server;
        }

        private static AdsiNode Read(XElement e, List<KeyValuePair<AdsiNode, string>> members)
        {
            var n = new AdsiNode((string)e.Attribute("name"), (string)e.Attribute("class"));
            foreach (XElement p in e.Elements("property"))
            {
                n.Properties[(string)p.Attribute("name")] = ReadValue(p);
            }
            foreach (XElement m in e.Elements("member"))
            {
                members.Add(new KeyValuePair<AdsiNode, string>(n, m.Value));
            }
            foreach (XElement c in e.Elements("entry"))
            {
                n.Add(Read(c, members));
            }
            return n;
        }

        private static object ReadValue(XElement p)
        {
            switch ((string)p.Attribute("type"))
            {
                case "int": return (int)p;
                case "bool": return (bool)p;
                case "IPSecurity":
                    return new IPSecurityStandIn
                    {
                        GrantByDefault = (bool)p.Attribute("grantByDefault"),
                        IPGrant = p.Elements("grant").Select(g => (object)g.Value).ToArray()
                    };
                default: return p.Value;
            }
        }

        private static XElement Write(AdsiNode n)
        {
            return new XElement("entry", new XAttribute("name", n.Name), new XAttribute("class", n.SchemaClass),
                n.Properties.Select(p => WriteValue(p.Key, p.Value)),
                n.Members.Select(m => new XElement("member", m.Path)),
                n.Children.Select(Write));
        }

        private static XElement WriteValue(string name, object value)
        {
            var ipSec = value as IPSecurityStandIn;
            var e = new XElement("property", new XAttribute("name", name),
                new XAttribute("type", value is int ? "int" : value is bool ? "bool" : ipSec != null ? "IPSecurity" : "string"));
            if (ipSec == null)
            {
                e.Add(value);
            }
            else
            {
                e.Add(new XAttribute("grantByDefault", ipSec.GrantByDefault),
                    (ipSec.IPGrant ?? new object[0]).Select(g => new XElement("grant", g)));
            }
            return e;
        }
    }
}
