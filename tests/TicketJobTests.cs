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
    /// Jobs 9 to 11, through RepoController against the server stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class TicketJobTests
    {
        static readonly Viewpoint View = new Viewpoint
        {
            up = new List<double> { 0, 1, 0 },
            view_dir = new List<double> { 0, 0, -1 },
            position = new List<double> { 10, 20, 30 }
        };

        [Fact]
        public void Issues()
        {
            var repo = StandIn.SignIn();
            var model = Container(repo, "c1");
            var issue = Ok<IssueDetails>(done => repo.PostNewIssue(model, new IssueDetails { name = "Duct clash", status = "open", topic_type = "Clash" }, done));
            Assert.Equal(("alice", "acme"), (issue.owner, issue.account));
            Assert.Contains(Ok<List<IssueDetails>>(done => repo.GetIssuesList(model, done)), i => i._id == issue._id && i.number == issue.number);

            var (comment, roles, ex) = ChangeProperties(repo, model, issue, PluginType.ISSUES, "{\"status\":\"closed\",\"assigned_roles\":[\"Engineer\"]}");
            Assert.Null(ex);
            Assert.Equal(("assigned_roles", "[\"Engineer\"]"), (comment.action.property, comment.action.to));
            Assert.Equal(new List<string> { "Engineer" }, roles);
            var closed = (IssueDetails)Ok<ITicketDetails>(done => repo.GetTicketDetails(model, issue._id, PluginType.ISSUES, done));
            Assert.Equal("closed", closed.status);
            Assert.Equal(("status", "open", "closed"), (closed.comments[0].action.property, closed.comments[0].action.from, closed.comments[0].action.to));
            Assert.Null(ChangeProperties(repo, model, closed, PluginType.ISSUES, "{\"status\":\"closed\"}").Item1);

            var reply = Ok<TicketComment>(done => repo.SubmitComment(model, issue._id, PluginType.ISSUES, "Rerouted", View, done));
            Assert.Equal(("Rerouted", "alice"), (reply.comment, reply.owner));
            var details = Ok<ITicketDetails>(done => repo.GetTicketDetails(model, issue._id, PluginType.ISSUES, done));
            Assert.Equal(View.position, details.comments.Last().viewpoint.position);

            Assert.Throws<Exception>(() => repo.GetTicketDetails(model, issue._id, PluginType.CUSTOMTICKETS, (d, e) => { }));
            Assert.Throws<Exception>(() => repo.ChangeTicketProperties(model, issue, PluginType.CUSTOMTICKETS, "{}", (c, r, e) => { }));
        }

        [Fact]
        public void RisksAndMitigations()
        {
            var repo = StandIn.SignIn();
            var model = Container(repo, "c1");
            var newRisk = new RiskDetails { name = "Falling beam", category = "Safety", associated_activity = "Lifting", likelihood = 2 };
            var risk = Ok<RiskDetails>(done => repo.PostNewRisk(model, newRisk, done));
            Assert.Contains(Ok<List<RiskDetails>>(done => repo.GetRisksList(model, done)), r => r._id == risk._id && r.category == "Safety");

            var comment = ChangeProperties(repo, model, risk, PluginType.RISKS, "{\"likelihood\":4}").Item1;
            Assert.Equal(("likelihood", "2", "4"), (comment.action.property, comment.action.from, comment.action.to));
            Assert.Equal(4, ((RiskDetails)Ok<ITicketDetails>(done => repo.GetTicketDetails(model, risk._id, PluginType.RISKS, done))).likelihood);
            Assert.Equal("Noted", Ok<TicketComment>(done => repo.SubmitComment(model, risk._id, PluginType.RISKS, "Noted", View, done)).comment);

            var criteria = Ok<MitigationsCriteria>(done => repo.GetMitigationCriteria("acme", done));
            Assert.Equal(new List<string> { "Safety", "Environmental" }, criteria.category);
            Assert.Equal(new List<string> { "Reduce", "Eliminate" }, criteria.mitigation_type);
            var treatment = Ok<SuggestedMitigation[]>(done => repo.GetSuggestedTreatments(new SuggestionMitigationCriteria(risk), "acme", done)).Single();
            Assert.Equal("Exclusion zone", treatment.mitigation_desc);
        }

        [Fact]
        public void UnreadableRiskListReachesTheCallback()
        {
            var repo = StandIn.SignIn();
            var model = Ok<List<Model>>(done => repo.GetFederationList("acme", "p1", done)).Single();
            var risk = Ok<RiskDetails>(done => repo.PostNewRisk(model, new RiskDetails { name = "Unrated" }, done));
            ChangeProperties(repo, model, risk, PluginType.RISKS, "{\"likelihood\":\"high\"}");
            var (risks, ex) = Call<List<RiskDetails>>(done => repo.GetRisksList(model, done));
            Assert.Null(risks);
            Assert.NotNull(ex);
        }

        [Fact]
        public void TicketResources()
        {
            var repo = StandIn.SignIn();
            var model = Container(repo, "c1");
            var issue = Ok<IssueDetails>(done => repo.PostNewIssue(model, new IssueDetails { name = "Missing door" }, done));
            string file = Path.Combine(Path.GetTempPath(), "door-notes.txt");
            File.WriteAllText(file, "Door D12 is missing from level 2.");

            var attached = Ok<Resource>(done => repo.AttachResourceFile(model, issue._id, PluginType.ISSUES, "notes", file, done));
            Assert.Equal(("notes", 33), (attached.name, attached.size));
            var bytes = new MemoryStream();
            Ok<Stream>(done => repo.GetBinaryStream(repo.GetResourceURL(model, attached._id), done)).CopyTo(bytes);
            Assert.Equal(File.ReadAllBytes(file), bytes.ToArray());

            var link = Ok<Resource>(done => repo.AttachResourceLink(model, issue._id, PluginType.ISSUES, "spec", "https://docs.example/doors", done));
            Assert.Equal("https://docs.example/doors", link.link);
            Assert.Equal(attached._id, Ok<Resource>(done => repo.DetachResource(model, issue._id, attached._id, PluginType.ISSUES, done))._id);
            var left = Ok<ITicketDetails>(done => repo.GetTicketDetails(model, issue._id, PluginType.ISSUES, done)).resources;
            Assert.Equal(new[] { link._id }, left.Select(r => r._id));
        }

        static (TicketComment, List<string>, RepoWebClientException) ChangeProperties(RepoController repo, Model model, ITicketDetails ticket, PluginType type, string json)
        {
            var changed = Call<(TicketComment, List<string>)>(done => repo.ChangeTicketProperties(model, ticket, type, json, (comment, roles, ex) => done((comment, roles), ex)));
            return (changed.Item1.Item1, changed.Item1.Item2, changed.Item2);
        }
    }
}
