using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ace.Core.Play;

/// <summary>
/// Joins arguments into one Windows command line that the usual command-line parsing splits back into the same
/// arguments.
///
/// The rule, for each argument: bare when it is non-empty and has no whitespace and no quote; otherwise wrapped in
/// quotes, with the backslashes that sit immediately before an embedded quote doubled plus one, and the
/// backslashes before the closing quote doubled (else an argument ending in <c>\</c> escapes it). Any other
/// backslash is emitted verbatim.
/// </summary>
public static class ArgvQuote
{
    public static string Join(IEnumerable<string> args) => string.Join(" ", args.Select(Quote));

    private static string Quote(string arg)
    {
        // An empty argument falls through to quoting and becomes "", so it still counts as an
        // argument.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return arg;
        }

        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Before a quote the run is doubled plus one, so the quote stays an escaped character rather than
            // closing the argument.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            // The count resets at every other character, so only backslashes directly before a
            // quote are doubled. For example, a\"b becomes "a\\\"b".
            backslashes = 0;
            quoted.Append(c);
        }

        // The trailing run precedes the closing quote this method adds, so it doubles unconditionally.
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
