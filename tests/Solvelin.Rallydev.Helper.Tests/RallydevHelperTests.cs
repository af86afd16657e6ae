using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Rally.RestApi;
using Xunit;

namespace Solvelin.Rallydev.Helper.Tests
{
    /// <summary>
    /// The jobs, called as MainWindow calls them, against the Rally server stand-in; one class,
    /// so the tests never share RallydevHelper's static API at the same time.
    /// </summary>
    public class RallydevHelperTests
    {
        /// <summary>
        /// Starts a fresh stand-in on a free loopback port, points RallyServer at it and logs in.
        /// </summary>
        static void Login(string user = "alice@solvelin.test", string password = "alice-pw")
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            new RallyServer.Server(prefix, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            Properties.Settings.Default["RallyServer"] = prefix;
            RallydevHelper.Initilize(user, password);
        }

        [Fact]
        public void Templates_AreStringCollectionSettingsOfTaskNames()
        {
            var templates = Properties.Settings.Default.Templates;
            Assert.Contains("DefectTemplate", templates.Cast<string>());
            foreach (var name in templates)
            {
                // Each template name must also be a setting holding a non-empty StringCollection;
                // a missing or other-typed setting gives null from the as cast and fails here.
                Assert.NotEmpty(Properties.Settings.Default[name] as StringCollection);
            }
        }

        [Fact]
        public void Login_GivesWorkspaceAndEnabledUsersSorted_AndAWrongPasswordThrows()
        {
            Login();
            Assert.Equal("/workspace/1", RallydevHelper.GetWorkspace());
            var users = RallydevHelper.GetUsers();
            Assert.Equal(new[] { "alice@solvelin.test", "carol@solvelin.test", "dave@solvelin.test" }, users.Select(u => u.UserName));
            // The refs /user/2, /user/1, /user/4 next to alphabetical names show the list is
            // sorted by name rather than ref, and that /user/3 is left out.
            Assert.Equal(new[] { "/user/2", "/user/1", "/user/4" }, users.Select(u => u.UserRef));

            Login(password: "wrong");
            Assert.ThrowsAny<WebException>(() => RallydevHelper.GetWorkspace());
        }

        [Fact]
        public void CreateTasks_LeavesTasksUnderTheStory_WithActualsOnlyWhenAsked()
        {
            Login();
            var workspaceRef = RallydevHelper.GetWorkspace();
            var owner = RallydevHelper.GetUsers()[1];
            // An unknown story id gives an empty ref rather than an exception.
            Assert.Equal("", RallydevHelper.GetStoryRef(new TaskRequest { StoryId = "US9" }));
            var storyRef = RallydevHelper.GetStoryRef(new TaskRequest { StoryId = "US2" });
            Assert.Equal("/hierarchicalrequirement/2", storyRef);

            foreach (var updateActuals in new[] { false, true })
            {
                var req = new TaskRequest { StoryId = "US2", shouldUpdateActuals = updateActuals };
                var row = new Model.Task { Name = "Task " + updateActuals, Estimate = 2.5f, RallyUser = owner };
                Assert.True(RallydevHelper.CreateTask(req, storyRef, workspaceRef, row).Success);
            }

            // An empty query matches every task, up to the default Limit of 20; the cast to
            // dynamic lets t.Name read fields through TryGetMember.
            var created = RallydevHelper.RestApi.Query(new Request("task") { Query = new Query("") }).Results.Cast<dynamic>().ToList();
            Assert.Equal(new[] { "Task False", "Task True" }, created.Select(t => (string)t.Name));
            foreach (var task in created)
            {
                Assert.Equal(2.5m, task.Estimate);
                Assert.Equal(2.5m, task.ToDo);
                Assert.Equal(owner.UserRef, task.Owner);
                Assert.Equal(storyRef, task.WorkProduct);
            }
            // The indexer throws for a missing field, which shows Actuals was not sent at all when
            // shouldUpdateActuals was false.
            Assert.Throws<KeyNotFoundException>(() => ((DynamicJsonObject)created[0])["Actuals"]);
            Assert.Equal(2.5m, created[1].Actuals);

            var unowned = RallydevHelper.CreateTask(new TaskRequest(), storyRef, workspaceRef, new Model.Task { Name = "No owner picked" });
            Assert.True(unowned.Success);

            var refused = RallydevHelper.CreateTask(new TaskRequest(), storyRef, workspaceRef, new Model.Task { Name = "", RallyUser = owner });
            Assert.False(refused.Success);
            Assert.Contains("Name", refused.Errors[0]);
        }

        [Fact]
        public void UserLookup_GivesTheNamedUsersRef_OrEmpty()
        {
            Login();
            var workspaceRef = RallydevHelper.GetWorkspace();
            Assert.Equal("/user/4", RallydevHelper.GetUserRef(workspaceRef, new Model.Task { User = "dave@solvelin.test" }));
            Assert.Equal("", RallydevHelper.GetUserRef(workspaceRef, new Model.Task { User = "nobody@solvelin.test" }));
            Assert.Equal("", RallydevHelper.GetUserRef(workspaceRef, new Model.Task { User = "" }));
        }
    }
}
