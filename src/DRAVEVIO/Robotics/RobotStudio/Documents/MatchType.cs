/*
 * Lists the comparisons a match can use: equality, containment, less or greater.
 */
namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
    public enum MatchType
    {
        Equals,
        Contains,
        Less,
        Greater
    }
}
