using System.Collections.Generic;
using System.Threading.Tasks;

namespace Solvelin.Rallydev.Helper
{
    /// <summary>
    /// Everything the background worker needs to create one batch of tasks under a story.
    /// </summary>
    public class TaskRequest
    {
        public string User { get; set; }
        public string Pwd { get; set; }
        public List<Model.Task> Tasks { get; set; }

        //whether shoudl update actuals along with creating task
        public bool shouldUpdateActuals { get; set; }

        /// <summary>
        /// The story's FormattedID as typed, matched exactly against the server.
        /// </summary>
        public string StoryId { get; set; }
    }
}
