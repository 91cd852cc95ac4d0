// Stand-in for the pantograph model's solution (Valvalix.Models.Pantograph): a plain value the host sets.
namespace Valvalix.Models.Pantograph
{
    public struct PantographSolution
    {
        public bool exists;
        public double passiveJoint1Angle;
        public double passiveJoint2Angle;
    }
}
