/*
 * Builds the table of input actions for each supported game: the keys and pad controls that
 * trigger them, and the code or host action each one produces. `For` selects a game by name and
 * chains shared pieces in a fixed order: coins, start buttons, usually the four directions, the
 * game's own buttons, and finally the host controls from `Tail`. `A` creates actions that send a
 * code to the emulated machine. `H` creates host-only actions. Both swap a null key or pad list
 * for the shared empty array. Every call to `For` builds a fresh list, and an unknown name returns
 * an empty array rather than null.
 */
using System.Collections.Generic;
using System.Linq;

namespace RennoRex.App.Input
{
    /// <summary>
    /// One game input: its id, label and description, the default keys and
    /// pad controls, the code the emulated machine receives (`Code`, -1 when
    /// nothing is sent, -2 for the host's own actions) and the host action.
    /// </summary>
    public sealed record ActionDef(string Id, string Label, string Description,
        string[] DefaultKeys, string[] DefaultPads, int Code,
        HostAction Host = HostAction.None)
    {
        /// <summary>
        /// The first entry of each array is the default binding, and the later entries are extra
        /// bindings. For example, "skill2" has keys {"8", "LeftAlt"}, so this returns "8". It
        /// returns null only for an empty array, which never means a null array, because `A` and
        /// `H` replace null.
        /// </summary>
        public string? DefaultKey => DefaultKeys.Length == 0 ? null : DefaultKeys[0];
        /// <summary>
        /// This follows the same rule for pads. "coin2" is created with null pads, which become
        /// `None`, so this property returns null for it.
        /// </summary>
        public string? DefaultPad => DefaultPads.Length == 0 ? null : DefaultPads[0];
    }

    /// <summary>
    /// The actions of each game `ActionDef`. Unknown names: an empty list.
    /// </summary>
    public static class GameActions
    {
        /// <summary>
        /// Passing null for keys or pads means there is no default of that kind. The shared empty
        /// array stands in for it, so `DefaultKeys` and `DefaultPads` are never null. `Host` keeps
        /// its default `HostAction.None`.
        /// </summary>
        static ActionDef A(string id, string label, string description,
            string[]? keys, string[]? pads, int code) =>
            new(id, label, description, keys ?? None, pads ?? None, code);

        /// <summary>
        /// Host actions always get code -2, so they carry a `HostAction` value instead of a machine
        /// code.
        /// </summary>
        static ActionDef H(string id, string label, string description,
            string[]? keys, string[]? pads, HostAction host) =>
            new(id, label, description, keys ?? None, pads ?? None, -2, host);

        /// <summary>
        /// This collects its arguments into an array in the order given. The order matters because
        /// element 0 becomes the default key or pad.
        /// </summary>
        static string[] S(params string[] items) => items;

        /// <summary>
        /// This matches exactly these eleven names, separately from `For`. For each of these games,
        /// the list from `For` includes at least one action with the raw code 20, 21 or 22. In
        /// contrast, "singe" and "lair" give their extra buttons code -1 and return false here.
        /// </summary>
        public static bool HasSkillButtons(string game) => game switch
        {
            "ace" or "sdq" or "esh" or "cliff" or "cobra" or "mach3" or "firefox"
              or "roadblaster" or "badlands" or "bega" or "interstellar" => true,
            _ => false,
        };

        /// <summary>
        /// This yields up, down, left and right, in that order. The keyboard arrows are always
        /// bound. `what` starts each description, so "Move" gives "Move up.".
        /// </summary>
        static IEnumerable<ActionDef> Directions(string what, bool stickAsButtons)
        {
            // The d-pad always comes first, so it is the default pad control. With stickAsButtons,
            // the left stick's matching direction is added as a second binding. Only "firefox"
            // passes false, which keeps its left stick for analogue use.
            yield return A("up", "Up", what + " up.", S("Up"),
                stickAsButtons ? S("DPadUp", "LeftStickUp") : S("DPadUp"),
                ArcadeCode.Up);
            // The same pattern applies here: the arrow key first, then the d-pad, with the left
            // stick added only when stickAsButtons is set.
            yield return A("down", "Down", what + " down.", S("Down"),
                stickAsButtons ? S("DPadDown", "LeftStickDown") : S("DPadDown"),
                ArcadeCode.Down);
            // Left is built the same way as up and down. "interstellar" skips `Directions` and
            // builds its left and right entries directly, with the stick already included.
            yield return A("left", "Left", what + " left.", S("Left"),
                stickAsButtons ? S("DPadLeft", "LeftStickLeft") : S("DPadLeft"),
                ArcadeCode.Left);
            // Right is the last of the four, so in every game that uses `Directions` the direction
            // entries come right after the start buttons.
            yield return A("right", "Right", what + " right.", S("Right"),
                stickAsButtons ? S("DPadRight", "LeftStickRight") : S("DPadRight"),
                ArcadeCode.Right);
        }

        /// <summary>The host's own controls, common to every game.</summary>
        static IEnumerable<ActionDef> Tail(bool serviceRestarts = false)
        {
            // serviceRestarts changes only the label and description; the key (F2), the missing
            // pad default and the code stay the same. "cliff", "cobra", "bega", "roadblaster",
            // "firefox", "esh", "interstellar" and "mach3" pass true. The remaining games use the
            // default false.
            yield return A("service",
                serviceRestarts ? "Test mode" : "Service",
                serviceRestarts ? "Test / self-test mode on and off; the board is restarted."
                                : "Service or test mode key.",
                S("F2"), null, ArcadeCode.Service);
            // Pause goes to the emulated machine as a code through `A`, unlike the three host
            // actions after it.
            yield return A("pause", "Pause", "Pause and resume (a Singe script receives this as its pause key and decides what to do).",
                S("P"), S("Y"), ArcadeCode.Pause);
            // The pad default is a two-button chord written with "+". Its parts are also used
            // alone elsewhere: "View" is the default pad for coin1 and "Menu" for start1, so the
            // chord shares those buttons.
            yield return H("menu", "Pause menu",
                "Opens the pause menu (Resume, Quit game): the game is paused while it is open. The default pad control is the chord View + Menu (Start).",
                S("F10"), S("View+Menu"), HostAction.Menu);
            // This has a keyboard default only and no pad default.
            yield return H("fullscreen", "Full screen", "Full screen on and off.",
                S("F11"), null, HostAction.Fullscreen);
            // Quit also has no pad default, so by default it can only be triggered from the
            // keyboard.
            yield return H("quit", "Quit", "Ends the program immediately (exit code 0).",
                S("Escape"), null, HostAction.Quit);
        }

        /// <summary>The two coin slots.</summary>
        static IEnumerable<ActionDef> Coins()
        {
            // Only the first slot has a pad default (View), which is also half of the pause-menu
            // chord.
            yield return A("coin1", "Coin 1", "Insert a coin (credit).",
                S("5"), S("View"), ArcadeCode.Coin1);
            // The second slot is bound to a key only. "firefox" adds a third slot, "coin3", right
            // after this one.
            yield return A("coin2", "Coin 2", "Insert a coin in the second slot.",
                S("6"), null, ArcadeCode.Coin2);
        }

        /// <summary>Player 1 start.</summary>
        static ActionDef Start1(string description) => A("start1", "Start 1",
            description, S("1"), S("Menu"), ArcadeCode.Start);

        /// <summary>Player 2 start.</summary>
        static ActionDef Start2(string description) => A("start2", "Start 2",
            description, S("2"), null, ArcadeCode.Start2);

        /// <summary>
        /// Each branch builds a new list with LINQ `Append` and `Concat` and then calls `ToList`,
        /// so callers can't affect each other's lists. List order follows the chain: coins first,
        /// `Tail` last. That means coin1, coin2, service, pause, menu, fullscreen and quit appear
        /// in every known game. The extra buttons follow a fixed key pattern across games. "7" (or
        /// X on the pad) gives 20, "8"/LeftAlt (B) gives 21, and "9"/Space (RightTrigger) gives 22.
        /// Where a game has two actions on one board input, such as "shoot2" or "sword2", the
        /// second one uses the 22 slot. "badlands" and "interstellar" leave out `Directions`.
        /// "firefox" has no Start 2, and it also uses the key "2" for code 20.
        /// </summary>
        public static IReadOnlyList<ActionDef> For(string game) => game switch
        {
            "singe" => Coins().Append(Start1("Start button (arcade code 4).")).Concat(Directions("Move", true))
                .Append(A("button1", "Button 1", "Button 1 (arcade code 6).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("button2", "Button 2", "Not sent to scripts: the arcade code of button 2 is not documented (a note is logged once).",
                    S("LeftAlt"), S("B"), -1))
                .Append(A("button3", "Button 3", "Not sent to scripts: the arcade code of button 3 is not documented (a note is logged once).",
                    S("Space"), S("RightTrigger"), -1))
                .Concat(Tail()).ToList(),

            "lair" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2)."))
                .Concat(Directions("Move", true))
                .Append(A("sword", "Sword / action", "Sword.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("button2", "Button 2", "No function in this game.",
                    S("LeftAlt"), S("B"), -1))
                .Append(A("button3", "Button 3", "No function in this game.",
                    S("Space"), S("RightTrigger"), -1))
                .Concat(Tail()).ToList(),

            "ace" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Move (diagonals by two directions)", true))
                .Append(A("sword", "Action button", "The action button.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("skill1", "Skill button 1", "Skill button 1.",
                    S("7"), S("X"), 20))
                .Append(A("skill2", "Skill button 2", "Skill button 2.",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("skill3", "Skill button 3", "Skill button 3.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail()).ToList(),

            "cliff" => Coins().Append(Start1("Start (player 1 button, which is also a FEET button of the board).")).Append(Start2("Player 2 button.")).Concat(Directions("Stick", true))
                .Append(A("hand1", "HAND 1", "HAND button.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("hand2", "HAND 2", "The second HAND button.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Append(A("feet1", "FEET 1", "FEET button (the same board input as Start 1).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("feet2", "FEET 2", "FEET button (the same board input as the player 2 button).",
                    S("7"), S("X"), 20))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "cobra" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Move the reticle", true))
                .Append(A("gun", "Gun", "The gun.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("missile", "Missile", "The missile.",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("fire2", "Second gun button", "The second gun button.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "badlands" => Coins()
                .Append(Start1("START: the game with the opening dialogue."))
                .Append(Start2("PASS: the game without the opening dialogue (the second start key)."))
                .Append(A("shoot", "Shoot", "The one SHOOT button.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("shoot2", "Shoot (second key)", "The same button.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail()).ToList(),

            "bega" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Move (the stick's four directions)", true))
                .Append(A("button1", "Button 1", "Button 1 (port 0x1000 bit 4).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("button2", "Button 2", "Button 2 (bit 5).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("button3", "Button 3", "Button 3 (bit 6).",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "roadblaster" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Steer (left, right); up and down are the stick's other two directions (the program moves the reticle with them)", true))
                .Append(A("accelerator", "Gas", "The accelerator, gas (port 0x1000 bit 4).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("brake", "Brake", "The brake (port 0x1000 bit 5).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("button3", "Turbo", "The turbo button. The program reads only the gas (bit 4) and brake (bit 5) bits of port 0x1000 and its turbo prompt asks for bit 4, so this button presses bit 4 too (and bit 6, which nothing reads).",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "firefox" => Coins()
                .Append(A("coin3", "Aux coin", "Insert a coin in the auxiliary slot.",
                    S("3"), null, ArcadeCode.CoinAux))
                .Append(Start1("Start: the same board input as the left trigger."))
                .Concat(Directions("Flight stick (the keys give full deflection; the left stick of the pad is always the analogue stick)",
                    false))
                .Append(A("trigger_left", "Left trigger", "Left trigger (also starts a game).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("trigger_right", "Right trigger", "Right trigger.",
                    S("2", "7"), S("X"), 20))
                .Append(A("thumb_left", "Left thumb button", "Left thumb button.",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("thumb_right", "Right thumb button", "Right thumb button.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Append(A("mission1", "Mission 1 (3000 miles)",
                    "Holds the stick at the 3000 mile box of the mission select.",
                    S("F5"), null, ArcadeCode.Preset0))
                .Append(A("mission2", "Mission 2 (6000 miles)",
                    "Holds the stick at the 6000 mile box of the mission select.",
                    S("F6"), null, ArcadeCode.Preset1))
                .Append(A("mission3", "Mission 3 (9000 miles)",
                    "Holds the stick at the 9000 mile box of the mission select.",
                    S("F7"), null, ArcadeCode.Preset2))
                .Append(A("mission4", "Mission PRO", "Holds the stick at the PRO box of the mission select.",
                    S("F8"), null, ArcadeCode.Preset3))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "sdq" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2)."))
                .Concat(Directions("Move", true))
                .Append(A("sword", "Sword button", "The sword (the board has two fire inputs, both wired to this button).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("sword2", "Sword button (second key)", "The same button.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail()).ToList(),

            "esh" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Move (the stick's four directions)", true))
                .Append(A("action", "Action", "The action button (the board's ACTION input).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("action2", "Action 2", "The second action input of the board (the program may not use it).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("action3", "Action (second key)", "The same as Action.",
                    S("9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "interstellar" => Coins().Append(Start1("Start (player 1)."))
                .Append(Start2("Start (player 2).")).Append(A("left", "Left", "Move Frald Rancer to the left (the stick's FR LEFT).",
                    S("Left"), S("DPadLeft", "LeftStickLeft"), ArcadeCode.Left))
                .Append(A("right", "Right", "Move Frald Rancer to the right (the stick's FR RIGHT).",
                    S("Right"), S("DPadRight", "LeftStickRight"), ArcadeCode.Right))
                .Append(A("fazer", "Fazer", "The FAZER button (attack in the air).",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("burn", "Burn", "The BURN button (attack the ground target).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("flapleft", "Flap left", "Turn Frald Rancer to the left (FLAP LEFT).",
                    S("Z"), S("LeftTrigger"), 20))
                .Append(A("flapright", "Flap right", "Turn Frald Rancer to the right (FLAP RIGHT).",
                    S("X", "9", "Space"), S("RightTrigger"), 22))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            "mach3" => Coins().Append(Start1("Start (player 1).")).Append(Start2("Start (player 2).")).Concat(Directions("Move the sights / the aircraft (the stick's four directions)", true))
                .Append(A("fire", "Fire", "The fire button.",
                    S("LeftCtrl"), S("A"), ArcadeCode.Button1))
                .Append(A("fire2", "Fire 2", "The second button of the cabinet (the program may not use it).",
                    S("8", "LeftAlt"), S("B"), 21))
                .Append(A("select", "Select (test mode)",
                    "The SELECT button of the self-test: press it to step through the tests, hold it to run one.",
                    S("7"), S("X"), 20))
                .Concat(Tail(serviceRestarts: true)).ToList(),

            _ => System.Array.Empty<ActionDef>(),
        };

        /// <summary>
        /// This is the only static field, so its position after the helpers that read it has no
        /// effect on initialization order. `A` and `H` share this one empty array for every missing
        /// key or pad list.
        /// </summary>
        static readonly string[] None = System.Array.Empty<string>();
    }
}
