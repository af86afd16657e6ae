/*
 * Static wrapper around one shared RallyRestApi connection, opened by Initilize against the server
 * named in settings with API version v2.0. Every other method queries or creates through that
 * connection, so Initilize must run first. At login the caller fetches the workspace reference and
 * the user list; when creating, it looks up the story's reference by its formatted id and then
 * creates one task per row, linked to that story in the workspace.
 */
using Rally.RestApi;
using Rally.RestApi.Response;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Solvelin.Rallydev.Helper
{
    public class RallydevHelper
    {
        /// <summary>
        /// Shared by all methods and replaced on each Initilize call.
        /// </summary>
        public static RallyRestApi RestApi {get;set;}
        /// <summary>
        /// Holds the reference last found by GetWorkspace.
        /// </summary>
        public static string WorksspaceRef { get; set; }


        public static void Initilize(string user,string password)
        {
            RestApi = new RallyRestApi(user, password, Properties.Settings.Default.RallyServer, "v2.0");
        }

        public static List<Model.RallyUser> GetUsers()
        {
            var users = new List<Model.RallyUser>();
            var userRequest = new Request("user");
            userRequest.Query = new Query("");
            userRequest.Limit = 10000; //The maximum number of results to return
            var queryResult = RestApi.Query(userRequest);
            foreach(var t in queryResult.Results)
            {
                // Results are dynamic JSON objects; users marked Disabled are left out.
                dynamic u = t;
                if (!u.Disabled)
                {
                  users.Add(new Model.RallyUser()
                    {
                        UserName = u.UserName,
                        UserRef = u._ref
                    });
                }
            }

            // Sorts by UserName with the culture-aware string comparison.
            users.Sort((first, second) => first.UserName.CompareTo(second.UserName));
            return users;
        }


        public static string GetWorkspace()
        {
            var request = new Request("Workspace");
            request.Query = new Query("");
            var response = RestApi.Query(request);

            // Only the first workspace the query returns is used.
            dynamic result = response.Results.FirstOrDefault();

            WorksspaceRef = result._ref;
            return WorksspaceRef;
        }

        public static string GetStoryRef(TaskRequest req)
        {
            string storyRef = string.Empty;
           
            Request storyRequest = new Request("HierarchicalRequirement");
            storyRequest.Query = new Query("FormattedID", Query.Operator.Equals, req.StoryId);
            var response = RestApi.Query(storyRequest);

            // If several stories match, the last one's reference is kept; with no match the empty
            // string is returned, which CreateTasks treats as a failed lookup.
            foreach(var r in response.Results)
            {
                dynamic res = r;
                storyRef = res["_ref"].ToString();
            }

            return storyRef;
        }

        public static CreateResult CreateTask(TaskRequest req,string storyRef,string workspaceRef, Model.Task item)
        {
            DynamicJsonObject toCreate = new DynamicJsonObject();
            toCreate["Name"] = item.Name;
            toCreate["Estimate"] = item.Estimate;
            // A row with no owner picked creates an unowned task.
            toCreate["Owner"] = item.RallyUser == null ? null : item.RallyUser.UserRef;
            if (req.shouldUpdateActuals)
            {
                toCreate["Actuals"] = item.Estimate;
            }

            toCreate["ToDo"] = item.Estimate;
            // WorkProduct links the new task to the story.
            toCreate["WorkProduct"] = storyRef;
            
            // The result is returned unchecked; CreateTasks tests Success and shows its first
            // error.
            return RestApi.Create(workspaceRef, "task", toCreate);
        }

        /// <summary>
        /// Finds a user by UserName within the workspace; an empty User or no match gives the empty
        /// string.
        /// </summary>
        public static string GetUserRef(string workspaceRef , Model.Task item)
        {
            string userRef = string.Empty;

            if (!string.IsNullOrEmpty(item.User))
            {
                Request userRequest = new Request("user");
                userRequest.Workspace = workspaceRef;
                userRequest.Query = new Query("UserName", Query.Operator.Equals, item.User);
                var queryResult = RestApi.Query(userRequest);
                dynamic result = queryResult.Results.FirstOrDefault();
                userRef = result == null ? string.Empty : result._ref;
            }
          
            return userRef;
        }
    }
}
