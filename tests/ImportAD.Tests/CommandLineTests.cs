/*
 * Starts the built program with a range of command lines and checks its exit code and printed
 * text. Help exits 0; a bad argument or map target exits 1; a /conn string or a /server and /db
 * pair reaches the database or reports why it cannot.
 */
namespace ImportAD.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsSyntaxAndExitsZero()
        {
            // The switch is written in upper case here.
            var (code, output) = Host.Run("/HELP");
            Assert.Equal(0, code);
            Assert.Contains("Syntax:", output);
        }

        // Each check of Main stops with its own message, the help and exit code 1.
        [Theory]
        [InlineData("Missing parameter '/adpath'", "/server", "s", "/db", "d", "/users")]
        [InlineData("Missing parameter '/conn'", "/adpath", "LDAP://x", "/server", "s", "/users")]
        [InlineData("Missing parameter '/users'", "/adpath", "LDAP://x", "/conn", "c")]
        [InlineData("Parameter '/log' needs value", "/adpath", "LDAP://x", "/conn", "c", "/users", "/log")]
        [InlineData("Unknown option 'all' in parameter '/users'", "/adpath", "LDAP://x", "/conn", "c", "/users", "all")]
        [InlineData("Unknown option 'printers' in parameter '/objects'", "/adpath", "LDAP://x", "/conn", "c", "/objects", "printers")]
        [InlineData("Specify at least one option in parameter '/objects'", "/adpath", "LDAP://x", "/conn", "c", "/objects", "flat")]
        [InlineData("Unknown parameter '/verbose'", "/adpath", "LDAP://x", "/verbose", "/conn", "c", "/users")]
        [InlineData("Unexpected value 'extra'", "/adpath", "LDAP://x", "extra", "/conn", "c", "/users")]
        public void BadCommandLineStopsWithItsError(string error, params string[] args)
        {
            // Host.Run adds nothing, so each data row is the whole command line, with exactly one
            // thing wrong in it.
            var (code, output) = Host.Run(args);
            Assert.Equal(1, code);
            Assert.Contains(error, output);
            Assert.Contains("Syntax:", output);
        }

        [Fact]
        public void UserMapWithBadTargetStops()
        {
            // Both /usermap values are given; the run must stop with exit 1 and list the allowed
            // targets.
            var (code, output) = Host.Import(Host.Sales, "/users", "/usermap", "Company='Corp Ltd'", "/usermap", "Manager=AD.manager");
            Assert.Equal(1, code);
            Assert.Contains("Target can be one of the following values", output);
        }

        [Fact]
        public void ConnReachesTheDatabaseAndAWrongDbStops()
        {
            Host.ResetDb();
            string ann = Host.Corp + "CN=Ann Lee," + Host.Sales;
            // /conn replaces /server and /db; after ResetDb, Ann's login is the only row in
            // kls_user.
            var (code, output) = Host.Run("/adpath", ann, "/conn", "Data Source=localhost;Initial Catalog=importad;Integrated Security=True",
                "/users", "/login", Host.Login, "/pswd", Host.Pswd);
            Assert.Equal(0, code);
            // The login is stored as the domain's NetBIOS name, a backslash, and the account name.
            Assert.Equal("CORP\\ann", Host.Scalar("select txtLogin from kls_user"));
            (code, output) = Host.Run("/adpath", ann, "/server", "localhost", "/db", "nodb", "/users", "/login", Host.Login, "/pswd", Host.Pswd);
            Assert.Equal(1, code);
            Assert.Contains("database \"nodb\" does not exist", output);
        }
    }
}
