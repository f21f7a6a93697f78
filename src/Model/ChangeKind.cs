/*
 * Classifies a recorded change as an improvement, a bug fix or a refactoring.
 */
namespace Zalnovel.Model
{
    public enum ChangeKind
    {
        Improvement,
        FixedBug,
        Refactoring
    }
}
