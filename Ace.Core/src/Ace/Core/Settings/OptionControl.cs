/*
 * Names the kinds of editor control a settings option can be shown with.
 */
namespace Ace.Core.Settings;

public enum OptionControl
{
    Toggle,
    Number,
    Choice,
    Text,
    File,
    Folder
}
