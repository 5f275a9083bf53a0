/*
 * Holds the data shapes exchanged with the web API, together with the exception and connection
 * state used around requests. RepoWebClientException turns an error response or error text into a
 * RepoError, parsing JSON with LitJson and falling back to the raw text as the message.
 * ConnectionParameters derives the API address from the host URL and coordinates login
 * verification under a lock: ShouldVerifyConnection lets one caller start a check, and
 * VerificationFinished clears the flag and notifies whoever subscribed to OnLoginVerified in the
 * meantime. The remaining types are serialisable records for tickets, risks, models, projects and
 * teamspaces, and Model adds role-based permission checks and unit parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace repoInterface
{
    [Serializable]
    public class RepoWebClientException : Exception
    {
        private RepoError _data;
        public RepoError data
        {
            get { return _data; }
            protected set { _data = value; }
        }
        /// <summary>
        /// Appends the HTTP status on a new line in brackets when it is non-zero. Example: message
        /// "Not found" with status 404 gives "Not found", a newline, then "(404)".
        /// </summary>
        public override string Message
        {
            get
            {
                if (data.status != 0)
                    return string.Format("{0}{1}({2})", _data.message, Environment.NewLine, data.status);
                else
                    return _data.message;
            }
        }
        /// <summary>
        /// Parses the text as a RepoError with LitJson; if parsing throws for any reason, the raw
        /// text itself becomes the message, so the error detail is still shown.
        /// </summary>
        RepoError ParseJSONData(string data)
        {
            try
            {
                return LitJson.JsonMapper.ToObject<RepoError>(data);
            }
            catch (Exception)
            {
                return new RepoError { message = data };
            }
        }
        /// <summary>
        /// Reads the whole response body. Only a content type containing application/json, in any
        /// casing, is parsed; any other body is replaced by a generic retry message.
        /// </summary>
        public RepoWebClientException(System.Net.HttpWebResponse hwr)
        {
            var s = new System.IO.StreamReader(hwr.GetResponseStream()).ReadToEnd();
            if (hwr.ContentType.ToLower().Contains("application/json"))
            {
                data = ParseJSONData(s);
            }
            else
            {
                data = new RepoError() { message = "Unexpected server response. Please try again later." };
            }
        }
        /// <summary>
        /// Builds the error from raw text, which may be JSON or plain text; ParseJSONData handles
        /// both.
        /// </summary>
        public RepoWebClientException(string data)
        {
            this.data = ParseJSONData(data);
        }
        /// <summary>
        /// status stays 0 when the body gives none, and Message then leaves it out.
        /// </summary>
        public class RepoError
        {
            public string message;
            public string code;
            public int value;
            public int status;
        }
    }

    [Serializable]
    public class ConnectionParameters
    {
        internal string host;
        public string user;
        public string password;
        internal string apiAddress;
        /// <summary>
        /// Guards verificationInProgress together with taking and clearing the OnLoginVerified
        /// subscribers, so starting and finishing a verification cannot interleave.
        /// </summary>
        readonly object verifyLoginLock = new object();
        bool verificationInProgress = false;
        
        /// <summary>
        /// Raised once per verification round, with this object as sender and empty arguments.
        /// </summary>
        internal event EventHandler OnLoginVerified;

        /// <summary>
        /// Takes the subscribers and clears the flag under the lock, then notifies the ones taken, so
        /// each waiter is notified once and a later check starts with no listeners.
        /// </summary>
        internal void VerificationFinished()
        {
            EventHandler waiters;
            lock (verifyLoginLock)
            {
                waiters = OnLoginVerified;
                OnLoginVerified = null;
                verificationInProgress = false;
            }
            // Handlers run after the lock is released, so other threads calling
            // ShouldVerifyConnection are not held up while handlers execute.
            waiters?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Test-and-set: returns true only to a caller that finds no verification running, and
        /// marks one as running. Of several concurrent callers exactly one gets true, and the rest
        /// get false until VerificationFinished clears the flag.
        /// </summary>
        internal bool ShouldVerifyConnection()
        {
            bool result;
            lock (verifyLoginLock)
            {
                result = !verificationInProgress;
                verificationInProgress = true;
            }
            return result;
        }

        /// <summary>
        /// The host must be an absolute URI, because new Uri throws otherwise. The API address
        /// keeps only the scheme and authority (host plus any port), drops any path, and appends
        /// /api.
        /// </summary>
        internal ConnectionParameters(string host, string username, string password) {
            this.host = host;
            user = username;

            this.password = password;
            // Build the api server address
            Uri hostUri = new Uri(host);
            apiAddress = hostUri.Scheme + "://" + hostUri.Authority + "/api";
        }
    }

    public class LoginResponse
    {
        public string username;
    }

    public class SsoAuthData
    {
        public string link;
        public string sessionCookie;
    }

    [Serializable]
    public class TopicTypes
    {
        public string value;
        public string label;
    }

    [Serializable]
    public class JobList
    {
        public List<JobInfo> jobs;
    }

    [Serializable]
    public class JobInfo
    {
        public string _id;
        public string color;
    }

    [Serializable]
    public class TeamspaceUserList
    {
        public List<TeamspaceUser> members;
    }

    [Serializable]
    public class RiskCategoriesList
    {
        public List<string> riskCategories;
    }

    [Serializable]
    public class TeamspaceUser
    {
        // Username
        public string user = "";
        public string firstName = "";
        public string lastName = "";
        public string company = "";
        public string job = "";
        public string[] permissions;
        public bool isCurrentUser;
    }

    [Serializable]
    public class ModelProperties
    {
        // Project unit
        public string unit;
        // Model default topic_types
        public List<TopicTypes> topicTypes;
    }

    [Serializable]
    public class ModelSettings
    {
        // Model ID
        public string _id;
        // Model name
        public string name;
        // Model type
        public string type;
        // Project unit
        public string unit;
        // model properties
        public ModelProperties properties;
        // Model sub-models (if any)
        public SubModel[] subModels;
    }

    [Serializable]
    public class SubModel
    {
        // Sub-model database
        public string database;
        // Sub-model model ID
        public string model;
        // Sub-model name
        public string name;
    }

    [Serializable]
    public class ModelRevisionList
    {
        public List<ModelRevision> revisions;
    }

    [Serializable]
    public class ModelRevision
    {
        // Revision ID
        public string _id;
        public string author;
        public string desc;
        // Revision TAG
        public string tag;
        public long timestamp;
        public string format;
    }

    /// <summary>
    /// Each criterion is a list of strings, whereas RiskDetails and SuggestionMitigationCriteria
    /// hold a single string under the same names.
    /// </summary>
    [Serializable]
    public class MitigationsCriteria
    {
        public List<string> associated_activity;
        public List<string> category;
        public List<string> element;
        public List<string> location_desc;
        public List<string> mitigation_stage;
        public List<string> mitigation_type;
        public List<string> risk_factor;
        public List<string> scope;
    }

    [Serializable]
    public class IssuesList
    {
        public List<IssueDetails> issues;
    }

    /// <summary>
    /// A clipping plane: a normal that the validity checks require to have three components, a
    /// distance, and an integer direction value.
    /// </summary>
    [Serializable]
    public class Clip
    {
        public List<double> normal;
        public double distance;
        public int clipDirection;
    }

	/// <summary>
	/// A TeamspaceSetting is a C# object that represents the teamspae settings. It has properties:
	/// List<string> topicTypes
	/// </summary>
	[Serializable]
	public class TeamspaceSetting
	{
		/// <summary>
		/// Both lists start empty rather than null, so a new instance can be iterated without null
		/// checks.
		/// </summary>
		public List<string> topicTypes = new List<string>();
		public List<string> riskCategories = new List<string>();
	}

	[Serializable]
    public class Viewpoint
    {
        public string screenshot;
        public List<double> up;
        public List<double> view_dir;
        public List<double> position;
        public List<double> right;
        public List<Clip> clippingPlanes;
        public string type;
        public double orthographicSize;
        /// <summary>
        /// A null type counts as perspective. Setting true writes "perspective" and setting false
        /// writes "orthographic", so a read after a set returns the value that was set.
        /// </summary>
        public bool IsPerspective
        {
            get => type == null || type == "perspective";
            set => type = value ? "perspective" : "orthographic";
        }
        /// <summary>
        /// Valid only with exactly three components in each of up, view_dir and position; right is
        /// not checked.
        /// </summary>
        public bool IsValid() {
            return (up?.Count == 3 && view_dir?.Count == 3 && position?.Count == 3);
        }

        public bool AreClippingPlanesPresent()
        {
            return clippingPlanes?.Count > 0;
        }
        
        /// <summary>
        /// Same rule as View: at least one plane, and every normal has three components.
        /// </summary>
        public bool AreClippingPlanesValid()
        {
            return AreClippingPlanesPresent() && !clippingPlanes.Any(cp => cp.normal.Count != 3);
        }
        
        /// <summary>
        /// Maps this viewpoint onto a custom ticket View: view_dir becomes camera.forward and
        /// orthographicSize becomes camera.size, right is dropped, and state is left null. The
        /// lists are shared with this viewpoint, not copied.
        /// </summary>
        public dataTypes.customTickets.View ToView() => new dataTypes.customTickets.View
        {
            screenshot = screenshot,
            camera = new dataTypes.customTickets.ViewCamera
            {
                type = type,
                up = up,
                position = position,
                forward = view_dir,
                size = orthographicSize
            },
            clippingPlanes = clippingPlanes,
        };
    }

    [Serializable]
    public class CommentAction
    {
        public string property;
        public string from;
        public string to;
    }

    [Serializable]
    public class TicketComment
    {
        public string guid;
        public string owner;
        public long created;
        public string comment;
        public CommentAction action;
        public Viewpoint viewpoint;
    }

    [Serializable]
    public class NewComment
    {
        public string comment;
        public Viewpoint viewpoint;
    }

    [Serializable]
    public class Resource
    {
        public string _id;
        public string link;
        public string name = "unnamed";
        public long createdAt;
        public int size;
        public string user;
    }

    public class AttachResourceUrlsRequest
    {
        public string[] names;
        public string[] urls;
    }

    public class DetachResourceRequest
    {
        public string _id;
    }

    /// <summary>
    /// The property-backed members implement ITicketDetails; status, number, topic_type and
    /// priority are plain fields outside that interface, and number starts at -1 until it is set.
    /// </summary>
    [Serializable]
    public class IssueDetails : ITicketDetails, ITicketModel
    {
        // Ticket ID
        public string _id { get; set; } = "";
        // Ticket name
        public string name { get; set; } = "";
        // Ticket status
        public string status = "";
        // Username of ticket owner
        public string owner { get; set; } = "";
        // Author's role on the model
        public string creator_role { get; set; }
        // Ticket creation time
        public long created { get; set; }
        // Ticket deadline
        public long due_date { get; set; }
        // Ticket reference number
        public int number = -1;
        // Ticket topic type
        public string topic_type = "";
        // Ticket assigned users
        public List<string> assigned_roles { get; set; } = new List<string>();
        // Ticket priority
        public string priority = "";
        // Ticket model account
        public string account { get; set; } = "";
        // Ticket model
        public string model { get; set; } = "";
        // Ticket description
        public string desc { get; set; } = "";
        // Ticket screenshot thumbnail
        public string thumbnail { get; set; }
        // Viewpoint
        public Viewpoint viewpoint { get; set; }
        // Resources
        public List<Resource> resources { get; set; } = new List<Resource>();
        // Comments
        public List<TicketComment> comments { get; set; } = new List<TicketComment>();
    }

    /// <summary>
    /// Numeric risk scores start at -1 and text fields at empty strings. Of the ITicketDetails
    /// members, only name, assigned_roles, desc, resources and comments get initial values; the
    /// rest stay null or 0 until set.
    /// </summary>
    [Serializable]
    public class RiskDetails : ITicketDetails, ITicketModel
    {
        public string name { get; set; } = "";
        public string rev_id;
        public int number = -1;
        // Author's role on the model
        public string creator_role { get; set; }
        public List<string> assigned_roles { get; set; } = new List<string>();
        public string desc { get; set; } = "";
        public List<double> position;
        public List<double> norm;
        public int likelihood = -1;
        public string location_desc = "";
        public string mitigation_desc = "";
        public string mitigation_detail = "";
        public string mitigation_stage = "";
        public string mitigation_status = "";
        public string mitigation_type = "";
        public int overall_level_of_risk = -1;
        public string safetibase_id = "";

        public string category = "";
        public string associated_activity = "";
        public string element = "";
        public int consequence = -1;
        public int residual_consequence = -1;
        public int residual_likelihood = -1;
        public string residual_risk = "";
        public string risk_factor = "";
        public string scope = "";

        public string _id { get; set; }
        public string owner { get; set; }
        public long created { get; set; }
        public long due_date { get; set; }
        public string account { get; set; }
        public string model { get; set; }
        public string thumbnail { get; set; }
        public Viewpoint viewpoint { get; set; }
        public List<Resource> resources { get; set; } = new List<Resource>();
        public List<TicketComment> comments { get; set; } = new List<TicketComment>();
    }

    [Serializable]
    public class SuggestionMitigationCriteria
    {
        /// <summary>
        /// Declaring the copying constructor removes the implicit parameterless one, so this
        /// restores it for code that creates an empty instance.
        /// </summary>
        public SuggestionMitigationCriteria()
		{

		}

        /// <summary>
        /// Copies six text fields with matching names from a risk; the risk's mitigation and score
        /// fields are left out.
        /// </summary>
        public SuggestionMitigationCriteria(RiskDetails riskDetails)
        {
            associated_activity = riskDetails.associated_activity;
            category = riskDetails.category;
            element = riskDetails.element;
            location_desc = riskDetails.location_desc;
            risk_factor = riskDetails.risk_factor;
            scope = riskDetails.scope;
		}

        public string associated_activity { get; set; }
        public string category { get; set; }
        public string element { get; set; }
        public string location_desc { get; set; }
        public string risk_factor { get; set; }
        public string scope { get; set; }
    }

    [Serializable]
    public class SuggestedMitigation
    {
        public string mitigation_desc { get; set; } = "";
        public string mitigation_detail { get; set; } = "";
        public string mitigation_stage { get; set; } = "";
        public string mitigation_type { get; set; } = "";
    }

    public enum Roles
    {
        ADMIN,
        COLLABORATOR,
        COMMENTER,
        VIEWER
    }

    public enum Units
    {
        NONE,
        UNSUPPORTED,
        METRES,
        MILIMETRES,
        CENTIMETRES,
        DECIMETRES,
        FEET
    }

    /// <summary>
    /// revisions carries a total count, a last-updated time as a long, and the latest revision
    /// string.
    /// </summary>
    public class ModelStat
    {
        public class ModelStateRevision
        {
            public int total;
            public long lastUpdated;
            public string latestRevision;
        }
        public class ModelStateContainer
        {
            public string _id;
        }
        public string type;
        public string code;
        public string unit;
        public string desc;
        public long lastUpdated;
        public ModelStateRevision revisions;
        public List<ModelStateContainer> containers;
    }

    public class Model
    {
        /// <summary>
        /// Admin, collaborator and commenter may create tickets, and viewer may not. Reading Roles
        /// throws for any other role text, so this check throws too.
        /// </summary>
        public bool CanCreateTicket()
        {
            return Roles == Roles.ADMIN || Roles == Roles.COLLABORATOR || Roles == Roles.COMMENTER;
        }

        public bool CanCommentTicket()
        {
            return Roles == Roles.ADMIN || Roles == Roles.COLLABORATOR || Roles == Roles.COMMENTER;
        }

        /// <summary>
        /// Uploading needs admin or collaborator; commenters and viewers are refused.
        /// </summary>
        public bool CanUploadFile()
        {
            return Roles == Roles.ADMIN || Roles == Roles.COLLABORATOR;
        }

        public string project;
        public string teamspace;
        public string _id;
        public bool isFederation;
        public string name;
        public string tag;
        public string units;
        public bool isAdmin;
        public bool isFavourite;
        public string role;

        /// <summary>
        /// Maps the unit abbreviation case-sensitively; anything unrecognised, including null or
        /// "MM", falls back to METRES.
        /// </summary>
        public Units Units
        {
            get
            {
                switch (units)
                {
                    case "mm":
                        return Units.MILIMETRES;
                    case "cm":
                        return Units.CENTIMETRES;
                    case "dm":
                        return Units.DECIMETRES;
                    case "m":
                        return Units.METRES;
                    case "ft":
                        return Units.FEET;
                    default:
                        return Units.METRES;
                }
            }
        }

        /// <summary>
        /// Maps the role text to Roles case-sensitively; null or any other text throws a plain
        /// Exception with the message "Unexpected role".
        /// </summary>
        public Roles Roles
        {
            get
            {
                switch (role)
                {
                    case "admin":
                        return Roles.ADMIN;
                    case "collaborator":
                        return Roles.COLLABORATOR;
                    case "commenter":
                        return Roles.COMMENTER;
                    case "viewer":
                        return Roles.VIEWER;
                    default:
                        throw new Exception("Unexpected role");
                }

            }
        }
    }

    /// <summary>
    /// Models of both kinds are kept as Model records, split into the containers and federations
    /// lists.
    /// </summary>
    public class Project
    {
        public string _id;
        public string name;
        public string teamspace;
        public List<Model> containers;
        public List<Model> federations;
        public bool isAdmin;
    }

    public class Teamspace
    {
        public List<Project> projects;
        public string name;
        public bool isAdmin;
    }

    /// <summary>
    /// Account, Teamspace, Project and Model nest in that order, each holding a list of the next.
    /// </summary>
    public class Account
    {
        public List<Teamspace> teamspaces;
        public string username;
        public string firstName;
        public string lastName;
    }

    /// <summary>
    /// Orders projects by name with string.CompareTo, which compares using the current culture; a
    /// null project compares equal to anything.
    /// </summary>
    public class ProjectCompare : IComparer<Project>
    {
        public int Compare(Project x, Project y)
        {
            if (x == null || y == null)
            {
                return 0;
            }
            else
            {
                return x.name.CompareTo(y.name);
            }
        }
    }

    /// <summary>
    /// Orders models by name, with the same null handling as ProjectCompare.
    /// </summary>
    public class ModelCompare : IComparer<Model>
    {
        public int Compare(Model x, Model y)
        {
            if (x == null || y == null)
            {
                return 0;
            }
            else
            {
                return x.name.CompareTo(y.name);
            }
        }
    }

    public class PluginVersion
    {
        public string current;
        public List<string> supported;
    }

    /// <summary>
    /// Holds the overall VERSION string and one PluginVersion each for the navis, revit and civil
    /// keys.
    /// </summary>
    public class Version
    {
        public string VERSION;
        public PluginVersion navis;
        public PluginVersion revit;
        public PluginVersion civil;
    }
}
