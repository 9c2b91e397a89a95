/*
 * Builds a fixed catalogue of named startup settings for each game, where each accepted value
 * carries patches that set masked bits in numbered DIP byte slots. Lookups (Find, For,
 * IsSettingName, UnionValues, GamesOf) answer option checks, completion and help from that one
 * list, and Check turns a bad value into a message. Plan starts from a game's default DIP bytes
 * and lays any raw DIP input over them. It then applies each given setting in catalogue order,
 * skips any setting whose patches reach a raw slot, and records it so Findings can warn. Decode
 * and Effective work the other way, reading a byte image back into setting values.
 */
using System.Globalization;

namespace RennoRex.App.Cli;

// The documented startup settings (--lives, --coinage, --free-play, ...) as a catalogue: each one
// lists the values it accepts, and what they do to which DIP byte. Everything that checks a
// setting, completes it in the shell, shows it on /status and lists it in --help reads this one
// list. A setting decodes the program's own DIP bytes (it is mask + bits against them), so whatever
// was not chosen as a setting keeps the raw or default value.
public static class GameSettings
{
    // The shared catalogue, built once.
    private static readonly List<GameSetting> All = Build();

    /// <summary>
    /// Bundles a value, its label and its patches. The patches are applied in the order given, so
    /// one choice can touch several slots, as --scene-order does with slots 1 and 3.
    /// </summary>
    private static SettingChoice C(string value, string label, params DipPatch[] patches)
        => new(value, label, patches, null);
    /// <summary>
    /// One masked write. The slot indexes the game's DIP byte array, and only bits inside the mask
    /// matter: both Plan and Decode AND the bits with the mask, so stray bits outside it are
    /// dropped.
    /// </summary>
    private static DipPatch P(int slot, byte mask, byte bits) => new(slot, mask, bits);

    /// <summary>
    /// Order in this list matters. For, and so Plan, walk it front to back, so when two given
    /// settings share bits of one byte, the later entry wins. Badlands --free-play comes after
    /// --coinage and both use mask 0x0F of slot 0, so giving both leaves the low nibble at 0.
    /// </summary>
    private static List<GameSetting> Build()
    {
        var list = new List<GameSetting>();

        // --- Dragon's Lair ---

        list.Add(new GameSetting { Game = "lair", Option = "--lives", Default = "5",
            Help = "Lives per game.",
            Details = "Same as the cabinet's lives switch.",
            Choices =
            [
                C("3", "3 lives", P(0, 0x20, 0x00)),
                C("5", "5 lives", P(0, 0x20, 0x20)),
            ],
        });
        // All three Dragon's Lair settings patch slot 0, so a raw DipA makes Plan ignore whichever
        // of them was given.
        list.Add(new GameSetting { Game = "lair", Option = "--coinage", Default = "3c1c",
            Help = "How many coins make one credit.",
            Details = "Has no effect with free play.",
            Choices =
            [
                C("2c1c", "2 coins per credit", P(0, 0x01, 0x00)),
                C("3c1c", "3 coins per credit", P(0, 0x01, 0x01)),
            ],
        });
        // A flag with a single "true" choice. When it is not given, Plan leaves bit 0x10 at its
        // raw or default value rather than clearing it, and Decode reports "false" whenever the
        // bit is not set.
        list.Add(new GameSetting { Game = "lair", Option = "--free-play", Default = "false",
            Help = "Free play: no coins or credits needed to start a game.",
            Details = "The credit display then shows fixed digits.",
            Choices = [C("true", "Free play", P(0, 0x10, 0x10))],
        });

        // The same "3" and "5" values as the lair entry, but the other way round: here 3 lives
        // sets bit 0x02 and 5 lives clears it.
        list.Add(new GameSetting { Game = "ace", Option = "--lives", Default = "5",
            Help = "Lives per game.",
            Details = "Same as the cabinet's lives switch.",
            Choices =
            [
                C("3", "3 lives", P(0, 0x02, 0x02)),
                C("5", "5 lives", P(0, 0x02, 0x00)),
            ],
        });
        list.Add(new GameSetting { Game = "ace", Option = "--coinage", Default = "2c1c",
            Help = "How many coins make one credit.",
            Details = "Has no effect with free play.",
            Choices =
            [
                C("2c1c", "2 coins per credit", P(0, 0x01, 0x01)),
                C("3c1c", "3 coins per credit", P(0, 0x01, 0x00)),
            ],
        });
        // Unlike the other ace settings, this one patches slot 1, so only a raw DipB makes Plan
        // ignore it.
        list.Add(new GameSetting { Game = "ace", Option = "--free-play", Default = "false",
            Help = "Free play: no coins or credits needed to start a game.",
            Details = "The credit display then shows fixed digits.",
            Choices = [C("true", "Free play", P(1, 0x10, 0x00))],
        });

        // --- Cliff Hanger ---

        list.Add(new GameSetting { Game = "cliff", Option = "--lives", Default = "3",
            Help = "Lives per credit.",
            Details = "Lives you get for each credit (the cabinet's lives switches allow 3 to 6).",
            Choices =
            [
                C("3", "3 lives", P(1, 0x03, 0x03)),
                C("4", "4 lives", P(1, 0x03, 0x02)),
                C("5", "5 lives", P(1, 0x03, 0x01)),
                C("6", "6 lives", P(1, 0x03, 0x00)),
            ],
        });
        // Slot 3 is the byte that raw bank 1 fills in Plan, so giving that bank makes Plan ignore
        // this flag, --immortal and the fixed --scene-order lists.
        list.Add(new GameSetting { Game = "cliff", Option = "--free-play", Default = "false",
            Help = "Free play: no coins or credits needed to start a game.",
            Details = "Same as the cabinet's free play switch.",
            Choices = [C("true", "Free play", P(3, 0x04, 0x00))],
        });
        // The low nibble of slot 4 falls by 3 per step: 15, 12, 9, 6. Slot 4 is the byte that raw
        // bank 0 replaces.
        list.Add(new GameSetting { Game = "cliff", Option = "--difficulty", Default = "easy",
            Help = "How late the window for a move opens.",
            Details = "Harder levels open the window for a move later (by 3, 6 or 9 video frames); the hardest also closes it earlier. Easy is the cabinet's setting of 0.",
            Choices =
            [
                C("easy", "Easy", P(4, 0x0F, 0x0F)),
                C("normal", "Normal", P(4, 0x0F, 0x0C)),
                C("hard", "Hard", P(4, 0x0F, 0x09)),
                C("hardest", "Hardest", P(4, 0x0F, 0x06)),
            ],
        });
        // The top two bits count down as the hint count goes up: no hints is 0xC0 and 3 failures
        // is 0x00. Slot 1 is filled by raw bank 3, which therefore overrides --lives, --hints and
        // --scene-order together.
        list.Add(new GameSetting { Game = "cliff", Option = "--hints", Default = "1",
            Help = "When a failure card names the move you should have made.",
            Details = "After you failed the same step this many times in a row, the failure card adds a line such as SHOULD HAVE USED YOUR FEET.",
            Choices =
            [
                C("0", "No hints", P(1, 0xC0, 0xC0)),
                C("1", "Hint after 1 failure", P(1, 0xC0, 0x80)),
                C("2", "Hint after 2 failures in a row", P(1, 0xC0, 0x40)),
                C("3", "Hint after 3 failures in a row", P(1, 0xC0, 0x00)),
            ],
        });
        // The fixed lists clear bit 0x08 of slot 1 and pick A or B with bit 0x40 of slot 3, while
        // random sets 0x08 and leaves slot 3 alone. A raw value in either slot drops the whole
        // choice, since one clashing patch is enough. On decode, a byte with 0x08 set fails both
        // fixed lists and reads as random.
        list.Add(new GameSetting { Game = "cliff", Option = "--scene-order", Default = "list-a",
            Help = "Which list of scenes a game plays.",
            Details = "A fixed list (list A starts with the scene at disc frame 1547, list B with 1800) or one that the program picks at random from its eight lists.",
            Choices =
            [
                C("list-a", "Fixed list A", P(1, 0x08, 0x00), P(3, 0x40, 0x00)),
                C("list-b", "Fixed list B", P(1, 0x08, 0x00), P(3, 0x40, 0x40)),
                C("random", "A random list each game", P(1, 0x08, 0x08)),
            ],
        });
        // Shares slot 3 with --free-play but on a different bit (0x08 against 0x04), so both flags
        // can be applied together.
        list.Add(new GameSetting { Game = "cliff", Option = "--immortal", Default = "false",
            Title = "Player immortality",
            Help = "The player is never destroyed (a test switch of the cabinet).",
            Details = "Switch 15 of the cabinet: the program's move judge is skipped, so a bad move does no harm.",
            Choices = [C("true", "Immortal", P(3, 0x08, 0x00))],
        });

        // --- RoadBlasters ---

        list.Add(new GameSetting { Game = "roadblaster", Option = "--lives", Default = "3",
            Help = "Cars (lives) per game.",
            Details = "The program's table of cars per game: 3 with switch 1 open, 5 closed.",
            Choices =
            [
                C("3", "3 cars", P(0, 0x01, 0x01)),
                C("5", "5 cars", P(0, 0x01, 0x00)),
            ],
        });
        // Uses only the low nibble of slot 1. This matches Plan, which keeps just the low four
        // bits of a raw DipB for this game, Cobra Command and Bega.
        list.Add(new GameSetting { Game = "roadblaster", Option = "--coinage", Default = "1c1c",
            Help = "How many coins make how many credits (both coin slots).",
            Details = "Applies to both coin slots (keys 5 and 6). Taken over from Cobra Command's board, whose coin routine this program shares.",
            Choices =
            [
                C("2c1c", "2 coins = 1 credit", P(1, 0x0F, 0x00)),
                C("3c1c", "3 coins = 1 credit", P(1, 0x0F, 0x0A)),
                C("1c1c", "1 coin = 1 credit",  P(1, 0x0F, 0x0F)),
                C("1c2c", "1 coin = 2 credits", P(1, 0x0F, 0x05)),
            ],
        });
        // Fixed sets bit 0x40 of slot 0 and random clears it; Cobra Command's --stage-order uses
        // the same bit.
        list.Add(new GameSetting { Game = "roadblaster", Option = "--stage-order", Default = "fixed",
            Help = "The order of the courses.",
            Details = "Fixed: in order. Random: the program picks the first course at the start of a game.",
            Choices =
            [
                C("fixed", "Fixed order", P(0, 0x40, 0x40)),
                C("random", "Random order", P(0, 0x40, 0x00)),
            ],
        });


        // --- Bega's Battle ---

        list.Add(new GameSetting {
            Game = "bega", Option = "--lives", Default = "3", Title = "Begas per credit",
            Help = "Begas (lives) per credit.",
            Details = "DIP switch II positions 1 and 2.",
            Choices = [
                C("3", "3 Begas", P(0, 0x03, 0x03)),
                C("4", "4 Begas", P(0, 0x03, 0x01)),
                C("5", "5 Begas", P(0, 0x03, 0x02)),
                C("6", "6 Begas", P(0, 0x03, 0x00)),
            ],
        });
        // The bit patterns (0x0F, 0x05, 0x0A, 0x00) are the same as the RoadBlasters and Cobra
        // Command coinage; only the value names, counted in plays, differ.
        list.Add(new GameSetting {
            Game = "bega", Option = "--coinage", Default = "1c1p", Title = "Coins per play",
            Help = "How many coins make how many plays (both coin slots).",
            Details = "DIP switch I positions 1-2 (right slot) and 3-4 (left slot), set alike.",
            Choices = [
                C("1c1p", "1 coin = 1 play",  P(1, 0x0F, 0x0F)),
                C("1c2p", "1 coin = 2 plays", P(1, 0x0F, 0x05)),
                C("3c1p", "3 coins = 1 play", P(1, 0x0F, 0x0A)),
                C("2c1p", "2 coins = 1 play", P(1, 0x0F, 0x00)),
            ],
        });
        list.Add(new GameSetting {
            Game = "bega", Option = "--difficulty", Default = "easy", Title = "Difficulty",
            Help = "How hard the game is.",
            Details = "DIP switch II position 6.",
            Choices = [
                C("easy", "Easy", P(0, 0x20, 0x20)),
                C("difficult", "Difficult", P(0, 0x20, 0x00)),
            ],
        });
        list.Add(new GameSetting {
            Game = "bega", Option = "--continuous-play", Default = "false", Title = "Continuous play",
            Help = "Continuous play mode.",
            Details = "DIP switch II position 3 (ON = yes).",
            Choices = [
                C("true", "Continuous play", P(0, 0x04, 0x00)),
            ],
        });
        // The value "none" sits among numbers, so UnionValues keeps --bonus values in first-seen
        // order instead of sorting them numerically.
        list.Add(new GameSetting {
            Game = "bega", Option = "--bonus", Default = "20000", Title = "Bonus Bega at",
            Help = "The score at which a bonus Bega is gained.",
            Details = "DIP switch II positions 4 and 5. The last value gives no bonus Bega and continuous fire.",
            Choices = [
                C("20000", "20,000", P(0, 0x18, 0x18)),
                C("30000", "30,000", P(0, 0x18, 0x08)),
                C("50000", "50,000", P(0, 0x18, 0x10)),
                C("none", "No bonus, continuous fire", P(0, 0x18, 0x00)),
            ],
        });
        list.Add(new GameSetting {
            Game = "bega", Option = "--cabinet", Default = "cockpit", Title = "Cabinet",
            Help = "Cabinet type.",
            Details = "DIP switch II position 7.",
            Choices = [
                C("cockpit", "Cockpit", P(0, 0x40, 0x40)),
                C("upright", "Upright", P(0, 0x40, 0x00)),
            ],
        });

        // --- Cobra Command ---

        list.Add(new GameSetting { Game = "cobra", Option = "--lives", Default = "3",
            Help = "Helicopters (lives) per game.",
            Details = "Bonus helicopters are awarded for points as before.",
            Choices =
            [
                C("3", "3 helicopters", P(0, 0x01, 0x01)),
                C("5", "5 helicopters", P(0, 0x01, 0x00)),
            ],
        });
        list.Add(new GameSetting { Game = "cobra", Option = "--coinage", Default = "1c1c",
            Help = "How many coins make how many credits (both coin slots).",
            Details = "Applies to both coin slots (keys 5 and 6).",
            Choices =
            [
                C("2c1c", "2 coins = 1 credit", P(1, 0x0F, 0x00)),
                C("3c1c", "3 coins = 1 credit", P(1, 0x0F, 0x0A)),
                C("1c1c", "1 coin = 1 credit",  P(1, 0x0F, 0x0F)),
                C("1c2c", "1 coin = 2 credits", P(1, 0x0F, 0x05)),
            ],
        });
        // Shares slot 0 with --lives, --stage-order and --bonus on separate bits (0x18, 0x01,
        // 0x40, 0x06), so all four can be applied together.
        list.Add(new GameSetting { Game = "cobra", Option = "--difficulty", Default = "easy",
            Help = "How exact the shots must be.",
            Details = "Changes the size of the box a shot has to land in (easy: widest boxes, hardest: narrowest).",
            Choices =
            [
                C("easy", "Easy: widest hit boxes", P(0, 0x18, 0x18)),
                C("normal", "Normal", P(0, 0x18, 0x10)),
                C("hard", "Hard", P(0, 0x18, 0x08)),
                C("hardest", "Hardest: narrowest hit boxes", P(0, 0x18, 0x00)),
            ],
        });
        list.Add(new GameSetting { Game = "cobra", Option = "--stage-order", Default = "fixed",
            Help = "The order of the ten stages.",
            Details = "Fixed: stages 1 to 10 in order. Random: the program picks an order at the start of a game.",
            Choices =
            [
                C("fixed", "Fixed order", P(0, 0x40, 0x40)),
                C("random", "Random order", P(0, 0x40, 0x00)),
            ],
        });
        // The two-bit field runs 0x06, 0x02, 0x04, 0x00 in value order, which is not the numeric
        // order of the bits.
        list.Add(new GameSetting { Game = "cobra", Option = "--bonus", Default = "20k",
            Title = "Bonus helicopter",
            Help = "The scores at which a bonus helicopter is awarded.",
            Details = "DIP bank 2 switches 2 and 3, checked against the attract screen of the program: the first award, then (in three of the settings) a repeat interval.",
            Choices =
            [
                C("20k", "At 20000 points", P(0, 0x06, 0x06)),
                C("15k-30k", "1st at 15000, then every 30000", P(0, 0x06, 0x02)),
                C("20k-40k", "1st at 20000, then every 40000", P(0, 0x06, 0x04)),
                C("30k-50k", "1st at 30000, then every 50000", P(0, 0x06, 0x00)),
            ],
        });

        // --- Super Don Quix-ote ---

        list.Add(new GameSetting { Game = "sdq", Option = "--lives", Default = "3",
            Help = "Lives per game.",
            Details = "DIP bank 1 switches 3 and 4.",
            Choices =
            [
                C("3", "3 lives", P(0, 0x30, 0x30)),
                C("4", "4 lives", P(0, 0x30, 0x20)),
                C("5", "5 lives", P(0, 0x30, 0x10)),
            ],
        });
        // Three choices only. Of the sixteen low-nibble values of slot 1, only 0x0F, 0x0A and 0x00
        // decode; any other nibble makes Decode return null for this setting.
        list.Add(new GameSetting { Game = "sdq", Option = "--coinage", Default = "1c1c",
            Help = "How many coins make how many credits (both coin slots).",
            Details = "DIP bank 2 switches 5 to 8 (left and right coin switch, set alike).",
            Choices =
            [
                C("1c1c", "1 coin = 1 credit",  P(1, 0x0F, 0x0F)),
                C("1c2c", "1 coin = 2 credits", P(1, 0x0F, 0x0A)),
                C("2c1c", "2 coins = 1 credit", P(1, 0x0F, 0x00)),
            ],
        });
        // Clears bit 0x80 of slot 0; when not given, that bit keeps its raw or default value.
        list.Add(new GameSetting { Game = "sdq", Option = "--free-play", Default = "false",
            Help = "Free play: no coins needed.",
            Details = "DIP bank 1 switch 1.",
            Choices = [C("true", "Free play", P(0, 0x80, 0x00))],
        });
        // Check, Plan and Decode match on the value "hardest", not on its label "Difficult".
        list.Add(new GameSetting { Game = "sdq", Option = "--difficulty", Default = "easy",
            Help = "How hard the game is.",
            Details = "DIP bank 1 switches 7 and 8 (four steps from easy to difficult).",
            Choices =
            [
                C("easy", "Easy", P(0, 0x03, 0x03)),
                C("normal", "Normal", P(0, 0x03, 0x02)),
                C("hard", "Hard", P(0, 0x03, 0x01)),
                C("hardest", "Difficult", P(0, 0x03, 0x00)),
            ],
        });
        list.Add(new GameSetting { Game = "sdq", Option = "--endless-lives", Default = "false",
            Help = "Don Quix-ote has endless lives.",
            Details = "DIP bank 1 switch 2.",
            Choices = [C("true", "Endless lives", P(0, 0x40, 0x00))],
        });
        list.Add(new GameSetting { Game = "sdq", Option = "--extra-life", Default = "100000",
            Help = "Extra life: one at 100 000 points, or none.",
            Details = "DIP bank 1 switch 5.",
            Choices =
            [
                C("100000", "One extra life at 100 000 points", P(0, 0x08, 0x08)),
                C("none", "No extra life", P(0, 0x08, 0x00)),
            ],
        });
        // Both on and off are choices here, so Decode reports "off" when bit 0x04 is clear. The
        // flags' "false" fallback is not needed.
        list.Add(new GameSetting { Game = "sdq", Option = "--demo-sound", Default = "on",
            Help = "Sound in the attract mode.",
            Details = "DIP bank 1 switch 6.",
            Choices = [C("on", "Demonstration sound on", P(0, 0x04, 0x04)), C("off", "Demonstration sound off", P(0, 0x04, 0x00))],
        });

        // --- Badlands ---

        list.Add(new GameSetting { Game = "badlands", Option = "--lives", Default = "3",
            Help = "Lives per game.",
            Details = "DIP bank 2 switches 1 and 2.",
            Choices =
            [
                C("2", "2 lives", P(1, 0x03, 0x03)),
                C("3", "3 lives", P(1, 0x03, 0x02)),
                C("5", "5 lives", P(1, 0x03, 0x01)),
                C("7", "7 lives", P(1, 0x03, 0x00)),
            ],
        });
        // Fifteen choices take the low-nibble values 0x0F down to 0x01. The value 0x00 belongs to
        // --free-play, so on a free-play byte Decode gives null for --coinage.
        list.Add(new GameSetting { Game = "badlands", Option = "--coinage", Default = "1c1p",
            Help = "How many coins make how many plays.",
            Details = "DIP bank 1 switches 1 to 4 (the table of the manual, page 6). Free play wins over this.",
            Choices =
            [
                C("1c1p", "1 coin = 1 play",   P(0, 0x0F, 0x0F)),
                C("1c2p", "1 coin = 2 plays",  P(0, 0x0F, 0x0E)),
                C("1c3p", "1 coin = 3 plays",  P(0, 0x0F, 0x0D)),
                C("1c4p", "1 coin = 4 plays",  P(0, 0x0F, 0x0C)),
                C("1c5p", "1 coin = 5 plays",  P(0, 0x0F, 0x0B)),
                C("1c6p", "1 coin = 6 plays",  P(0, 0x0F, 0x0A)),
                C("1c7p", "1 coin = 7 plays",  P(0, 0x0F, 0x09)),
                C("2c1p", "2 coins = 1 play",  P(0, 0x0F, 0x08)),
                C("2c3p", "2 coins = 3 plays", P(0, 0x0F, 0x07)),
                C("2c5p", "2 coins = 5 plays", P(0, 0x0F, 0x06)),
                C("3c1p", "3 coins = 1 play",  P(0, 0x0F, 0x05)),
                C("3c2p", "3 coins = 2 plays", P(0, 0x0F, 0x04)),
                C("3c4p", "3 coins = 4 plays", P(0, 0x0F, 0x03)),
                C("4c1p", "4 coins = 1 play",  P(0, 0x0F, 0x02)),
                C("4c3p", "4 coins = 3 plays", P(0, 0x0F, 0x01)),
            ],
        });
        // Same mask as --coinage and later in the list. When both are given, Plan applies free
        // play last and the coinage bits are overwritten with 0.
        list.Add(new GameSetting { Game = "badlands", Option = "--free-play", Default = "false",
            Help = "Free play: no coins needed.",
            Details = "DIP bank 1 switches 1 to 4 all closed.",
            Choices = [C("true", "Free play", P(0, 0x0F, 0x00))],
        });
        // Here "on" clears bit 0x80 of slot 1 and "off" sets it.
        list.Add(new GameSetting { Game = "badlands", Option = "--demo-sound", Default = "on",
            Help = "Whether the attract mode makes sound.",
            Details = "DIP bank 2 switch 8.",
            Choices = [C("on", "Attract sound on", P(1, 0x80, 0x00)), C("off", "Attract sound off", P(1, 0x80, 0x80))],
        });

        // --- Firefox ---

        list.Add(new GameSetting { Game = "firefox", Option = "--coinage", Default = "1c2c",
            Help = "How many credits one coin gives.",
            Details = "With one credit per coin a pair of coins also earns a bonus credit. Has no effect with free play.",
            Choices =
            [
                C("1c1c", "1 coin = 1 credit", P(0, 0x20, 0x00)),
                C("1c2c", "1 coin = 2 credits", P(0, 0x20, 0x20)),
            ],
        });
        // Mask 0xE0 covers the 0x20 bit of --coinage, and as the later entry it overwrites it. For
        // example, coinage 1c1c leaves bit 0x20 clear, then free play sets all three bits of 0xE0.
        list.Add(new GameSetting { Game = "firefox", Option = "--free-play", Default = "false",
            Help = "Free play: no coins needed, the credit display stays at 3.",
            Details = "Wins over --coinage.",
            Choices = [C("true", "Free play", P(0, 0xE0, 0xE0))],
        });
        // The bit pattern is (units − 1) shifted left by one: 3 units gives 2 << 1 = 0x04.
        list.Add(new GameSetting { Game = "firefox", Option = "--gas-hit", Default = "1",
            Help = "How much fuel one hit by an enemy fireball costs.",
            Details = "The program's gas usage setting (DIP bank B bits 1-2): 1 to 4 units of the 80 in the tank.",
            Choices =
            [
                C("1", "1 unit",  P(1, 0x06, 0x00)),
                C("2", "2 units", P(1, 0x06, 0x02)),
                C("3", "3 units", P(1, 0x06, 0x04)),
                C("4", "4 units", P(1, 0x06, 0x06)),
            ],
        });
        // Bits 0x18 of slot 1, next to the 0x06 field of --gas-hit, so both settings apply
        // together.
        list.Add(new GameSetting { Game = "firefox", Option = "--gas-burn", Default = "slowest",
            Help = "How fast the fuel burns while flying.",
            Details = "The program's fuel burn speed (DIP bank B bits 3-4): the number of program passes per unit burnt, 54, 48, 45 or 41.",
            Choices =
            [
                C("slowest", "Slowest", P(1, 0x18, 0x00)),
                C("slow",    "Slow",    P(1, 0x18, 0x08)),
                C("fast",    "Fast",    P(1, 0x18, 0x10)),
                C("fastest", "Fastest", P(1, 0x18, 0x18)),
            ],
        });

        // Enumerable.Range(1, 9) yields the values 1 to 9. Mask 0xFF makes slot 4 hold the count
        // itself; for example, 7 writes 0x07. InvariantCulture keeps the value text in plain
        // digits under any current culture.
        list.Add(new GameSetting {
            Game = "esh", Option = "--lives",
            Default = "4", Title = "Ships per game",
            Help = "Ships (lives) per game.",
            Details = "The SHIP COUNT of the program's DIP-SW SET page (1 to 9). The program makes an empty setting 1; 4 is the owner's word for the start of the easy level, no document gives the factory value.",
            Choices = Enumerable.Range(1, 9).Select(n => C(
                n.ToString(CultureInfo.InvariantCulture),
                n == 1 ? "1 ship" : $"{n} ships",
                P(4, 0xFF, (byte)n))).ToArray(),
        });
        // Each choice writes four whole bytes through EshCoinage. Plan reads no raw DipA or DipB
        // for esh, so no esh setting is ever recorded as ignored.
        list.Add(new GameSetting {
            Game = "esh", Option = "--coinage",
            Default = "1c1c",
            Help = "How many coins make how many credits (both coin slots).",
            Details = "COIN1 and COIN2 of the DIP-SW SET page, set alike (each takes 1 to 9 coins and 1 to 9 credits there).",
            Choices = [
                EshCoinage("1c1c", "1 coin = 1 credit", 1, 1),
                EshCoinage("1c2c", "1 coin = 2 credits", 1, 2),
                EshCoinage("1c3c", "1 coin = 3 credits", 1, 3),
                EshCoinage("2c1c", "2 coins = 1 credit", 2, 1),
                EshCoinage("2c3c", "2 coins = 3 credits", 2, 3),
                EshCoinage("3c1c", "3 coins = 1 credit", 3, 1),
            ],
        });
        // Replaces all of byte 6 with 1 for on or 0 for off.
        list.Add(new GameSetting { Game = "esh", Option = "--demo-sound", Default = "off",
            Help = "Sound in the attract mode.",
            Details = "DEMO SOUND of the DIP-SW SET page (the program's own empty setting is off).",
            Choices = [C("on", "Demonstration sound on", P(6, 0xFF, 0x01)), C("off", "Demonstration sound off", P(6, 0xFF, 0x00))],
        });

        // --- Interstellar ---

        list.Add(new GameSetting { Game = "interstellar", Option = "--lives", Default = "5",
            Title = "Flights per game",
            Help = "Flights (lives) per game.",
            Details = "DIP bank 1 switches 5 and 6: 3, 4, 5 or 10 flights. The manual gives no factory setting; 5 is our choice.",
            Choices = [
                C("3", "3 flights", P(0, 0x30, 0x00)),
                C("4", "4 flights", P(0, 0x30, 0x10)),
                C("5", "5 flights", P(0, 0x30, 0x20)),
                C("10", "10 flights", P(0, 0x30, 0x30)),
            ],
        });
        // IlfCoinage writes the same bits to slots 0 and 1, so the two coin slots always change
        // together.
        list.Add(new GameSetting { Game = "interstellar", Option = "--coinage", Default = "1c1c",
            Help = "How many coins make how many credits (both coin slots).",
            Details = "DIP bank 1 switches 2 to 4 (slot 1) and bank 2 switches 2 to 4 (slot 2), set alike.",
            Choices = [
                IlfCoinage("1c1c", "1 coin = 1 credit", 0x00),
                IlfCoinage("1c2c", "1 coin = 2 credits", 0x08),
                IlfCoinage("1c3c", "1 coin = 3 credits", 0x04),
                IlfCoinage("1c6c", "1 coin = 6 credits", 0x0C),
                IlfCoinage("2c1c", "2 coins = 1 credit", 0x02),
                IlfCoinage("2c3c", "2 coins = 3 credits", 0x06),
            ],
        });
        list.Add(new GameSetting { Game = "interstellar", Option = "--demo-sound", Default = "on",
            Help = "Sound in the attract mode.",
            Details = "DIP bank 1 switch 1 (demonstration sound from the PC board).",
            Choices = [C("on", "Demonstration sound on", P(0, 0x01, 0x01)), C("off", "Demonstration sound off", P(0, 0x01, 0x00))],
        });
        // Here "yes" clears bit 0x01 of slot 1 and "no" sets it. IlfCoinage's mask 0x0E leaves
        // this bit, and the demo-sound bit of slot 0, untouched.
        list.Add(new GameSetting { Game = "interstellar", Option = "--barrier-ufo", Default = "yes",
            Title = "Barrier UFO",
            Help = "Whether the barrier UFO appears.",
            Details = "DIP bank 2 switch 1 (open = the UFO appears).",
            Choices = [C("yes", "Barrier UFO appears", P(1, 0x01, 0x00)), C("no", "No barrier UFO", P(1, 0x01, 0x01))],
        });

        // --- Mach 3 ---

        list.Add(new GameSetting { Game = "mach3", Option = "--coinage", Default = "3-2",
            Title = "Lives and coins",
            Help = "Lives per game and coins per credit (both slots).",
            Details = "DIP switches 1 to 3; the manual lists these eight combinations, no factory setting. Ours: 3 lives, 2 coins.",
            Choices = [
                C("3-free", "3 lives, free play", P(0, 0x07, 0x00)),
                C("3-2", "3 lives, 2 coins", P(0, 0x07, 0x01)),
                C("3-3", "3 lives, 3 coins", P(0, 0x07, 0x02)),
                C("3-4", "3 lives, 4 coins", P(0, 0x07, 0x03)),
                C("5-2", "5 lives, 2 coins", P(0, 0x07, 0x04)),
                C("5-3", "5 lives, 3 coins", P(0, 0x07, 0x05)),
                C("5-4", "5 lives, 4 coins", P(0, 0x07, 0x06)),
                C("5-5", "5 lives, 5 coins", P(0, 0x07, 0x07)),
            ],
        });
        // Bit 0x20 of slot 0, beside the 0x07 field of --coinage and the 0x18 field of --bonus.
        list.Add(new GameSetting { Game = "mach3", Option = "--difficulty", Default = "easy",
            Title = "Difficulty",
            Help = "Easy or hard play.",
            Details = "DIP switch 6.",
            Choices = [C("easy", "Easy", P(0, 0x20, 0x00)), C("hard", "Hard", P(0, 0x20, 0x20))],
        });
        // Unlike most flags above, this one sets its bit (0x80) rather than clearing it.
        list.Add(new GameSetting { Game = "mach3", Option = "--endless-lives", Title = "Infinite lives",
            Default = "false",
            Help = "The player never loses a life (the cabinet's demo switch).",
            Details = "DIP switch 8 (DEMO MODE).",
            Choices = [C("true", "Infinite lives", P(0, 0x80, 0x80))],
        });
        list.Add(new GameSetting { Game = "mach3", Option = "--demo-sound", Default = "on",
            Help = "Sound in the attract mode.",
            Details = "DIP switch 7.",
            Choices = [C("on", "Attract sound on", P(0, 0x40, 0x40)), C("off", "Attract sound off", P(0, 0x40, 0x00))],
        });
        // The 0x18 field of slot 0 rises in value order: 0x00, 0x08, 0x10, 0x18.
        list.Add(new GameSetting { Game = "mach3", Option = "--bonus", Default = "10k-20k",
            Title = "Bonus",
            Help = "The first bonus life and the next ones.",
            Details = "DIP switches 4 and 5.",
            Choices = [
                C("10k-10k", "10,000 then every 10,000", P(0, 0x18, 0x00)),
                C("10k-20k", "10,000 then every 20,000", P(0, 0x18, 0x08)),
                C("10k-40k", "10,000 then every 40,000", P(0, 0x18, 0x10)),
                C("20k-60k", "20,000 then every 60,000", P(0, 0x18, 0x18)),
            ],
        });
        return list;
    }

    /// <summary>
    /// Writes the same bits to slots 0 and 1 under mask 0x0E, which keeps bit 0x01 of each byte for
    /// demo sound and the barrier UFO. For example, 1c2c (0x08) on a byte of 0xFF gives (0xFF &amp;
    /// ~0x0E) | 0x08 = 0xF9.
    /// </summary>
    private static SettingChoice IlfCoinage(string value, string label, byte bits)
        => C(value, label, P(0, 0x0E, bits), P(1, 0x0E, bits));

    // Both coin slots alike: the coins in slots 0 and 1, the credits in slots 2 and 3.
    private static SettingChoice EshCoinage(string value, string label, byte coins, byte credits)
        => C(value, label, P(0, 0xFF, coins), P(1, 0xFF, coins), P(2, 0xFF, credits), P(3, 0xFF, credits));

    /// <summary>
    /// Exact, case-sensitive match on both the game id and the option name. The first entry wins,
    /// and null means the game has no such option.
    /// </summary>
    public static GameSetting? Find(string game, string option)
        => All.FirstOrDefault(s => s.Game == game && s.Option == option);

    /// <summary>
    /// Lazy and in catalogue order. An unknown game yields an empty sequence.
    /// </summary>
    public static IEnumerable<GameSetting> For(string game) => All.Where(s => s.Game == game);

    /// <summary>The setting with this option name, in any game.</summary>
    public static bool IsSettingName(string option) => All.Any(s => s.Option == option);

    /// <summary>The values an option accepts, over all games it applies to (for <c>complete</c>).</summary>
    public static string[] UnionValues(string option)
    {
        // Flags add no values, and Distinct keeps each value where it first appeared. For --lives
        // the first-seen order is 3, 5, 4, 6, 2, 7, 1, 8, 9, 10, which the numeric sort turns into
        // 1 to 10; a string sort would put 10 right after 1.
        var values = All.Where(s => s.Option == option)
            .SelectMany(s => s.IsFlag ? Array.Empty<string>() : s.Values)
            .Distinct().ToArray();
        // Numeric options (--lives) sort in numeric order, the rest as in the list.
        if (values.All(x => int.TryParse(x, out _)))
            return values.OrderBy(int.Parse).ToArray();
        // Mixed values, as in --bonus or --extra-life, stay in first-seen order.
        return values;
    }

    /// <summary>Games that have this setting.</summary>
    public static string[] GamesOf(string option)
        => All.Where(s => s.Option == option).Select(s => s.Game).ToArray();

    /// <summary>Null when <paramref name="value"/> is good, otherwise what is wrong with it.</summary>
    public static string? Check(string game, string option, string? value)
    {
        var def = Find(game, option);
        // An option that exists only for another game also fails here. The message uses the game's
        // catalogue title, or the raw id when GameCatalog has no entry.
        if (def == null)
        {
            var title = GameCatalog.Find(game)?.Title ?? game;
            return $"{option} is not a setting of {title}.";
        }
        // A flag passes with any value or none; Plan then treats it as true.
        if (def.IsFlag) return null;
        // A missing value is always an error for a setting that is not a flag.
        if (value != null && def.Find(value) != null) return null;
        var mine = GameCatalog.Find(game)?.Title ?? game;
        return $"{option} for {mine} needs {OrList(def.Values)}.";
    }

    /// <summary>
    /// Joins all but the last value with commas and puts "or" before the last: [a] gives "a", [a,
    /// b] gives "a or b", and [a, b, c] gives "a, b or c".
    /// </summary>
    private static string OrList(string[] v) => v.Length == 1 ? v[0]
        : string.Join(", ", v.Take(v.Length - 1)) + " or " + v[^1];

    /// What the documented settings make for one game's DIP bytes. Settings only change what the
    /// raw options left at their defaults: a raw value the user gave is the authority for that
    /// byte, and a setting that would set the same byte is recorded as ignored.
    /// <param name="game">The game whose board, settings and dips are planned. Null
    /// follows the active game (<see cref="AppOptions.GameId"/>).</param>
    public static DipPlan? Plan(AppOptions o, string? game = null)
    {
        game ??= o.GameId;
        var dips = GameDips.For(game);
        // A game with no DIP layout gets no plan at all, so callers must handle null.
        if (dips == null) return null;
        // Cloned so that writing raw values and patches never changes the shared default bytes.
        var bytes = (byte[])dips.Defaults.Clone();
        // Source records, per byte, whether it comes from the defaults, raw input or settings.
        // rawSet marks the bytes the settings may not touch.
        var source = new DipSource[dips.Count];
        var rawSet = new bool[dips.Count];
        // Cliff Hanger has its own raw form: four switch banks, each given as a switch string
        // that lowers to one DIP byte. A bank that was given wins over the settings below.
        if (game == "cliff")
        {
            for (int bank = 0; bank < 4; bank++)
            {
                var raw = o.Banks[bank];
                if (raw == null) continue;
                // Banks map to slots in reverse: bank 0 fills slot 4 and bank 3 fills slot 1.
                // Those are the slots the Cliff Hanger settings use: 4 for --difficulty, 3 for the
                // two flags and list choice, and 1 for --lives, --hints and the list switch.
                int slot = 4 - bank;
                bytes[slot] = RennoRex.Boards.Cliff.CliffOptions.RawFromSwitchString(raw);
                source[slot] = DipSource.Raw;
                rawSet[slot] = true;
            }
        }
        // The other games (bar esh) take raw DIP bytes A and B.
        else if (game != "esh")
        {
            // A raw DipA replaces the whole of byte 0, so every setting with a patch on slot 0 is
            // then ignored, even one that touches other bits.
            if (o.DipA is byte a) { bytes[0] = a; source[0] = DipSource.Raw; rawSet[0] = true; }
            // With DipB 0xA5, Cobra Command, RoadBlasters and Bega get 0x05 in byte 1, while other
            // games keep the full 0xA5.
            if (o.DipB is byte bb)
            {
                // Cobra Command, RoadBlasters and Bega use only the bottom four bits.
                bytes[1] = (game == "cobra" || game == "roadblaster" || game == "bega")
                    ? (byte)(bb & 0xF) : bb;
                source[1] = DipSource.Raw;
                rawSet[1] = true;
            }
        }
        // The plan holds these same arrays, so the patches written below show up in plan.Effective
        // and plan.Source.
        var plan = new DipPlan { Dips = dips, Effective = bytes, Source = source };
        foreach (var s in For(game))
        {
            // Only options the user actually gave are applied; all other bits stay as the raw or
            // default bytes set them.
            if (!o.WasGiven(s.Option)) continue;
            // A flag is always applied as true, whatever text followed it.
            var value = s.IsFlag ? "true" : o.GivenValue(s.Option);
            var choice = s.Find(value);
            if (choice == null) continue;          // the parser already rejected this
            // One patch on a raw slot is enough to skip the whole choice, so a choice is never
            // half written.
            var clash = choice.Patches.FirstOrDefault(p => rawSet[p.Slot]);
            if (clash != null)
            {
                // The record names the raw option of the first clashing slot; Findings turns it
                // into a warning.
                plan.Ignored.Add((s.Option, value, dips.RawOptions[clash.Slot]));
                continue;
            }
            foreach (var p in choice.Patches)
            {
                // Clears the mask bits, then sets the choice's bits within them. For example, byte
                // 0x3F with mask 0x20 and bits 0x00 gives 0x3F & 0xDF = 0x1F.
                bytes[p.Slot] = (byte)((bytes[p.Slot] & ~p.Mask) | (p.Bits & p.Mask));
                // Raw slots never get here because of the clash check, so this only relabels bytes
                // still marked Default.
                if (source[p.Slot] == DipSource.Default) source[p.Slot] = DipSource.Settings;
            }
            // Applied lists settings in catalogue order, not in command-line order.
            plan.Applied.Add((s.Option, value));
        }
        return plan;
    }

    /// <summary>The value a setting gives a byte image, for /status: the one whose patches all hold, else null.</summary>
    public static string? Decode(GameSetting def, byte[] bytes)
    {
        // Choices are tried in catalogue order, and the first one whose every patch matches wins.
        foreach (var c in def.Choices)
        {
            // Compares only the masked bits. For example, Mach 3 --demo-sound with byte 0 = 0x47
            // gives 0x47 & 0x40 = 0x40, which matches "on".
            if (c.Patches.All(p => (bytes[p.Slot] & p.Mask) == (p.Bits & p.Mask))) return c.Value;
        }
        // A flag with no known value prints false.
        return def.IsFlag ? "false" : null;
    }

    /// Every setting of the game and what its DIP bytes say (null when none is recognised).
    public static IEnumerable<(GameSetting Setting, string? Value)> Effective(DipPlan plan)
        => For(plan.Game).Select(s => (s, Decode(s, plan.Effective)));

    /// <summary>
    /// Two upper-case hex digits with a leading zero: 10 gives "0A" and 255 gives "FF".
    /// </summary>
    public static string Hex(byte b) => b.ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces one warning per ignored setting. A flag's value "true" is left out, so an ignored
    /// --free-play reads "--free-play was ignored because …"; TrimEnd removes the space that leaves
    /// behind.
    /// </summary>
    public static IEnumerable<Finding> Findings(DipPlan plan)
        => plan.Ignored.Select(i => new Finding("setting-overridden-by-raw-dip", "warning",
            $"{i.Option} {(i.Value == "true" ? "" : i.Value)}".TrimEnd()
            + $" was ignored because {i.RawOption} sets the same DIP byte; the raw value wins."));
}
