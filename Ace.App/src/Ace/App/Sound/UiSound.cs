/*
 * Kinds of interface sound: moving, selecting and going back.
 */
namespace Ace.App.Sound;

public enum UiSound
{
    Move,
    Select,
    Back,
}
