// Uses the library as a plug-in would: signs in, then prints the teamspaces, their projects and each project's
// containers and federations with their revision counts.
// Usage: dotnet run --project example -- <host> <user> <password>
using repoInterface;

var repo = new RepoController(RepoController.HostSoftware.TEST, "1.0", RepoController.PluginType.ISSUES, "5.2.0");

T Wait<T>(Action<Action<T, RepoWebClientException>> call)
{
    var answer = new TaskCompletionSource<T>();
    call((result, ex) =>
    {
        if (ex != null) answer.SetException(ex);
        else answer.SetResult(result);
    });
    return answer.Task.GetAwaiter().GetResult();
}

try
{
    Wait<object>(done => repo.Connect(args[0], args[1], args[2], ex => done(null, ex)));
    foreach (var teamspace in Wait<List<Teamspace>>(repo.GetTeamspaceList))
    {
        Console.WriteLine(teamspace.name);
        foreach (var project in Wait<List<Project>>(done => repo.GetProjectList(teamspace.name, done)))
        {
            Console.WriteLine("  " + project.name);
            var models = Wait<List<Model>>(done => repo.GetContainerList(teamspace.name, project._id, done))
                .Concat(Wait<List<Model>>(done => repo.GetFederationList(teamspace.name, project._id, done)));
            foreach (var model in models)
            {
                var stat = Wait<ModelStat>(done => repo.GetModelStat(model, done));
                Console.WriteLine($"    {(model.isFederation ? "federation" : "container")} {model.name}: {stat.revisions.total} revisions");
            }
        }
    }
}
catch (RepoWebClientException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
return 0;
