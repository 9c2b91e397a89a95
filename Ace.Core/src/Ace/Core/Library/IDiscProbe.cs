/*
 * Asynchronously checks a PlayTarget and returns a ProbeResult describing it.
 */
using Ace.Core.Play;

namespace Ace.Core.Library;

public interface IDiscProbe
{
    Task<ProbeResult> CheckAsync(PlayTarget target);
}
