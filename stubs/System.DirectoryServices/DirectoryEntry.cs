// Stand-in for System.DirectoryServices (ADSI): the WinNT provider (the Windows account database)
// and the IIS provider (the IIS metabase), which Mono's System.DirectoryServices lacks.
// One tree of entries kept in an XML file named by the appSettings key "adsiStandInFile" (see AdsiTree).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// An ADSI object: a node of the stand-in's tree, addressed by its ADsPath.
    /// </summary>
    public class DirectoryEntry : System.ComponentModel.Component
    {
        private readonly string path;
        private AdsiNode node;
        private AdsiNode newParent;
        private string newName, newClass;
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntry(string path) { this.path = path; }

        /// <summary>
        /// This stub accepts only another DirectoryEntry and throws ArgumentException for anything
        /// else, unlike System.DirectoryServices, which wraps a native ADSI COM object such as the
        /// items of a Members or Groups collection.
        /// </summary>
        public DirectoryEntry(object adsObject)
        {
            var entry = adsObject as DirectoryEntry;
            if (entry == null)
            {
                throw new ArgumentException("Not an ADSI object.", "adsObject");
            }
            path = entry.path;
            node = entry.node;
        }

        internal DirectoryEntry(AdsiNode node) { this.node = node; }

        /// <summary>An entry added by Children.Add: it exists once committed.</summary>
        internal DirectoryEntry(AdsiNode parent, string name, string schemaClassName)
        {
            newParent = parent;
            newName = name;
            newClass = schemaClassName;
        }

        private bool IsNew { get { return node == null && newParent != null; } }

        /// <summary>The node of this entry, bound at first use (call under AdsiTree.Sync).</summary>
        internal AdsiNode Bind()
        {
            if (node == null && newParent == null)
            {
                node = AdsiTree.Find(path);
            }
            if (node == null || !node.IsAttached)
            {
                throw AdsiTree.NotFound(Path);
            }
            return node;
        }

        public static bool Exists(string path) { lock (AdsiTree.Sync) return AdsiTree.Find(path) != null; }

        public string Path
        {
            get
            {
                lock (AdsiTree.Sync)
                {
                    AdsiNode n = node ?? (newParent == null ? AdsiTree.Find(path) : null);
                    return n != null && n.IsAttached ? n.Path : IsNew ? newParent.Path + "/" + newName : path ?? (n != null ? n.Name : null);
                }
            }
        }

        public string Name { get { lock (AdsiTree.Sync) return IsNew ? newName : Bind().Name; } }

        public string SchemaClassName { get { lock (AdsiTree.Sync) return IsNew ? newClass : Bind().SchemaClass; } }

        public DirectoryEntry Parent { get { lock (AdsiTree.Sync) return new DirectoryEntry(IsNew ? newParent : Bind().Parent); } }

        public DirectoryEntries Children { get { return new DirectoryEntries(this); } }

        public PropertyCollection Properties { get { return new PropertyCollection(this); } }

        /// <summary>The pending value, else the stored one; an IIS virtual directory has a default IPSecurity.</summary>
        internal object GetProperty(string name)
        {
            lock (AdsiTree.Sync)
            {
                object value;
                if (!pending.TryGetValue(name, out value) && !IsNew)
                {
                    Bind().Properties.TryGetValue(name, out value);
                }
                if (value == null && AdsiTree.Is(name, "IPSecurity") && AdsiTree.Is(SchemaClassName, "IIsFtpVirtualDir"))
                {
                    value = new IPSecurityStandIn();
                }
                var ipSec = value as IPSecurityStandIn;
                return ipSec != null ? ipSec.Clone() : value;
            }
        }

        internal void SetProperty(string name, object value)
        {
            lock (AdsiTree.Sync) pending[name] = value;
        }

        public object Invoke(string methodName, params object[] args)
        {
            lock (AdsiTree.Sync)
            {
                string schemaClass = SchemaClassName;
                object arg = args != null && args.Length > 0 ? args[0] : null;
                Func<string, string, bool> call = (method, cls) => AdsiTree.Is(methodName, method) && AdsiTree.Is(schemaClass, cls);

                if (call("SetPassword", "User"))
                {
                    // SetPassword here only stores an SHA-1 hex digest as a readable PasswordHash
                    // property of the node; the WinNT provider sets the account's real Windows
                    // password and exposes no such property.
                    byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes((string)arg));
                    string hex = BitConverter.ToString(hash).Replace("-", "");
                    if (IsNew)
                    {
                        pending["PasswordHash"] = hex;
                        return null;
                    }
                    Bind().Properties["PasswordHash"] = hex;
                }
                else if (call("Add", "Group") || call("Remove", "Group"))
                {
                    AdsiNode group = Bind(), member = AdsiTree.Find(arg as string);
                    if (member == null || member.Parent != group.Parent || !AdsiTree.Is(member.SchemaClass, "User"))
                    {
                        throw AdsiTree.NotFound(arg);
                    }
                    if (AdsiTree.Is(methodName, "Add")) group.Members.Add(member); else group.Members.Remove(member);
                }
                else if (call("Members", "Group"))
                {
                    // Members and Groups return a List of DirectoryEntry here, where the real
                    // Invoke hands back a COM collection object.
                    return Bind().Members.Select(m => new DirectoryEntry(m)).ToList();
                }
                else if (call("Groups", "User"))
                {
                    AdsiNode user = Bind();
                    return user.Parent.Children.Where(g => g.Members.Contains(user)).Select(g => new DirectoryEntry(g)).ToList();
                }
                else if (call("Start", "IIsFtpServer") || call("Start", "IIsWebServer") || call("Stop", "IIsFtpServer") || call("Stop", "IIsWebServer"))
                {
                    // Start and Stop only write ServerState into the stored tree; unlike IIS
                    // through ADSI, no FTP or web server actually starts or stops.
                    Bind().Properties["ServerState"] = AdsiTree.Is(methodName, "Start") ? 2 : 4;
                }
                // A method name that matches no branch above does nothing and returns null here,
                // whereas the real Invoke calls the named ADSI method through COM and fails when
                // the object has no such method.
                AdsiTree.Save();
                return null;
            }
        }

        public void Rename(string newName)
        {
            lock (AdsiTree.Sync)
            {
                AdsiNode n = Bind(), other = n.Parent.Child(newName);
                if (other != null && other != n)
                {
                    throw AdsiTree.AlreadyExists(newName);
                }
                n.Name = newName;
                AdsiTree.Save();
            }
        }

        public void CommitChanges()
        {
            lock (AdsiTree.Sync)
            {
                if (IsNew)
                {
                    if (!newParent.IsAttached)
                    {
                        throw AdsiTree.NotFound(newParent.Name);
                    }
                    if (newParent.Child(newName) != null)
                    {
                        throw AdsiTree.AlreadyExists(newName);
                    }
                    node = newParent.Add(new AdsiNode(newName, newClass));
                    newParent = null;
                }
                AdsiNode n = Bind();
                foreach (KeyValuePair<string, object> p in pending)
                {
                    var ipSec = p.Value as IPSecurityStandIn;
                    if (p.Value == null) n.Properties.Remove(p.Key); else n.Properties[p.Key] = ipSec != null ? ipSec.Clone() : p.Value;
                }
                pending.Clear();
                AdsiTree.Save();
            }
        }
    }

    /// <summary>
    /// The children of an entry.
    /// </summary>
    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry owner;

        internal DirectoryEntries(DirectoryEntry owner) { this.owner = owner; }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            lock (AdsiTree.Sync) return new DirectoryEntry(owner.Bind(), name, schemaClassName);
        }

        /// <summary>Deletes the child with its subtree, and its users from the groups.</summary>
        public void Remove(DirectoryEntry entry)
        {
            lock (AdsiTree.Sync)
            {
                AdsiNode parent = owner.Bind(), child = entry.Bind();
                if (child.Parent != parent)
                {
                    throw AdsiTree.NotFound(entry.Path);
                }
                parent.Children.Remove(child);
                child.Parent = null;
                var gone = new HashSet<AdsiNode>(child.Subtree());
                foreach (AdsiNode n in AdsiTree.Root.Subtree())
                {
                    n.Members.RemoveAll(gone.Contains);
                }
                AdsiTree.Save();
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (AdsiTree.Sync) return owner.Bind().Children.Select(c => new DirectoryEntry(c)).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// The properties of an entry.
    /// </summary>
    public class PropertyCollection
    {
        private readonly DirectoryEntry owner;

        internal PropertyCollection(DirectoryEntry owner) { this.owner = owner; }

        public PropertyValueCollection this[string propertyName] { get { return new PropertyValueCollection(owner, propertyName); } }
    }

    /// <summary>
    /// The value of one property: values are string, int, bool or <see cref="IPSecurityStandIn"/>.
    /// </summary>
    public class PropertyValueCollection
    {
        private readonly DirectoryEntry owner;
        private readonly string name;

        internal PropertyValueCollection(DirectoryEntry owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public object Value { get { return owner.GetProperty(name); } set { owner.SetProperty(name, value); } }
    }
}
