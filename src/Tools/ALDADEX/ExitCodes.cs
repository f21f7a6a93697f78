/*
 * Exit codes for the tool; Ok is the only member and takes the value zero.
 */
namespace Zalnovel.Tools.ALDADEX
{
    public enum ExitCodes
    {
        Ok
    }
}
