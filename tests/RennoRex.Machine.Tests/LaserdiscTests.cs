/*
 * Drives each laserdisc player model through a search to frame 1234 and then play, each in its own
 * protocol. The models are byte commands, serial text commands, timed pulse bursts, and the
 * byte-command protocol of the Firefox player. All players share one SimulatedDiscTransport and a
 * fake clock read from _now. Tests move time by assigning _now and, where the player needs it,
 * calling Tick or FieldTick. Search delays are fixed at half a second, so advancing by Second / 2
 * completes a search.
 */
using RennoRex.Laserdisc;

namespace RennoRex.Machine.Tests;

/// <summary>Each player model takes a search to frame 1234 and a play command in its own protocol.</summary>
public class LaserdiscTests
{
    /// <summary>
    /// One second in the clock's units, so Second / 2 matches the fixed 0.5 second search time.
    /// </summary>
    private const long Second = 1_000_000_000_000;
    /// <summary>
    /// This is the fake time shared by the disc and the players through their clock lambdas. Only
    /// the tests change it.
    /// </summary>
    private long _now;
    private readonly SimulatedDiscTransport _disc;

    /// <summary>
    /// The lambda reads _now each time it is called, so every later change to _now is seen by the
    /// disc.
    /// </summary>
    public LaserdiscTests() => _disc = new SimulatedDiscTransport(() => _now, 1, 54000);

    [Fact]
    public void ByteCommandPlayerSearchesThenPlays()
    {
        // Fixed(0.5) makes every search take exactly half a second, so the test knows when the
        // search ends.
        var player = new LaserdiscPlayer(_disc, () => _now, PlayerTiming.Fixed(0.5));
        var results = new List<SearchResult>();
        player.SearchFinished += results.Add;

        // The digits 1, 2, 3, 4 followed by Enter form a search to frame 1234.
        foreach (int d in new[] { 1, 2, 3, 4 }) player.Command(LdpCodes.DigitBytes[d]);
        player.Command(LdpCodes.Enter);
        player.Command(LdpCodes.Play);                // deferred until the search ends
        Assert.True(player.IsSearching);
        // While the search runs, the status byte reads 0xFF.
        Assert.Equal(0xFF, player.StatusByte);
        // Advancing to half a second ends the search. The next property read reports the finished
        // state with no Tick call.
        _now = Second / 2;

        Assert.Equal(LdpState.Playing, player.State);
        // The search event fires exactly once, carrying frame 1234, success, and the
        // search-complete status.
        Assert.Equal(new SearchResult(1234, true, LaserdiscPlayer.StatusSearchComplete), Assert.Single(results));
        _now += Second;
        // One more second of play moves the frame 29 past 1234.
        Assert.Equal(1234 + 29, player.CurrentFrame);

        // A frame past the disc fails the search with the failed status.
        foreach (int d in new[] { 9, 9, 9, 9, 9 }) player.Command(LdpCodes.DigitBytes[d]);
        player.Command(LdpCodes.Enter);
        _now += Second;
        Assert.Equal(LaserdiscPlayer.StatusSearchFailed, player.StatusByte);
        Assert.Equal(LdpState.Paused, player.State);
    }

    [Fact]
    public void SerialPlayerRepliesToSearchAndPlay()
    {
        var player = new Ldp1000Player(_disc, () => _now, Ldp1000Timing.Fixed(0.5));
        var replies = new List<byte>();
        player.SendReply = (b, _) => replies.Add(b);

        // "VC01234@" is eight bytes, and each is acknowledged at once. The final done reply only
        // comes after the search time has passed and Tick has run.
        foreach (char c in "VC01234@") player.ReceiveByte((byte)c);
        Assert.Equal(Enumerable.Repeat(Ldp1000Player.ReplyAck, 8), replies);
        Assert.True(player.IsSearching);
        _now = Second / 2;
        // Unlike the byte-command player, this one reports the end of the search only from Tick.
        player.Tick();
        Assert.Equal(Ldp1000Player.ReplyDone, replies[^1]);
        Assert.Equal(1234, player.FrameNumber);

        // A lone '@' starts play from the frame the search reached.
        player.ReceiveByte((byte)'@');
        _now += Second;
        Assert.Equal(Ldp1000State.Playing, player.State);
        Assert.Equal(1234 + 29, player.FrameNumber);
    }

    [Fact]
    public void PulsePlayerDecodesSearchDigitsAndPlay()
    {
        var player = new CliffLaserdiscPlayer(_disc, () => _now, CliffPlayerTiming.Fixed(0.5));
        // This counts timing in burst cycles. Each Send adds 50000 for the gap between frames,
        // then 7000 for each 1 symbol and 3000 for each 0.
        long cycle = 0;
        void Send(int code)
        {
            // A frame gap, then the reference burst and ten symbols: 0 0 1, five bits low first, 0 0.
            cycle += 50_000;
            player.Burst(cycle);
            // Code 5 gives 0b0000101100, which is sent low bit first as 0 0 1 1 0 1 0 0 0 0. The
            // code occupies bits 3 to 7, between the fixed 0 0 1 and the trailing 0 0.
            int bits = 0b00_00000_100 | (code << 3);
            for (int i = 0; i < 10; i++) player.Burst(cycle += ((bits >> i) & 1) != 0 ? 7000 : 3000);
            // Three field ticks pass the repeat window, so the next Send counts as a new command
            // and not a repeat of this one.
            for (int i = 0; i < 3; i++) player.FieldTick(); // past the repeat window
        }

        Send(CliffLaserdiscPlayer.CodeSearch);
        foreach (int d in new[] { 1, 2, 3, 4 }) Send(CliffLaserdiscPlayer.CodeDigit0 + d);
        Send(CliffLaserdiscPlayer.CodeSearch);
        Assert.True(player.IsSearching);
        // Port 0x50 reads 0xFF while the search runs.
        Assert.Equal(0xFF, player.ReadFrameCodePort(0x50));
        _now = Second / 2;
        player.FieldTick();
        Assert.Equal(CliffPlayerState.Still, player.State);
        // The three ports read 0xF8, then 0x12 and 0x34, the frame 1234 in BCD, with 0x12 at 0x51
        // and 0x34 at 0x50.
        Assert.Equal((0xF8, 0x12, 0x34), (player.ReadFrameCodePort(0x52), player.ReadFrameCodePort(0x51), player.ReadFrameCodePort(0x50)));

        Send(CliffLaserdiscPlayer.CodePlay);
        Assert.True(player.IsPlaying);
        Assert.Equal(0x35, player.ReadFrameCodePort(0x50)); // 1235 after two fields
        // Seven Sends were made: search, four digits, search, and play. Each decodes as one good
        // frame.
        Assert.Equal(7, player.Decoder.FramesDecoded);
        Assert.Equal(0, player.Decoder.BadFrames);
    }

    [Fact]
    public void FieldPlayerSeeksRepliesAndPlays()
    {
        // This player takes no clock of its own. It advances only on Tick, and time reaches it
        // only through the shared disc.
        var player = new FirefoxPlayer(_disc);

        // 0xF0 is followed by the BCD bytes 0x12 and 0x34, for frame 1234.
        foreach (byte b in new byte[] { 0xF0, 0x12, 0x34 }) player.WriteCommandByte(b);
        int fields = 0;
        // The loop counts the ticks until the seek finishes. A jump of over 1000 frames takes 45
        // ticks.
        for (; player.Seeking; fields++) player.Tick();
        Assert.Equal(45, fields);                     // over 1000 frames: a long seek
        Assert.Equal(1234, player.Frame);
        // The first six strobes read 0xA0, then the BCD frame 0x12 and 0x34, then three zeros.
        Assert.Equal(new byte[] { 0xA0, 0x12, 0x34, 0, 0, 0 }, Enumerable.Range(0, 6).Select(_ => player.Strobe()));

        // After these three bytes, the player is expected to be playing, as the assertions below
        // check.
        foreach (byte b in new byte[] { 0x00, 0xE0, 0x90 }) player.WriteCommandByte(b);
        _now += Second;
        player.Tick();
        Assert.True(player.Playing);
        Assert.Equal(1234 + 29, player.Frame);
    }
}
