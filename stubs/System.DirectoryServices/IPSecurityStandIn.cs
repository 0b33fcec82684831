// Stand-in for the IIS metabase IPSecurity object (IIsIPSecuritySetting), the value of an IIS
// virtual directory's "IPSecurity" property; callers use it by reflection as they do the COM object.
namespace System.DirectoryServices
{
    /// <summary>
    /// IP restrictions of an IIS virtual directory: entries are strings like "127.0.0.1, 255.255.255.255".
    /// </summary>
    public class IPSecurityStandIn
    {
        /// <summary>Whether addresses not listed are granted access.</summary>
        public bool GrantByDefault { get; set; } = true;

        /// <summary>The addresses granted access (when GrantByDefault is false).</summary>
        public object[] IPGrant { get; set; } = new object[0];

        internal IPSecurityStandIn Clone()
        {
            // Only GrantByDefault and IPGrant exist in this stub. The metabase object also has
            // IPDeny, DomainGrant and DomainDeny.
            return new IPSecurityStandIn
            {
                GrantByDefault = GrantByDefault,
                IPGrant = (object[])(IPGrant ?? new object[0]).Clone()
            };
        }
    }
}
