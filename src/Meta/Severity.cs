/*
 * Lists the severity levels a logged message can carry, from regular output to debug and
 * suggestion entries.
 */
namespace Zalnovel.Meta
{
    public enum Severity
    {
        Regular,
        Warning,
        Error,
        Fatal,
        Debug,
        Suggestion
    }
}
