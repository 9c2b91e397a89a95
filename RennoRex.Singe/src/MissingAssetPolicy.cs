/*
 * Two choices for a missing asset: give a placeholder handle or raise a script error.
 */
namespace RennoRex.Singe;

public enum MissingAssetPolicy
{
    PlaceholderHandle,
    ScriptError
}
