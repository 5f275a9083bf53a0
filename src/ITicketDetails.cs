/*
 * Declares the members shared by IssueDetails and RiskDetails: identity, owner, creator role,
 * creation and due times as long values, assigned roles, account and model, description,
 * thumbnail, resources, comments and viewpoint.
 */
using System.Collections.Generic;

namespace repoInterface
{
    public interface ITicketDetails
    {
        string _id { get; set; }
        string name { get; set; }
        string owner { get; set; }
        string creator_role { get; set; }
        long created { get; set; }
        long due_date { get; set; }
        List<string> assigned_roles { get; set; }
        string account { get; set; }
        string model { get; set; }
        string desc { get; set; }
        string thumbnail { get; set; }
        List<Resource> resources { get; set; }
        List<TicketComment> comments { get; set; }
        Viewpoint viewpoint { get; set; }
    }
}
