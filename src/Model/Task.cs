/*
 * One task grid row: its name, its estimate and an optional owner.
 */
using System.Threading.Tasks;

namespace Solvelin.Rallydev.Helper.Model
{
    public class Task
    {
        public string Name { get; set; }

        public float Estimate { get; set; }

        public RallyUser  RallyUser { get; set; } 

        public string User { get; set; }

    }
}
