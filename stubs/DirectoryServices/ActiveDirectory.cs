// Replaces the Windows-only System.DirectoryServices.ActiveDirectory API over System.DirectoryServices.Protocols:
// domain and domain controller lookup through the root DSE, and attribute syntaxes from the schema.
using System.Collections.Generic;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain, DirectoryServer }

    public enum ActiveDirectorySyntax
    {
        CaseExactString, CaseIgnoreString, NumericString, DirectoryString, OctetString, SecurityDescriptor,
        Int, Int64, Bool, Oid, GeneralizedTime, UtcTime, DN, DNWithBinary, DNWithString, Enumeration,
        IA5String, PrintableString, Sid, AccessPointDN, ORName, PresentationAddress, ReplicaLink
    }

    // Name is a DNS domain name or a server name; either is contacted directly on port 389.
    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; }
        internal string UserName { get; }
        internal string Password { get; }

        internal DirectoryEntry RootDse() => new DirectoryEntry("LDAP://" + Name + "/RootDSE", UserName, Password);
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class DomainController
    {
        internal DomainController(string name) { Name = name; }
        public string Name { get; }
    }

    public class Domain
    {
        readonly string controller;

        Domain(string name, string controller)
        {
            Name = name;
            this.controller = controller;
        }

        // The DNS name of the domain.
        public string Name { get; }

        // Reads the root DSE of the context's name; throws ActiveDirectoryObjectNotFoundException
        // when it cannot be read.
        public static Domain GetDomain(DirectoryContext context)
        {
            try
            {
                var dse = context.RootDse();
                return new Domain(Ldap.DnsName(dse.Properties["defaultNamingContext"][0].ToString()),
                    dse.Properties["dnsHostName"][0].ToString());
            }
            catch (Exception e)
            {
                throw new ActiveDirectoryObjectNotFoundException("The domain \"" + context.Name + "\" could not be contacted.", e);
            }
        }

        // The controller that answered GetDomain (its dnsHostName).
        public DomainController FindDomainController() => new DomainController(controller);
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(ActiveDirectorySyntax syntax) { Syntax = syntax; }
        public ActiveDirectorySyntax Syntax { get; }
    }

    public class ActiveDirectorySchema
    {
        readonly Dictionary<string, ActiveDirectorySyntax> syntaxes;
        ActiveDirectorySchema(Dictionary<string, ActiveDirectorySyntax> syntaxes) { this.syntaxes = syntaxes; }

        // The attributeSchema objects of the context's server, read once per server.
        public static ActiveDirectorySchema GetSchema(DirectoryContext context) =>
            new ActiveDirectorySchema(Ldap.Schema(context.Name, context.UserName, context.Password));

        // null when the schema has no such attribute (or its syntax is not in the table).
        public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName) =>
            syntaxes.TryGetValue(ldapDisplayName, out var s) ? new ActiveDirectorySchemaProperty(s) : null;
    }
}
