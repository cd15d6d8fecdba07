/*
 * Runs the program's /objects import against the sample domain, then reads the tblNode and
 * tblProperty rows back to check the tree it builds, how it matches existing nodes, its alerts and
 * its large-integer conversion. Each test that uses the database first calls Host.ResetDb and then
 * imports through Import, which fails the test on a non-zero exit. It then checks the result with
 * Prop, Children and Node. Tests that change the directory with Modify undo the change in a
 * finally block, because later tests here compare against the seeded values.
 */
using Mimerex.ImportAD;

namespace ImportAD.Tests
{
    /// <summary>
    /// /objects: users, computers and OUs as AM nodes with property values. Kinds seeded by
    /// stubs/importad.sql: 1 login, 2 mail, 3 phone, 4 pwdLastSet, 5 operating system, 6 description.
    /// </summary>
    public class AssetTests
    {
        const string Ann = "CN=Ann Lee," + Host.Sales, Gina = "CN=Gina Ross," + Host.Sales, Team = "OU=Team," + Host.Sales;

        static string Ldap(string dn, string attr)
        {
            // Reads one attribute of the single entry dn (-s base) as raw text. ldif-wrap=no keeps
            // long values on one line, and the sed pattern strips either "attr: " or "attr:: ", so
            // a binary value comes back still in base64 for the caller to decode.
            return Host.Shell($"ldapsearch -x -LLL -o ldif-wrap=no -H ldap://dc1.corp.example -D {Host.Login} -w {Host.Pswd} -s base -b '{dn}' {attr}" +
                $" | sed -n 's/^{attr}::* //p'").Trim();
        }

        /// <summary>
        /// The base64 text of objectGUID is decoded to its 16 bytes, and Guid.ToString gives the
        /// lowercase hyphenated form that later asserts compare against txtLDAPGUID.
        /// </summary>
        static string LdapGuid(string dn) => new Guid(Convert.FromBase64String(Ldap(dn, "objectGUID"))).ToString();

        /// <summary>
        /// Replaces an attribute's values (none: removes it). The service account only reads, so
        /// this binds as the sample domain's administrator (stubs/domain.sh).
        /// </summary>
        static void Modify(string dn, string attr, string value = null)
        {
            // The doubled backslashes reach printf as \n, which printf turns into LDIF line
            // breaks; with no value line, the replace leaves the attribute empty.
            string values = value == null ? "" : $"{attr}: {value}\\n";
            Host.Shell($"printf 'dn: {dn}\\nchangetype: modify\\nreplace: {attr}\\n{values}' | " +
                "ldapmodify -x -H ldap://dc1.corp.example -D Administrator@corp.example -w Admin.Pass1");
        }

        static void Import(string dn, params string[] more)
        {
            var run = Host.Import(dn, more);
            // The program's output is the failure message, so a failed run shows why.
            Assert.True(run.Code == 0, run.Output);
        }

        /// <summary>
        /// Returns the first matching property value, or null when the node has no property of that
        /// kind; pass "dtmValue" for dates.
        /// </summary>
        static object Prop(string node, int kind, string column = "txtValue") =>
            Host.Scalar($"select p.{column} from tblProperty p join tblNode n on n.intNodeId=p.lintNodeId where n.txtName='{node}' and p.lintKindId={kind}");

        /// <summary>
        /// Sorted by name so the whole array can be compared in one assert; the argument may be a
        /// subquery or a plain id.
        /// </summary>
        static string[] Children(string parentIdSql) =>
            Host.Rows($"select txtName from tblNode where lintParentId=({parentIdSql}) order by txtName").Select(r => (string)r[0]).ToArray();

        static object Node(string column, string where) => Host.Scalar($"select {column} from tblNode where {where}");

        [Fact]
        public void OuPathMirrorsTreeWithValuesAndRerunUpdatesValues()
        {
            Host.ResetDb();
            Import(Host.Sales, "/objects", "users,computers,ou");
            // the start OU is walked, not imported; carl and PC02 are disabled
            Assert.Equal(new[] { "Ann Lee", "Bob Novak", "Gina Ross", "PC01", "Team" }, Children("select intNodeId from tblNode where lintClassId=34"));
            Assert.Equal(new[] { "Dave Kern", "PC03" }, Children("select intNodeId from tblNode where txtName='Team' and lintClassId=30"));
            // Every imported node carries a GUID; only the class-34 node above them has none.
            Assert.Equal(0L, Node("count(*)", "lintClassId<>34 and isnull(txtLDAPGUID,'')=''"));
            Assert.Equal(LdapGuid(Ann), Node("txtLDAPGUID", "txtName='Ann Lee'"));
            Assert.Equal("ann@corp.example", Prop("Ann Lee", 2));
            Assert.Equal("Linux", Prop("PC01", 5));
            var pwdLastSet = DateTime.FromFileTimeUtc(long.Parse(Ldap(Ann, "pwdLastSet")));
            // A tick is 100 ns, so ±5 ticks allows half a microsecond either way between the
            // database value and the directory's.
            Assert.InRange(((DateTime)Prop("Ann Lee", 4, "dtmValue") - pwdLastSet).Ticks, -5, 5); // microseconds in the database

            Modify(Ann, "mail", "ann.lee@corp.example");
            try
            {
                Import(Host.Sales, "/objects", "users,computers,ou");
                // 5 children of the class-34 node, plus Team's 2, plus that node itself make 8:
                // the same count as after the first run, so the rerun adds no nodes.
                Assert.Equal(8L, Node("count(*)", "1=1"));
                Assert.Equal("ann.lee@corp.example", Prop("Ann Lee", 2));
            }
            finally { Modify(Ann, "mail", "ann@corp.example"); }
        }

        [Fact]
        public void NodeWithoutGuidIsFoundByKeyAndGuidMatchComesFirst()
        {
            Host.ResetDb();
            string bob = LdapGuid("CN=Bob Novak," + Host.Sales);
            // ann: login in other case, no GUID; bob: GUID in braced upper-case form, and a key
            // node without GUID that must lose; Team: a folder of that name in other case
            Host.Rows($@"insert into tblNode (intNodeId, lintClassId, txtName, txtLDAPGUID) values
                (901, 7, 'ann by key', null), (902, 7, 'bob by guid', '{new Guid(bob).ToString("B").ToUpper()}'),
                (903, 7, 'bob by key', null), (904, 30, 'TEAM', null);
                insert into tblProperty (lintNodeId, lintKindId, txtValue) values (901, 1, 'ANN'), (903, 1, 'bob')");
            Import(Host.Sales, "/objects", "users,ou");
            // Node 901 is matched through its login property 'ANN', in a different case from the
            // directory's, and takes Ann's GUID.
            Assert.Equal(LdapGuid(Ann), Node("txtLDAPGUID", "intNodeId=901"));
            // The braced upper-case GUID still matches, and it is rewritten in the plain
            // lower-case form.
            Assert.Equal(bob, Node("txtLDAPGUID", "intNodeId=902"));
            // Node 903 stays without a GUID because 902 already matched Bob by GUID.
            Assert.Null(Node("txtLDAPGUID", "intNodeId=903"));
            Assert.Equal(LdapGuid(Team), Node("txtLDAPGUID", "intNodeId=904"));
            // Every object matched an existing node, so no new node was created.
            Assert.Equal(0L, Node("count(*)", "txtName in ('Ann Lee', 'Bob Novak', 'Team')"));
            Assert.Equal("ann@corp.example", Prop("ann by key", 2));
            Assert.Equal(new[] { "Dave Kern" }, Children("904"));
        }

        [Fact]
        public void SingleUserAndComputerPathsImportJustThatObject()
        {
            Host.ResetDb();
            Import(Ann, "/users", "/objects", "users");
            // No reset between the two imports, so both objects end up in the same tree.
            Import("CN=PC01," + Host.Sales, "/objects", "computers");
            Assert.Equal(new[] { "Ann Lee", "PC01" }, Children("select intNodeId from tblNode where lintClassId=34"));
            // Ann Lee, PC01 and their class-34 parent: nothing else was imported.
            Assert.Equal(3L, Node("count(*)", "1=1"));
            Assert.Equal("ann@corp.example", Prop("Ann Lee", 2));
            Assert.Equal("Sales desk 1", Prop("PC01", 6));
        }

        [Fact]
        public void FlatImportsFirstLevelOnlyUnderObjectParentId()
        {
            Host.ResetDb();
            Host.Rows("insert into tblNode (intNodeId, lintClassId, txtName) values (900, 30, 'Target')");
            Import(Host.Sales, "/objects", "ou,computers,flat", "/objectparentid", "900");
            // PC03 sits in Team, one level too deep; no import folder is made
            Assert.Equal(new[] { "PC01", "Team" }, Children("900"));
            // Target, PC01 and Team: three nodes in all.
            Assert.Equal(3L, Node("count(*)", "1=1"));
        }

        [Fact]
        public void MissingMandatoryValueSetsAlertUntilItIsThere()
        {
            Host.ResetDb();
            Import(Host.Sales, "/users", "/objects", "users,ou");
            // users must have a phone, folders a description
            Assert.Equal(new object[] { 0, 1, 1 }, new[] { "Ann Lee", "Gina Ross", "Team" }.Select(n => Node("bolAlert", $"txtName='{n}'")));
            try
            {
                Modify(Gina, "telephoneNumber", "+420 555 0102");
                Modify(Team, "description", "Team room");
                Import(Host.Sales, "/users", "/objects", "users,ou");
                Assert.Equal(new object[] { 0, 0 }, new[] { "Gina Ross", "Team" }.Select(n => Node("bolAlert", $"txtName='{n}'")));
            }
            finally
            {
                // With no value, Modify removes the attribute again, restoring the seeded state
                // that the first assert relies on.
                Modify(Gina, "telephoneNumber");
                Modify(Team, "description");
            }
        }

        [Fact]
        public void LargeIntegerTakesLowPartUnsigned()
        {
            // LowPart -1 is read as the unsigned 4294967295 and added to HighPart shifted left by
            // 32.
            Assert.Equal(4294967295L, AD.ConvertADSLargeIntegerToInt64(new { HighPart = 0, LowPart = -1 }));
            // int.MinValue read unsigned is 2147483648, so it adds to the shifted high part
            // instead of subtracting.
            Assert.Equal((31296000L << 32) + 2147483648L, AD.ConvertADSLargeIntegerToInt64(new { HighPart = 31296000, LowPart = int.MinValue }));
            // int.MaxValue shifted by 32 plus 0xFFFFFFFF is exactly long.MaxValue, so nothing
            // overflows.
            Assert.Equal(long.MaxValue, AD.ConvertADSLargeIntegerToInt64(new { HighPart = int.MaxValue, LowPart = -1 }));
        }
    }
}
