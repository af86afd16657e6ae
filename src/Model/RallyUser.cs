/*
 * Holds a user's name and the reference sent as a task's owner.
 */
namespace Solvelin.Rallydev.Helper.Model
{
    public class RallyUser
    {
        public string UserName { get; set; }

        public string UserRef { get; set; }
    }
}
