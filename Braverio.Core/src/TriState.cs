/*
 * Three-valued flag where Unknown is 0, so an unset field reads as Unknown rather than No.
 */
namespace Braverio.Core
{
    public enum TriState
    {
        Unknown = 0,
        No = 1,
        Yes = 2
    }
}
