// Stand-in for System.DirectoryServices.DirectoryEntry (ADSI, Windows only): the members this
// project calls, talking LDAP to a real directory through System.DirectoryServices.Protocols.
// ADsPaths: LDAP://server[:port]/DN, LDAP://server (the server's default naming context) and
// serverless LDAP://DN or LDAP://<GUID=...>, which go to the directory on this machine.
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        readonly string _username;
        readonly string _password;
        readonly string _server;
        PropertyCollection _properties;

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            _username = username;
            _password = password;

            var match = Regex.Match(path ?? "", "^LDAP://(?:([^/<=]+)(?:/|$))?(.*)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Unknown ADsPath: " + path, nameof(path));
            _server = match.Groups[1].Success ? match.Groups[1].Value : null;
            DistinguishedName = match.Groups[2].Value;
        }

        public string Path { get; }

        public Guid Guid => new Guid((byte[]) Properties["objectGUID"].Value);

        /// <summary>Every attribute of the object, read on first use; throws when the object is not there.</summary>
        public PropertyCollection Properties => _properties ??= Load();

        public DirectoryEntry Parent
        {
            get
            {
                var dn = (string) Properties["distinguishedName"].Value;
                var comma = Regex.Match(dn, @"(?<!\\),");
                return CreateEntry(dn.Substring(comma.Index + 1));
            }
        }

        internal string DistinguishedName { get; private set; }

        internal DirectoryEntry CreateEntry(string distinguishedName)
        {
            return new DirectoryEntry("LDAP://" + (_server == null ? "" : _server + "/") + distinguishedName, _username, _password);
        }

        /// <summary>A new bound connection; an empty DN becomes the server's default naming context.</summary>
        internal LdapConnection Connect()
        {
            var hostAndPort = (_server ?? "localhost").Split(':');
            var identifier = new LdapDirectoryIdentifier(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 389);
            // Without a username this stub binds anonymously, and with one it uses a simple
            // (Basic) bind. The real DirectoryEntry defaults to Secure authentication and binds as
            // the current Windows user when no credentials are given.
            var connection = _username == null
                ? new LdapConnection(identifier, null, AuthType.Anonymous)
                : new LdapConnection(identifier, new NetworkCredential(_username, _password), AuthType.Basic);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.Bind();

            if (DistinguishedName == "")
                DistinguishedName = (string) Search(connection, "", SearchScope.Base, "defaultNamingContext").Entries[0].Attributes["defaultNamingContext"][0];
            return connection;
        }

        internal static SearchResponse Search(LdapConnection connection, string baseDn, SearchScope scope, params string[] attributes)
        {
            return (SearchResponse) connection.SendRequest(new SearchRequest(baseDn, "(objectClass=*)", scope, attributes));
        }

        PropertyCollection Load()
        {
            using (var connection = Connect())
            {
                var entry = Search(connection, DistinguishedName, SearchScope.Base).Entries[0];
                var syntaxes = Schema.Syntaxes(connection, _server ?? "localhost");
                var properties = new PropertyCollection();
                foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                    properties.Add(attribute.Name, Schema.Convert(attribute, syntaxes));
                return properties;
            }
        }

        /// <summary>
        /// Does nothing in this stub, because every caller of Connect closes its connection itself.
        /// The real DirectoryEntry releases its ADSI object here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
