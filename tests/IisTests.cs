/*
 * Runs the IIS 7 steps for websites, application pools, applications and virtual directories
 * through Build, then checks their effect by querying root\WebAdministration directly with WQL.
 * Run prefixes the step class name with the IIS.Actions.IIS7 namespace and puts explicit localhost
 * server and credential settings first, so each test's own properties override them. After
 * WmiServer.Reset the tests expect one site, Default Web Site with ID 1, and one pool,
 * DefaultAppPool. CreateSite and CreatePool supply a full set of properties, so a test only states
 * what it changes.
 */
using System.Linq;
using System.Management;
using IIS.Actions.IIS7;
using RentaRel.CustomActionApi;
using Xunit;

namespace RentaRel.Tests
{
    public class IisTests
    {
        private const string Actions = "IIS.Actions.IIS7.";
        /// <summary>
        /// With both UseGlobal flags false, the steps take Hostname, Username and Token from these
        /// properties, not from the IIS 7 Options.
        /// </summary>
        private static readonly (string, object)[] Server =
            { ("UseGlobalServerSettings", false), ("Hostname", "localhost"), ("UseGlobalAuthenticationSettings", false), ("Username", "admin"), ("Token", "secret") };
        private readonly Build _build = new Build();

        /// <summary>
        /// Runs before every test, so sites, pools and applications made by one test do not carry
        /// over to the next.
        /// </summary>
        public IisTests() => WmiServer.Reset();

        private bool Run(string action, params (string, object)[] properties) => _build.Run(Actions + action, Server.Concat(properties).ToArray());

        /// <summary>
        /// Materializes the results into an array so callers can count them, check for none, or
        /// take Single.
        /// </summary>
        private static ManagementObject[] Query(string wql)
            => new ManagementObjectSearcher(new ManagementScope(@"root\WebAdministration"), new SelectQuery(wql)).Get().Cast<ManagementObject>().ToArray();

        /// <summary>
        /// Invokes GetState on the one matching object and casts the result to uint. Single throws
        /// unless exactly one object matches.
        /// </summary>
        private static uint State(string wql) => (uint)Query(wql).Single().InvokeMethod("GetState", null);

        /// <summary>
        /// Creates a site on port 8080 with an empty address, host header and protocol. An empty
        /// pool name leaves the pool choice to the step.
        /// </summary>
        private bool CreateSite(string name, string pool = "", bool ignoreIfExists = false)
            => Run("CreateWebsiteAction", ("Name", name), ("Path", "/srv/" + name), ("AutoStart", true), ("Address", ""), ("Port", "8080"),
                ("HostHeader", ""), ("Protocol", ""), ("IgnoreFailureIfExists", ignoreIfExists), ("ApplicationPool", pool));

        /// <summary>
        /// Creates a pool with pipeline mode 1, the v4.0 runtime, 32-bit enabled and identity type
        /// 3 for user svc. CreateApplicationPoolSetsItsSettingsAndIdentity reads these values back.
        /// </summary>
        private bool CreatePool(string name)
            => Run("CreateApplicationPool", ("Name", name), ("AutoStart", true), ("PipelineMode", 1), ("FrameworkVersion", "v4.0"),
                ("Enljfn52GueUgxEkZfi89", true), ("SetIdentity", true), ("IdentityType", 3), ("IdentityUserName", "svc"), ("IdentityPassword", "pw"));

        [Fact]
        public void CreateWebsiteBindsItAndPutsItsRootInTheNamedPool()
        {
            // The pool must exist before the site names it. The new site gets ID 2, after Default
            // Web Site's ID 1.
            Assert.True(CreatePool("Pool1"));
            Assert.True(CreateSite("Site1", "Pool1"));
            var site = Query("SELECT * FROM Site WHERE Name = 'Site1'").Single();
            Assert.Equal(2u, site["ID"]);
            // Bindings is an array of embedded objects. An empty address and host header with port
            // 8080 give '*:8080:'.
            Assert.Equal("*:8080:", ((ManagementBaseObject)((object[])site["Bindings"])[0])["BindingInformation"]);
            // The named pool is set on the site's root application '/', not on the site object.
            Assert.Equal("Pool1", Query("SELECT * FROM Application WHERE SiteName = 'Site1' AND Path = '/'").Single()["ApplicationPool"]);
            Assert.True(_build.Logged("success", "Website 'Site1' created under Application Pool 'Pool1'."));
        }

        [Fact]
        public void CreateWebsiteThatExistsOrWithAMissingPool()
        {
            // Creating a site whose name already exists fails, unless IgnoreFailureIfExists is
            // set, which turns the same case into a passing step.
            Assert.False(CreateSite("Default Web Site"));
            Assert.True(_build.Logged("error", "an existing site exists with the same name"));
            Assert.True(CreateSite("Default Web Site", ignoreIfExists: true));

            // A missing pool fails the step, yet Site2 itself was still created, so exactly one
            // Site2 remains.
            Assert.False(CreateSite("Site2", "NoSuchPool"));
            Assert.Single(Query("SELECT * FROM Site WHERE Name = 'Site2'"));
        }

        [Fact]
        public void DeleteWebsiteByIndexOrByName()
        {
            Assert.True(CreateSite("Site1"));
            Assert.True(CreateSite("Site2"));
            // Site1 took ID 2, so index 2 deletes it. The name lookup then matches 'site2' to
            // Site2 regardless of case. Only Default Web Site remains, and Site1's applications
            // are removed along with it.
            Assert.True(Run("DeleteWebsiteAction", ("UseWebsiteIndex", true), ("WebsiteIndex", "2")));
            Assert.True(Run("DeleteWebsiteAction", ("UseWebsiteIndex", false), ("WebsiteName", "site2")));
            Assert.Single(Query("SELECT * FROM Site"));
            Assert.Empty(Query("SELECT * FROM Application WHERE SiteName = \"Site1\""));

            Assert.False(Run("DeleteWebsiteAction", ("UseWebsiteIndex", false), ("WebsiteName", "Site1")));
            Assert.True(_build.Logged("error", "Could not delete website. The site with name 'Site1' does not exist on the connected IIS service."));
        }

        [Fact]
        public void StartStopAndRestartAWebsite()
        {
            // ID 1 is Default Web Site, the site present after Reset.
            const string site = "SELECT * FROM Site WHERE ID = 1";
            // Actions 1, 0 and 2 run in turn. GetState reads 3 after the first and 1 after the
            // second and third, and each action logs its own success line.
            Assert.True(Run("StartStopRestartWebsiteAction", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("WebsiteAction", 1)));
            Assert.Equal(3u, State(site));
            Assert.True(Run("StartStopRestartWebsiteAction", ("UseWebsiteIndex", false), ("WebsiteName", "Default Web Site"), ("WebsiteAction", 0)));
            Assert.Equal(1u, State(site));
            Assert.True(Run("StartStopRestartWebsiteAction", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("WebsiteAction", 2)));
            Assert.Equal(1u, State(site));
            Assert.True(_build.Logged("success", "Website stopped.") && _build.Logged("success", "Website started.") && _build.Logged("success", "Website restarted."));

            // An unknown index fails with an error that names the ID and the verb for action 0,
            // 'Start'.
            Assert.False(Run("StartStopRestartWebsiteAction", ("UseWebsiteIndex", true), ("WebsiteIndex", "9"), ("WebsiteAction", 0)));
            Assert.True(_build.Logged("error", "Could not Start website. The site with ID '9' does not exist on the connected IIS service."));
        }

        [Fact]
        public void CreateApplicationPoolSetsItsSettingsAndIdentity()
        {
            Assert.True(CreatePool("Pool1"));
            var pool = Query("SELECT * FROM ApplicationPool WHERE Name = 'Pool1'").Single();
            Assert.Equal(1, pool["ManagedPipelineMode"]);
            Assert.Equal(true, pool["Enljfn52GueUgxEkZfi89"]);
            Assert.Equal("v4.0", pool["ManagedRuntimeVersion"]);
            // ProcessModel is an embedded object that holds the identity type and user name.
            var identity = (ManagementBaseObject)pool["ProcessModel"];
            Assert.Equal(3u, identity["IdentityType"]);
            Assert.Equal("svc", identity["UserName"]);

            // A second pool named 'pool1' cannot be created while Pool1 exists, so the step must
            // fail and log an error.
            Assert.False(CreatePool("pool1"));
            Assert.True(_build.Logged("error", "Could not create the new application pool."));
        }

        [Fact]
        public void StartStopRecycleAndDeleteAnApplicationPool()
        {
            Assert.True(CreatePool("Pool1"));
            // After action 1, GetState reads 3 and recycling is refused. Recycle (2) succeeds only
            // after action 0 has run.
            Assert.True(Run("StartStopRecycleApplicationPoolAction", ("Name", "Pool1"), ("Action", 1)));
            Assert.Equal(3u, State("SELECT * FROM ApplicationPool WHERE Name = 'Pool1'"));
            Assert.False(Run("StartStopRecycleApplicationPoolAction", ("Name", "Pool1"), ("Action", 2)));
            Assert.True(_build.Logged("error", "Could not 'Recycle' the application pool."));
            Assert.True(Run("StartStopRecycleApplicationPoolAction", ("Name", "Pool1"), ("Action", 0)));
            Assert.True(Run("StartStopRecycleApplicationPoolAction", ("Name", "Pool1"), ("Action", 2)));
            Assert.True(_build.Logged("success", "Application pool recycled."));

            // The first delete removes Pool1. The second finds no such pool and fails with a
            // message that names it.
            Assert.True(Run("DeleteApplicationPool", ("Name", "Pool1")));
            Assert.Empty(Query("SELECT * FROM ApplicationPool WHERE Name = 'Pool1'"));
            Assert.False(Run("DeleteApplicationPool", ("Name", "Pool1")));
            Assert.True(_build.Logged("error", "Could not delete application pool. The application pool with name 'Pool1' does not exist"));
        }

        [Fact]
        public void ApplicationPoolExistsIntoAVariable()
        {
            // 'defaultapppool' matches DefaultAppPool. The variable receives the text True or
            // False, and a missing pool still lets the step pass.
            Assert.True(Run("ApplicationPoolExists", ("Name", "defaultapppool"), ("AppPoolExistsVariableName", "Exists")));
            Assert.Equal("True", _build.Host.Variables["Exists"]);
            Assert.True(Run("ApplicationPoolExists", ("Name", "Nope"), ("AppPoolExistsVariableName", "Exists")));
            Assert.Equal("False", _build.Host.Variables["Exists"]);
        }

        [Fact]
        public void CreateAndDeleteAnApplication()
        {
            // An empty ApplicationPool gives the new application DefaultAppPool, and the step also
            // creates a virtual directory at the application's path.
            Assert.True(Run("CreateApplication", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/api"), ("PhysicalPath", "/srv/api"), ("ApplicationPool", "")));
            Assert.Equal("DefaultAppPool", Query("SELECT * FROM Application WHERE Path = '/api'").Single()["ApplicationPool"]);
            Assert.Single(Query("SELECT * FROM VirtualDirectory WHERE ApplicationPath = '/api'"));

            // A site name that does not exist fails the step with that name in the error.
            Assert.False(Run("CreateApplication", ("UseWebsiteIndex", false), ("WebsiteName", "Nope"), ("Path", "/x"), ("PhysicalPath", "/srv/x"), ("ApplicationPool", "")));
            Assert.True(_build.Logged("error", "Could not create the new application. The site with name 'Nope' does not exist"));

            // The host checks a step before it runs it; an index that no longer expands to a number at run time fails the step.
            var delete = InMemoryHost.CreateAction(Actions + "DeleteApplication");
            // Calling Validate and Execute by hand, rather than through Build.Run, lets Index
            // change between the two calls: '1' passes Validate and 'none' reaches Execute.
            delete.Context = _build.Host;
            delete.Properties = Build.Bag(Server.Concat(new (string, object)[] { ("UseWebsiteIndex", true), ("WebsiteIndex", "%Index%"), ("Path", "/api") }).ToArray());
            _build.Host.Variables["Index"] = "1";
            delete.Validate();
            _build.Host.Variables["Index"] = "none";
            Assert.False(delete.Execute());
            // Validate added nothing, so the failure comes from Execute's own integer check.
            Assert.Empty(_build.Host.ValidationErrors);
            Assert.True(_build.Logged("error", "Could not delete the application. The website's index has either not been provided or the expanded value is not an integer."));

            // Deleting /api by site name also removes its virtual directory. Deleting it again by
            // index fails with an error that names both the path and the site.
            Assert.True(Run("DeleteApplication", ("UseWebsiteIndex", false), ("WebsiteName", "Default Web Site"), ("Path", "/api")));
            Assert.Empty(Query("SELECT * FROM VirtualDirectory WHERE ApplicationPath = '/api'"));
            Assert.False(Run("DeleteApplication", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/api")));
            Assert.True(_build.Logged("error", "The application with path '/api' that belongs to site 'Default Web Site' does not exist"));
        }

        [Fact]
        public void CreateAndDeleteAVirtualDirectory()
        {
            // The AllowSubDirConfig value passed to the step, false here, is stored on the new
            // directory.
            Assert.True(Run("CreateVirtualDirectory", ("UseWebsiteIndex", false), ("WebsiteName", "Default Web Site"), ("Path", "/docs"),
                ("ApplicationPath", "/"), ("PhysicalPath", "/srv/docs"), ("AllowSubDirConfig", false)));
            Assert.Equal(false, Query("SELECT * FROM VirtualDirectory WHERE Path = '/docs'").Single()["AllowSubDirConfig"]);

            // An ApplicationPath with no application behind it fails the step.
            Assert.False(Run("CreateVirtualDirectory", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/more"),
                ("ApplicationPath", "/none"), ("PhysicalPath", "/srv/more"), ("AllowSubDirConfig", true)));
            Assert.True(_build.Logged("error", "Could not create new virtual directory."));

            // The first delete removes /docs. The second finds nothing and fails with the path in
            // the error.
            Assert.True(Run("DeleteVirtualDirectory", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/docs")));
            Assert.Empty(Query("SELECT * FROM VirtualDirectory WHERE Path = '/docs'"));
            Assert.False(Run("DeleteVirtualDirectory", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/docs")));
            Assert.True(_build.Logged("error", "Could not delete virtual directory. The virtual directory with path '/docs'"));

            // The new directory is the one under its own application, not another application's with the same path.
            Assert.True(Run("CreateApplication", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/app"), ("PhysicalPath", "/srv/app"), ("ApplicationPool", "")));
            // This call passes even though /docs was just created under '/'. The second /docs
            // under /app has to exist separately for the query below to find exactly one match.
            Assert.True(Run("CreateVirtualDirectory", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/docs"),
                ("ApplicationPath", "/"), ("PhysicalPath", "/srv/docs"), ("AllowSubDirConfig", true)));
            Assert.True(Run("CreateVirtualDirectory", ("UseWebsiteIndex", true), ("WebsiteIndex", "1"), ("Path", "/docs"),
                ("ApplicationPath", "/app"), ("PhysicalPath", "/srv/app/docs"), ("AllowSubDirConfig", false)));
            Assert.Equal(false, Query("SELECT * FROM VirtualDirectory WHERE ApplicationPath = '/app' AND Path = '/docs'").Single()["AllowSubDirConfig"]);
        }

        [Fact]
        public void StepEditorListsSitesIndexesAndPools()
        {
            Assert.True(CreateSite("Site1"));
            // The method is called on a new step object that has no host. Its argument is
            // hostname, username and token joined by newline characters. The lists come back in
            // server order, with indexes as strings.
            var action = new CreateWebsiteAction();
            Assert.Equal(new object[] { "Default Web Site", "Site1" }, action.GetWebsiteNames("localhost\nadmin\nsecret"));
            Assert.Equal(new object[] { "1", "2" }, action.GetWebsiteIndexes("localhost\nadmin\nsecret"));
            Assert.Equal(new object[] { "DefaultAppPool" }, action.GetApplicationPools("localhost\nadmin\nsecret"));
        }

        [Fact]
        public void ConnectionFailuresAndEmptyExpansionsFailTheStep()
        {
            // The global IIS 7 Options under Internet point at an unreachable host with an empty
            // token. The step therefore fails while connecting and logs the RPC error.
            _build.Host.GetOptions("Internet", "IIS 7 Options")["Hostname"] = "web-unreachable";
            _build.Host.GetOptions("Internet", "IIS 7 Options")["Token"] = "";
            Assert.False(_build.Run(Actions + "DeleteApplicationPool", ("UseGlobalServerSettings", true), ("UseGlobalAuthenticationSettings", true), ("Name", "DefaultAppPool")));
            Assert.True(_build.Logged("error", "Could not establish connection to IIS server. The RPC server is unavailable."));

            _build.Host.Variables["Empty"] = "";
            // A pool name that expands to empty is not stopped before connecting. The delete fails
            // with an empty name quoted in the not-found error.
            Assert.False(Run("DeleteApplicationPool", ("Name", "%Empty%")));
            Assert.True(_build.Logged("error", "The application pool with name '' does not exist"));
        }

        [Fact]
        public void ValidateReportsMissingNamesAndIndexes()
        {
            // Each of these three steps fails in Validate, and their errors pile up in
            // ValidationErrors in run order. 'two' is rejected because it is not an integer.
            Assert.False(Run("CreateWebsiteAction", ("Name", ""), ("Path", "")));
            Assert.False(Run("DeleteWebsiteAction", ("UseWebsiteIndex", true), ("WebsiteIndex", "two")));
            Assert.False(Run("CreateVirtualDirectory", ("UseWebsiteIndex", false), ("WebsiteName", ""), ("Path", ""), ("ApplicationPath", "")));
            Assert.Equal(new[]
            {
                "Name: The name of the new website must be provided.",
                "Path: The physical path of the new website must be provided",
                "Website Index: The website's index has either not been provided or the expanded value is not an integer.",
                "Website Name: The website's name has not been provided.",
                "Path: The virtual directory path must be provided.",
                "Application Path: The application path must be provided."
            }, _build.Host.ValidationErrors);
            // No step got as far as connecting, because each stopped at Validate.
            Assert.False(_build.Logged("info", "Establishing connection"));
        }
    }
}
