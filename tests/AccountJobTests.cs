using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static repoInterface.RepoController;
using static repoInterface.Tests.StandIn;

namespace repoInterface.Tests
{
    /// <summary>
    /// Jobs 1 to 8 and 15, through RepoController against the server stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class AccountJobTests
    {
        [Fact]
        public void VersionCheck()
        {
            var repo = Controller();
            VersionCheckResult Check(string server, string version) =>
                Call<VersionCheckResult>(done => repo.CheckVersionCompatibility(server, version, HostSoftware.REVIT, done)).Item1;
            Assert.Equal(VersionCheckResult.UP_TO_DATE, Check(Host, "5.2.0"));
            Assert.Equal(VersionCheckResult.SUPPORTED, Check(Host, "5.0.2"));
            Assert.Equal(VersionCheckResult.UNSUPPORTED, Check(Host, "4.0.0"));
            var (result, ex) = Call<VersionCheckResult>(done => repo.CheckVersionCompatibility(Host + "/missing", "5.2.0", HostSoftware.REVIT, done));
            Assert.Equal(VersionCheckResult.UNSUPPORTED, result);
            Assert.NotNull(ex);
        }

        [Fact]
        public void SignIn()
        {
            var repo = StandIn.SignIn("bob", "builder");
            Assert.Equal("bob", repo.GetUsername());
            Assert.Null(Wait(done => repo.SetUsername(done)));
            Assert.Equal("bob", repo.GetUsername());
            Wait(done => repo.LogOut(() => done(null)));
            Assert.Equal("NOT_LOGGED_IN", Wait(done => repo.SetUsername(done)).data.code);
            Assert.Equal("bob", repo.GetUsername());

            var ex = Wait(done => Controller().Connect(Host, "bob", "wrong", done));
            Assert.Equal("INCORRECT_USERNAME_OR_PASSWORD", ex.data.code);
            Assert.NotNull(Wait(done => Controller().Connect("not a host", "bob", "builder", done)));
        }

        [Fact]
        public void SingleSignOnLink()
        {
            var data = Ok<SsoAuthData>(done => Controller().GetSsoAuthenticationLink(Host, "http://localhost/done", done));
            Assert.EndsWith("redirect_uri=" + Uri.EscapeDataString("http://localhost/done"), data.link);
            Assert.StartsWith("connect.sid=", data.sessionCookie);
        }

        [Fact]
        public void SignOutThenSignInAgain()
        {
            var repo = StandIn.SignIn();
            Wait(done => repo.LogOut(() => done(null)));
            Assert.Single(Ok<List<Teamspace>>(done => repo.GetTeamspaceList(done)));
        }

        [Fact]
        public void BrowseTheAccount()
        {
            var repo = StandIn.SignIn();
            var teamspace = Ok<List<Teamspace>>(done => repo.GetTeamspaceList(done)).Single();
            Assert.True(teamspace.name == "acme" && teamspace.isAdmin);
            Assert.Equal("Tower", Ok<List<Project>>(done => repo.GetProjectList("acme", done)).Single().name);
            Assert.Equal("TEAMSPACE_NOT_FOUND", Call<List<Project>>(done => repo.GetProjectList("nowhere", done)).Item2.data.code);
            var outsider = Controller();
            Wait(done => outsider.Connect(Host, "alice", "wrong", done));
            Assert.Equal("NOT_LOGGED_IN", Call<List<Teamspace>>(done => outsider.GetTeamspaceList(done)).Item2.data.code);

            var containers = Ok<List<Model>>(done => repo.GetContainerList("acme", "p1", done));
            containers.Sort(new ModelCompare());
            Assert.Equal(new[] { "Services", "Structure" }, containers.Select(m => m.name));
            Assert.True(containers.All(m => !m.isFederation && m.project == "p1" && m.teamspace == "acme"));
            Assert.Equal((Roles.COLLABORATOR, Units.FEET), (containers[0].Roles, containers[0].Units));
            Assert.Equal((Roles.ADMIN, Units.MILIMETRES), (containers[1].Roles, containers[1].Units));

            var federation = Ok<List<Model>>(done => repo.GetFederationList("acme", "p1", done)).Single();
            Assert.True(federation.isFederation && federation.CanUploadFile());
            Assert.Empty(Ok<List<Model>>(done => StandIn.SignIn("bob", "builder").GetFederationList("acme", "p1", done)));
        }

        [Fact]
        public void ModelDetails()
        {
            var repo = StandIn.SignIn();
            var container = Container(repo, "c1");
            var stat = Ok<ModelStat>(done => repo.GetModelStat(container, done));
            Assert.Equal(("Structural", "STR"), (stat.type, stat.code));
            Assert.Contains(Ok<ModelRevision[]>(done => repo.GetModelRevisions(container, done)), r => r.tag == "v1" && r.author == "alice");

            var federation = Ok<List<Model>>(done => repo.GetFederationList("acme", "p1", done)).Single();
            Assert.Equal(2, Ok<ModelStat>(done => repo.GetModelStat(federation, done)).containers.Count);
            Assert.Equal("NOT_FOUND", Call<ModelRevision[]>(done => repo.GetModelRevisions(federation, done)).Item2.data.code);
            var settings = Ok<ModelSettings>(done => repo.GetModelSettings(federation, done));
            Assert.Equal(new[] { "Structure", "Services" }, settings.subModels.Select(m => m.name));
            Assert.Equal("Clash", settings.properties.topicTypes[0].label);
        }

        [Fact]
        public void UploadARevision()
        {
            var repo = StandIn.SignIn();
            var container = Container(repo, "c2");
            string file = Path.Combine(Path.GetTempPath(), "services.ifc"), tag = "t" + DateTime.Now.Ticks;
            File.WriteAllText(file, "ISO-10303-21;");
            int before = Ok<ModelStat>(done => repo.GetModelStat(container, done)).revisions.total;

            Assert.Null(Call<object>(done => repo.UploadModelRevision(container, file, tag, "Ducts", done)).Item2);
            var revision = Ok<ModelRevision[]>(done => repo.GetModelRevisions(container, done)).Last();
            Assert.Equal((tag, "Ducts", ".ifc"), (revision.tag, revision.desc, revision.format));
            var stat = Ok<ModelStat>(done => repo.GetModelStat(container, done));
            Assert.Equal((before + 1, tag), (stat.revisions.total, stat.revisions.latestRevision));
        }

        [Fact]
        public void TeamspaceInformation()
        {
            var repo = StandIn.SignIn();
            Assert.Contains("RFI", Ok<TeamspaceSetting>(done => repo.GetTeamspaceSetting("acme", done)).topicTypes);
            Assert.Equal(2, Ok<List<JobInfo>>(done => repo.GetJobs("acme", done)).Count);
            Assert.Equal("TEAMSPACE_NOT_FOUND", Call<List<JobInfo>>(done => repo.GetJobs("nowhere", done)).Item2.data.code);
            Assert.Equal("Architect", Ok<string>(done => repo.GetUserJob("acme", done)));
            var me = Ok<List<TeamspaceUser>>(done => repo.GetTeamspaceUsers("acme", done)).Single(u => u.isCurrentUser);
            Assert.Equal(("alice", "Liddell"), (me.user, me.lastName));
            Assert.Equal(new List<string> { "Safety", "Environmental" }, Ok<List<string>>(done => repo.GetRiskCategories("acme", done)));
            var image = Ok<Stream>(done => repo.GetTeamspaceImage("acme", done));
            Assert.Equal(0x89, image.ReadByte());
        }

        [Fact]
        public void Favourites()
        {
            var repo = StandIn.SignIn();
            Assert.False(Container(repo, "c1").isFavourite);
            Assert.Null(Call<object>(done => repo.MoveToStarred(Container(repo, "c1"), done)).Item2);
            Assert.True(Container(repo, "c1").isFavourite);
            Assert.Null(Call<object>(done => repo.RemoveFromStarred(Container(repo, "c1"), done)).Item2);
            Assert.False(Container(repo, "c1").isFavourite);
        }
    }
}
