/*
 * Two choices for an invalid handle: ignore it or raise a script error.
 */
namespace RennoRex.Singe;

public enum InvalidHandlePolicy
{
    Ignore,
    ScriptError
}
