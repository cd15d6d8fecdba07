/*
 * Imports the Sales Staff group, whose members include foreign security principals, and checks
 * each outcome. OTHER's frank is resolved into a user and role member, the well-known S-1-5-11 is
 * left out silently, and the unknown SID only warns. A second run with the
 * ResolveForeignSecurityPrincipals setting off links no foreign member.
 */
namespace ImportAD.Tests
{
    public class ForeignPrincipalTests
    {
        const string SalesStaff = "CN=Sales Staff," + Host.Sales;
        /// <summary>
        /// Counts OTHER\frank's links to the Sales Staff role: 1 when he was resolved, 0 when
        /// skipped.
        /// </summary>
        const string FrankInSalesStaff =
            "select count(*) from kls_role_user m join kls_role r on r.intRoleId=m.lintRoleId join kls_user u on u.intUserId=m.lintUserId " +
            "where r.txtName='Sales Staff' and u.txtLogin='OTHER\\frank'";

        // Sales Staff holds OTHER's frank, the well-known S-1-5-11 and a SID of no known domain.
        [Fact]
        public void ForeignPrincipalsAreResolvedIgnoredOrSkipped()
        {
            Host.ResetDb();
            var (code, output) = Host.Import(SalesStaff, "/users");
            Assert.Equal(0, code);
            Assert.Equal(1L, Host.Scalar(FrankInSalesStaff));
            Assert.Equal("Frank Hill", Host.Scalar("select txtName from kls_user where txtLogin='OTHER\\frank'"));
            // The well-known SID is dropped without any warning.
            Assert.DoesNotContain("S-1-5-11", output);
            Assert.Contains("Warning: Unknown domain for FSP: " + Host.Corp + "CN=S-1-5-21-999-888-777-1234,CN=ForeignSecurityPrincipals", output);
        }

        [Fact]
        public void ForeignPrincipalsAreSkippedWhenTheSettingIsOff()
        {
            Host.ResetDb();
            // Changed after ResetDb so the import reads the switched-off value.
            Host.Rows("update tblSetting set txtValue='0' where txtName='ResolveForeignSecurityPrincipals'");
            var (code, output) = Host.Import(SalesStaff, "/users");
            Assert.Equal(0, code);
            Assert.Equal(0L, Host.Scalar(FrankInSalesStaff));
            Assert.Matches(@"Warning: Skipped ForeignSecurityPrincipal "".*CN=S-1-5-21-\d+-\d+-\d+-\d+,CN=ForeignSecurityPrincipals.*"" \(due settings\)", output);
        }
    }
}
