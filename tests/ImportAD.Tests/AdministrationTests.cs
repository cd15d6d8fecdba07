/*
 * Runs the import program against the sample domain through Host and checks the rows it leaves in
 * the database. Each test first calls Host.ResetDb, then Imported with a search root and the
 * program's switches, and reads results back with SQL built by Logins, Members and Person. Some
 * tests change rows by hand between two imports to see what a second run keeps, rewrites or takes
 * out of use. The last test instead checks the exit code and output of a run that must stop.
 */
namespace ImportAD.Tests
{
    /// <summary>
    /// Administration: users and groups of the sample domain imported as persons and roles.
    /// </summary>
    public class AdministrationTests
    {
        /// <summary>
        /// DNs under Host.Sales that several tests pass to Imported as the root of the import.
        /// </summary>
        const string SalesStaff = "CN=Sales Staff," + Host.Sales, Ann = "CN=Ann Lee," + Host.Sales;

        /// <summary>
        /// args[0] is the root and the rest are the program's switches; the program's output is the
        /// assertion message, so a failing run shows what the program printed.
        /// </summary>
        static void Imported(params string[] args)
        {
            var (code, output) = Host.Import(args[0], args.Skip(1).ToArray());
            Assert.True(code == 0, output);
        }

        /// <summary>
        /// Logins of the persons that the query's single column (a person id) lists, sorted.
        /// </summary>
        static string Logins(string personIds)
        {
            // personIds is pasted into "in (...)" as SQL text, so it can be a subquery. Sorting
            // makes the comma-joined string stable, e.g. "CORP\ann,CORP\bob", and a query with no
            // rows gives "".
            var rows = Host.Rows("select txtLogin from kls_user where intUserId in (" + personIds + ") order by txtLogin");
            return string.Join(",", rows.Select(r => (string)r[0]));
        }

        static string Members(string role, string table = "kls_role_user")
        {
            // The default table holds direct memberships; the tests pass kls_role_user_all to
            // compare effective memberships instead.
            return Logins("select m.lintUserId from " + table + " m join kls_role r on r.intRoleId=m.lintRoleId where r.txtName='" + role + "'");
        }

        static object Person(string column, string login)
        {
            // A login with no row gives null, which the OU test uses to show that a person was not
            // imported.
            return Host.Scalar("select " + column + " from kls_user where txtLogin='" + login + "'");
        }

        [Fact]
        public void GroupImportWritesPersonsRolesMembersManagersAndCaches()
        {
            Host.ResetDb();
            Imported(SalesStaff, "/users");

            const string all = @"CORP\ann,CORP\bob,CORP\dave,CORP\eve,CORP\gina,OTHER\frank";
            // Importing one group also brings in persons reached only through nesting or another
            // domain: dave appears only in Team Leads, and frank has an OTHER login.
            Assert.Equal(all, Logins("select n.intNodeId from tblNode n where n.lintClassId=7 and n.txtLDAPGUID is not null"));
            Assert.Equal("Ann Lee", Person("txtName", @"CORP\ann"));
            Assert.Equal(1029, Person("intLCID", @"CORP\ann"));
            Assert.Equal(1029, Person("intLCID", @"CORP\bob"));
            Assert.NotNull(Person("imgPortrait", @"CORP\ann"));
            Assert.NotNull(Person("txtPortraitHash", @"CORP\ann"));

            Assert.Equal(@"CORP\ann,CORP\bob,CORP\eve,CORP\gina,OTHER\frank", Members("Sales Staff"));
            Assert.Equal(@"CORP\dave", Members("Team Leads"));
            Assert.Equal("Sales Staff,Team Leads", string.Join(",", Host.Rows(
                "select r.txtName from kls_role_role rr join kls_role r on r.intRoleId=rr.lintMemberRoleId order by 1").Select(r => r[0])));

            // The manager is kept twice: as the column on the person and as a level-1 row in
            // kls_user_manager, and both must name bob.
            Assert.Equal(@"CORP\bob", Logins("select lintManagerId from kls_user where txtLogin='CORP\\ann'"));
            Assert.Equal(@"CORP\bob", Logins("select m.lintManagerId from kls_user_manager m join kls_user u on u.intUserId=m.lintUserId where u.txtLogin='CORP\\ann' and m.intLevel=1"));

            Assert.Equal(all, Members("Everyone"));
            // Team Leads in Sales Staff and Sales Staff back in Team Leads: the cycle ends with
            // everyone effectively in both
            Assert.Equal(all, Members("Sales Staff", "kls_role_user_all"));
            Assert.Equal(all, Members("Team Leads", "kls_role_user_all"));
            // The right cache lists every person at this point, as the effective members of both
            // roles do.
            Assert.Equal(all, Logins("select lintUserId from kls_section_right_cache"));

            // Imported again: nobody twice, and a right of Team Leads reaches all in it through nesting
            Host.Rows("insert into kls_section (txtName) values ('Leads'); insert into kls_section_right (lintSectionId, lintRoleId, intRight) " +
                "select scope_identity(), intRoleId, 2 from kls_role where txtName='Team Leads'");
            Imported(SalesStaff, "/users");
            // Six rows, one per login in all, after the second import; count(*) comes back as a
            // long, hence 6L.
            Assert.Equal(6L, Host.Scalar("select count(*) from kls_user"));
            // The right given only to Team Leads reaches all six because the cycle makes everyone
            // effectively a member.
            Assert.Equal(all, Logins("select lintUserId from kls_section_right_cache where intRight=2"));
        }

        [Fact]
        public void UserMapWritesColumnsAndNoPortraitsLeavesPortraits()
        {
            Host.ResetDb();
            // A quoted value is a constant and AD.name copies that attribute; /noportraits leaves
            // both portrait columns null.
            Imported(Ann, "/users", "/usermap", "Company='Corp Ltd'", "/usermap", "PersonalNumber=AD.employeeNumber", "/noportraits");

            Assert.Equal("Corp Ltd", Person("txtCompany", @"CORP\ann"));
            Assert.Equal("E100", Person("txtPersonalNumber", @"CORP\ann"));
            Assert.Null(Person("imgPortrait", @"CORP\ann"));
            Assert.Null(Person("txtPortraitHash", @"CORP\ann"));
        }

        [Fact]
        public void UserMapLaterValueWinsButMissingAttributeKeepsConstant()
        {
            Host.ResetDb();
            Imported(Ann, "/users",
                "/usermap", "Company='Default'", "/usermap", "Company=AD.company",
                "/usermap", "PersonalNumber=AD.employeeNumber", "/usermap", "PersonalNumber='P1'",
                "/usermap", "@tPersonCust.Badge='A'", "/usermap", "@tPersonCust.Badge=AD.employeeNumber",
                "/usermap", "@tPersonCust.Room='R1'", "/usermap", "@tPersonCust.Room=AD.roomNumber");

            // Later /usermap entries win: Company becomes Corp Ltd over 'Default', and
            // PersonalNumber becomes P1 over employeeNumber. Badge takes E100 from employeeNumber,
            // but Room keeps R1 because Ann has no roomNumber.
            Assert.Equal("Corp Ltd", Person("txtCompany", @"CORP\ann"));
            Assert.Equal("P1", Person("txtPersonalNumber", @"CORP\ann"));
            var cust = Host.Rows("select txtItem, txtValue from tPersonCust order by txtItem");
            Assert.Equal("Badge=E100,Room=R1", string.Join(",", cust.Select(r => r[0] + "=" + r[1])));
        }

        [Fact]
        public void PortraitIsRewrittenOnlyWhenItsHashChanged()
        {
            Host.ResetDb();
            Imported(Ann, "/users");
            var portrait = (byte[])Person("imgPortrait", @"CORP\ann");
            Assert.NotEmpty(portrait);

            // Same hash stored: the changed bytes stay
            Host.Rows("update kls_user set imgPortrait=decode('00', 'hex') where txtLogin='CORP\\ann'");
            Imported(Ann, "/users");
            Assert.Equal(new byte[] { 0 }, Person("imgPortrait", @"CORP\ann"));

            // Other hash stored: the portrait is written again
            Host.Rows("update kls_user set txtPortraitHash='old' where txtLogin='CORP\\ann'");
            Imported(Ann, "/users");
            Assert.Equal(portrait, Person("imgPortrait", @"CORP\ann"));
        }

        [Fact]
        public void OuImportKeepsOutsideMembersOutUnlessAskedAndWholeDomainImports()
        {
            Host.ResetDb();
            // Importing an OU keeps group members outside it out of the roles: eve and frank are
            // missing, and eve is not imported at all.
            Imported(Host.Sales, "/users");
            Assert.Equal(@"CORP\ann,CORP\bob,CORP\gina", Members("Sales Staff"));
            Assert.Equal(@"CORP\dave", Members("Team Leads"));
            Assert.Null(Person("intUserId", @"CORP\eve"));

            // With outsidegroups, eve and frank from outside the OU join Sales Staff.
            Imported(Host.Sales, "/users", "outsidegroups");
            Assert.Equal(@"CORP\ann,CORP\bob,CORP\eve,CORP\gina,OTHER\frank", Members("Sales Staff"));

            Imported("DC=corp,DC=example", "/users");
            Assert.Equal(@"CORP\ann,CORP\bob,CORP\eve,CORP\gina,OTHER\frank", Members("Sales Staff"));
            // The whole-domain import also brings in CORP\importer, which the Sales import never
            // reached.
            Assert.Contains(@"CORP\importer", Members("Everyone"));
        }

        [Fact]
        public void RemoveTakesPersonsNotImportedOutOfUse()
        {
            Host.ResetDb();
            // A person entered by hand, without GUID, is not AD-imported and stays
            Host.Rows("insert into tblNode (lintClassId, txtName) values (7, 'Xavier'); insert into kls_user (intUserId, txtLogin) values (scope_identity(), 'CORP\\xavier')");
            Imported(SalesStaff, "/users");
            // With remove, AD-imported persons not found under OU=Team get bolRemoved=1, dave
            // stays in use, and hand-entered xavier has no GUID and is untouched. Everyone then
            // holds only the persons still in use.
            Imported("OU=Team," + Host.Sales, "/users", "remove");

            Assert.Equal(@"CORP\ann,CORP\bob,CORP\eve,CORP\gina,OTHER\frank", Logins("select intUserId from kls_user where bolRemoved=1"));
            Assert.Equal(@"CORP\dave,CORP\xavier", Logins("select intUserId from kls_user where bolRemoved=0"));
            Assert.Equal(@"CORP\dave,CORP\xavier", Members("Everyone"));

            // Imported again, a person is back in use
            Imported(Ann, "/users");
            Assert.Equal(0, Person("bolRemoved", @"CORP\ann"));
        }

        [Fact]
        public void OtherDatabaseVersionStopsWithBothVersions()
        {
            Host.ResetDb();
            Host.Rows("update tblSetting set txtValue='0.9' where txtName='DatabaseVersion'");
            var (code, output) = Host.Import(SalesStaff, "/users");

            // A database version other than the expected one makes the run exit with 1, name both
            // '0.9' and '1.0' in its output, and import no one.
            Assert.Equal(1, code);
            Assert.Contains("'0.9'", output);
            Assert.Contains("'1.0'", output);
            Assert.Equal(0L, Host.Scalar("select count(*) from kls_user"));
        }
    }
}
