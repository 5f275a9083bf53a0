using Microsoft.AspNetCore.Builder;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace repoInterface.Tests
{
    /// <summary>
    /// Starts the server stand-in in this process before the first job test, and waits on the library's callbacks.
    /// </summary>
    public static class StandIn
    {
        public const string Host = "http://localhost";

        static readonly Lazy<WebApplication> server = new Lazy<WebApplication>(() =>
        {
            var app = ApiServer.Create();
            app.StartAsync().Wait();
            return app;
        });

        public static RepoController Controller()
        {
            _ = server.Value;
            return new RepoController(RepoController.HostSoftware.REVIT, "2024", RepoController.PluginType.ISSUES, "5.2.0");
        }

        public static RepoController SignIn(string user = "alice", string password = "wonderland")
        {
            var repo = Controller();
            Assert.Null(Wait(done => repo.Connect(Host, user, password, done)));
            return repo;
        }

        public static (T, RepoWebClientException) Call<T>(Action<Action<T, RepoWebClientException>> call)
        {
            var answer = new TaskCompletionSource<(T, RepoWebClientException)>();
            call((result, ex) => answer.SetResult((result, ex)));
            Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(30)), "the callback was not called");
            return answer.Task.Result;
        }

        public static T Ok<T>(Action<Action<T, RepoWebClientException>> call)
        {
            var (result, ex) = Call(call);
            Assert.Null(ex);
            return result;
        }

        public static RepoWebClientException Wait(Action<Action<RepoWebClientException>> call) =>
            Call<object>(done => call(ex => done(null, ex))).Item2;

        public static Model Container(RepoController repo, string id) =>
            Ok<System.Collections.Generic.List<Model>>(done => repo.GetContainerList("acme", "p1", done)).Single(m => m._id == id);
    }
}
