/*
 * Two colour themes; Light is the enum's default zero value.
 */
namespace RCLiPoLog
{
    public enum Theme { Light, Dark }
}
