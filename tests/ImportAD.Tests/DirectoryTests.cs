/*
 * Calls the program's directory helpers on the sample domains and compares what they return with
 * what ldapsearch reads from dc1. The constructor stores the sample login in AD's static fields
 * before each test. Obj builds each AdObject from a DN relative to dc1, and Ldap and Text supply
 * the expected values. The last theory runs the whole program to check how it reports a bad start
 * path or password.
 */
using System.Text;
using Mimerex.ImportAD;
using Xunit;

namespace ImportAD.Tests
{
    /// <summary>
    /// The program's directory jobs on the sample domains, checked against what ldapsearch reads.
    /// </summary>
    public class DirectoryTests
    {
        const string Ann = "CN=Ann Lee,OU=Sales,DC=corp,DC=example", Staff = "CN=Sales Staff,OU=Sales,DC=corp,DC=example";

        /// <summary>
        /// xUnit builds a new instance for each test, so the static login is set before every test
        /// runs.
        /// </summary>
        public DirectoryTests()
        {
            AD.UserName = Host.Login;
            AD.UserPswd = Host.Pswd;
        }

        static AdObject Obj(string dn) => new AdObject(Host.Corp + dn, Host.Login, Host.Pswd);

        // The values of one attribute of dn on dc1 as bytes ("a: text" or "a:: base64").
        static byte[][] Ldap(string dn, string attr, string options = "") =>
            Host.Shell($"ldapsearch -x -LLL -o ldif-wrap=no -H ldap://dc1.corp.example -D {Host.Login} -w {Host.Pswd} {options} -s base -b '{dn}' '(objectClass=*)' {attr}")
                .Split('\n').Where(l => l.StartsWith(attr + ":"))
                .Select(l => l.StartsWith(attr + "::") ? Convert.FromBase64String(l.Substring(attr.Length + 3)) : Encoding.UTF8.GetBytes(l.Substring(attr.Length + 2)))
                .ToArray();

        static string Text(byte[] value) => Encoding.UTF8.GetString(value);

        [Fact]
        public void ParamStringOrNullGivesAnnsValuesInTheirForms()
        {
            var ann = Obj(Ann);
            // The extended DN control makes the server print the GUID and SID as strings.
            string extended = Text(Ldap(Ann, "dn", "-E '!1.2.840.113556.1.4.529=::MAMCAQE='")[0]);
            Assert.StartsWith("<GUID=", extended);
            Assert.Contains(";<SID=S-1-5-21-", extended);
            // The extended DN must equal the GUID and SID strings from ParamStringOrNull followed
            // by the plain DN, so both formats match the server's.
            Assert.Equal($"<GUID={AD.ParamStringOrNull(ann, "objectGUID")}>;<SID={AD.ParamStringOrNull(ann, "objectSid")}>;{Ann}", extended);
            // Binary values become comma-separated hex bytes without padding: byte 10 becomes
            // "0xA" and byte 255 becomes "0xFF".
            Assert.Equal(string.Join(",", Ldap(Ann, "thumbnailPhoto")[0].Select(b => $"0x{b:X}")), AD.ParamStringOrNull(ann, "thumbnailPhoto"));
            Assert.Equal(Text(Ldap(Ann, "mail")[0]), AD.ParamStringOrNull(ann, "mail"));
        }

        [Theory]
        [InlineData(Ann, AdObject.AdClass.User)]
        [InlineData(Staff, AdObject.AdClass.Group)]
        [InlineData("OU=Sales,DC=corp,DC=example", AdObject.AdClass.OrganizationalUnit)]
        [InlineData("CN=Users,DC=corp,DC=example", AdObject.AdClass.Container)]
        [InlineData("CN=PC01,OU=Sales,DC=corp,DC=example", AdObject.AdClass.Computer)]
        [InlineData("CN=S-1-5-11,CN=ForeignSecurityPrincipals,DC=corp,DC=example", AdObject.AdClass.ForeignSecurityPrincipal)]
        public void ClassTellsObjectKindsApart(string dn, AdObject.AdClass expected)
        {
            Assert.Equal(expected, Obj(dn).Class);
        }

        [Fact]
        public void GroupMembersAreReadInFullThroughRanges()
        {
            // Both lists are sorted, so the member order does not matter; the seeded group has 7
            // members.
            var expected = Ldap(Staff, "member").Select(m => Host.Corp + Text(m)).OrderBy(m => m).ToList();
            Assert.Equal(7, expected.Count);
            Assert.Equal(expected, AD.GetGroupMembers(Obj(Staff)).OrderBy(m => m).ToList());
        }

        [Fact]
        public void SearchObjectsFindsGinaByPrimaryGroup()
        {
            // Gina belongs to Sales Staff only through primaryGroupID, so the search must use the
            // group's RID.
            var found = AD.SearchObjects(Obj("DC=corp,DC=example"), $"(primaryGroupID={Obj(Staff).RID})");
            Assert.Equal(new[] { Host.Corp + "CN=Gina Ross,OU=Sales,DC=corp,DC=example" }, found);
        }

        [Theory]
        [InlineData(Host.Corp + Ann, "CORP")]
        [InlineData("LDAP://CN=Frank Hill,CN=Users,DC=other,DC=example", "OTHER")]
        public void NetbiosDomainNameComesFromThePartitions(string path, string expected)
        {
            Assert.Equal(expected, AD.GetNetbiosDomainName(new AdObject(path, Host.Login, Host.Pswd)));
        }

        [Fact]
        public void PwdLastSetIsTheDateOfTheDirectory()
        {
            // pwdLastSet is a FILETIME count of 100 ns ticks since 1601 in UTC.
            var set = DateTime.FromFileTimeUtc(long.Parse(Text(Ldap(Ann, "pwdLastSet")[0])));
            Assert.Equal(set, AD.ParamDateTimeOrNullLargeInteger(Obj(Ann), "pwdLastSet"));
            // Checks that the seeded date is recent, so a conversion that returns a plausible but
            // wrong date still fails.
            Assert.True(set > DateTime.UtcNow.AddYears(-1) && set < DateTime.UtcNow);
        }

        [Theory]
        [InlineData("OU=Nowhere,DC=corp,DC=example", Host.Pswd, "The object does not exist")]
        [InlineData(Host.Sales, "Wrong.Pass1", "The supplied credential is invalid")]
        public void BadStartPathOrPasswordStopsAtContact(string dn, string pswd, string error)
        {
            // /progress makes the program print its contact step before the failure.
            var (code, output) = Host.Run("/adpath", Host.Corp + dn, "/server", "localhost", "/db", "importad",
                "/login", Host.Login, "/pswd", pswd, "/users", "/progress");
            Assert.True(code == 1 && output.Contains("Contacting AD controller..."), output);
            Assert.Contains("is not a valid LDAP path", output);
            Assert.Contains("DirectoryServicesCOMException", output);
            // The directory's own error text tells the missing object apart from the bad password.
            Assert.Contains(error, output);
        }
    }
}
