using RennoRex.Laserdisc;

namespace RennoRex.Boards.Mach3;

/// <summary>
/// The Mach-3 player command protocol: a port set onto the laserdisc player that
/// reports frame digits and data blocks and takes remote command words.
/// </summary>
/// <remarks>
/// <para>
/// A write of zero clears the repeat suppression; other words are taken up only once
/// until a different word or a zero arrives. Command 11 toggles search mode, 16-25
/// push a digit, and on the closing 11 the accumulated five-digit number is sent to
/// the player followed by a seek. 4: step one frame. 10: pause. 5: play.
/// </para>
/// <para>
/// STATUS bits 0-2 hold the frame's ten-thousands digit, bit 3 is set outside the
/// data gap, bit 4 when the player is not busy and bit 5 while the frame is valid.
/// Writing the mode port with bit 0 clear latches the block for the current frame;
/// STATUS then reads the block's bytes in turn.
/// </para>
/// </remarks>
public sealed class Mach3PlayerPort
{
    /// <summary>First LDP frame of the data stream.</summary>
    public const int FirstStamp = 2333;
    public const int BlockFrames = 53;
    public const byte CodeSearch = 11, CodePlay = 5, CodePause = 10;
    public const byte CodeReject = 15, CodeAudio2 = 13, CodeAudio1 = 14, CodeStepForward = 4;

    private readonly LaserdiscPlayer _player;
    private readonly Func<long> _nowPs;
    private readonly Mach3Options _options;

    public Mach3PlayerPort(LaserdiscPlayer player, byte[] target, Func<long> nowPs, Mach3Options options)
    {
        _player = player;
        _target = target;
        _nowPs = nowPs;
        _options = options;
        Reset();
    }

    /// <summary>The player this port drives.</summary>
    public LaserdiscPlayer Player => _player;
    /// <summary>Fired with the command code and a description as commands are taken up.</summary>
    public event Action<byte, string>? CommandTaken;
    /// <summary>Remote command words taken up.</summary>
    public long WordsTaken { get; private set; }
    /// <summary>Blocks latched through the mode port.</summary>
    public long BlocksRead { get; private set; }
    public long SearchesStarted { get; private set; }

    private readonly byte[] _target;
    private bool _bufferMode;
    private int _bufferPos, _bufferBlock;
    private long _busyUntilPs;
    private byte _lastWord;
    private bool _repeat;
    private bool _inSearch;
    private int _digits, _digitCount;

    public void Reset()
    {
        _bufferMode = false; _bufferPos = 0; _bufferBlock = 0;
        _busyUntilPs = 0; _lastWord = 0; _repeat = false;
        _inSearch = false; _digits = _digitCount = 0;
        _bufferMode = false;
    }

    public int LastBlock => _bufferBlock;
    public bool BufferMode => _bufferMode;

    /// <summary>
    /// No frame is valid while the player is stopped (no frame code, as after a reset) or during a
    /// search.
    /// </summary>
    public bool FrameValid => Player.State is not LdpState.Stopped && !Player.IsSearching;

    /// <summary>The player's current frame, or 0 while no frame is valid.</summary>
    public int Frame => FrameValid ? Math.Clamp(Player.CurrentFrame, 0, 79_999) : 0;

    /// <summary>BCD byte of a two-digit value.</summary>
    private static byte Bcd(int v) => (byte)(v / 10 % 10 << 4 | v % 10);

    /// <summary>The LEAST significant two frame digits.</summary>
    public byte ReadLow() => Bcd(Frame % 100);
    /// <summary>The middle two frame digits (units of 100).</summary>
    public byte ReadMid() => Bcd(Frame / 100 % 100);

    /// <summary>
    /// Maps an LDP frame to its 1024-byte block: block =
    /// (frame + lead - 2333) / 53, clamped to the last block; <c>Gap</c> is true before the
    /// first block and outside the last <see cref="Mach3Options.DataGapFrames"/> frames of each block.
    /// </summary>
    public (int Block, bool Gap) ReceiverAt(int frame)
    {
        // With a lead of 0, frame 2445 gives relative 112, which is block 2, 6 frames in.
        var relative = frame + _options.DataLeadFrames - FirstStamp;
        if (relative < 0) return (0, true);
        var block = relative / BlockFrames;
        var within = relative % BlockFrames;
        // The block count is the number of whole 1024-byte blocks in the target data; frames past
        // the end stay on the last block.
        var last = _target.Length / Mach3Game.TargetBlock;
        if (block >= last) block = last - 1;
        return (block, within < BlockFrames - _options.DataGapFrames);
    }

    /// <summary>
    /// STATUS port read: in buffer mode the next block byte; otherwise bits 0-2 the
    /// ten-thousands digit, bit 3 the gap flag, bit 4 = not busy, bit 5 = frame valid.
    /// </summary>
    public byte ReadStatus()
    {
        if (_bufferMode)
        {
            var linear = _bufferBlock * Mach3Game.TargetBlock + _bufferPos;
            // The position stops at 1024, so reads past the block's end keep returning the byte at
            // block * 1024 + 1024, or 0 beyond the data.
            if (_bufferPos < Mach3Game.TargetBlock) _bufferPos++;
            return linear < _target.Length ? _target[linear] : (byte)0;
        }
        // Frame is clamped to 79,999, so the ten-thousands digit is 0-7 and fits in bits 0-2.
        var status = (byte)((Frame / 10000 % 10) & 7);
        var valid = FrameValid;
        if (valid && ReceiverAt(Player.CurrentFrame).Gap) status |= 8;
        if (_nowPs() >= _busyUntilPs) status |= 0x10;
        if (valid) status |= 0x20;
        return status;
    }

    public void WriteMode(byte v)
    {
        var bufferMode = (v & 1) == 0;
        // The block is latched only on entering buffer mode; reads start at offset 1.
        if (bufferMode && !_bufferMode)
        {
            _bufferBlock = FrameValid ? ReceiverAt(Player.CurrentFrame).Block : 0;
            _bufferPos = 1;
            BlocksRead++;
        }
        _bufferMode = bufferMode;
    }

    /// <summary>
    /// Mirrors the five low bits, so bit 0 goes to bit 4, bit 1 to bit 3 and so on; higher bits of
    /// v are ignored.
    /// </summary>
    private static byte Reverse5(int v)
    { int r = 0; for (int i = 0; i < 5; i++) r |= ((v >> i) & 1) << (4 - i); return (byte)r; }

    public void WriteCommand(byte word)
    {
        if (word == 0)
        {
            // Clear the repeat-suppression state; the player stays busy briefly.
            _repeat = false;
            _lastWord = 0;
            _busyUntilPs = _nowPs() + 3_000_000_000;
            return;
        }
        // Any nonzero word keeps STATUS bit 4 clear for 12 ms of simulated time, even if it is
        // dropped below. A zero word does the same for 3 ms.
        _busyUntilPs = _nowPs() + 12_000_000_000;
        if ((word & 0xE0) != 0x20) return;            // remote flag in the top three bits
        // The same word sent twice in a row is taken once; a zero or a different word rearms it.
        if (_repeat && word == _lastWord) return;     // one-shot: repeats are skipped
        _repeat = true; _lastWord = word;
        WordsTaken++;
        // Command codes arrive bit-reversed in the low five bits. Word 0x2D has low bits 01101
        // (13), which reverse to 10110, so it is code 22, the digit 6.
        var code = Reverse5(word & 31);
        Execute(code);
    }

    private void Execute(byte code)
    {
        if (code == CodeSearch)
        {
            // Each search command toggles search mode.
            if (!_inSearch)
            {
                // Entering search mode clears the accumulator.
                _inSearch = true; _digits = _digitCount = 0;
                CommandTaken?.Invoke(code, "SEARCH");
            }
            else
            {
                _inSearch = false;
                CommandTaken?.Invoke(code, $"SEARCH end ({_digits:00000})");
                // Closing a search with no digits pushed sends nothing to the player.
                if (_digitCount > 0)
                {
                    SearchesStarted++;
                    var text = _digits.ToString("00000");
                    foreach (var c in text) _player.Command(LdpCodes.DigitBytes[c - '0']);
                    _player.Command(LdpCodes.Enter);
                }
            }
            return;
        }
        if (code is >= 16 and <= 25)
        {
            if (_inSearch)                     // a digit push only counts inside search
            {
                // Only the last five digits are kept. Pushing 1, 2, 3 gives 123, which is sent
                // below as "00123"; a sixth digit drops the oldest.
                _digits = (_digits * 10 + (code - 16)) % 100_000;
                _digitCount++;
            }
            return;
        }
        // Any code other than search or a digit ends search mode and discards the digits.
        _inSearch = false;
        switch (code)
        {
            case CodePlay:
                CommandTaken?.Invoke(code, "PLAY"); Player.Command(LdpCodes.Play); break;
            case CodePause: CommandTaken?.Invoke(code, "PAUSE"); Player.Pause(); break;
            case CodeStepForward: CommandTaken?.Invoke(code, "STEP"); Player.StepForward(); break;
            case CodeAudio1: CommandTaken?.Invoke(code, "AUDIO 1"); break;
            case CodeAudio2: CommandTaken?.Invoke(code, "AUDIO 2"); break;
            case CodeReject: CommandTaken?.Invoke(code, "REJECT"); break;
            default: CommandTaken?.Invoke(code, $"code {code:X2}"); break;
        }
    }
}
