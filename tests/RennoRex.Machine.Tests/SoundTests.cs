using RennoRex.Sound;

namespace RennoRex.Machine.Tests;

/// <summary>Each sound chip, programmed for a tone, renders that tone.</summary>
public class SoundTests
{
    private const int Rate = 48000;

    /// <summary>Rising zero crossings per second over the second half of the samples.</summary>
    private static double Frequency(short[] s, int rate)
    {
        int from = s.Length / 2, rising = 0;
        for (int i = from + 1; i < s.Length; i++)
            if (s[i - 1] <= 0 && s[i] > 0) rising++;
        return rising * (double)rate / (s.Length - from);
    }

    public static TheoryData<string, double> Chips => new()
    {
        { "SN76489 period 254 at 3.58 MHz", 3_579_545 / (32.0 * 254) },
        { "AY-3-8910 period 256 at 2 MHz", 2_000_000 / (16.0 * 256) },
        { "POKEY AUDF 63 on the 64 kHz clock", 1_789_790 / (2.0 * 28 * 64) },
    };

    [Theory]
    [MemberData(nameof(Chips))]
    public void ToneChipRendersTheProgrammedFrequency(string chip, double hz)
    {
        var samples = new short[Rate];
        switch (chip[..2])
        {
            case "SN":
                var sn = new Sn76489(3_579_545);
                sn.Write(0x80 | (254 & 0x0F)); // tone 0, low four bits
                sn.Write(254 >> 4);            // high six bits
                sn.Write(0x90);                // tone 0 at full volume
                sn.Render(samples, Rate);
                break;
            case "AY":
                var ay = new Ay8910(2_000_000);
                ay.WriteRegister(0, 0x00);
                ay.WriteRegister(1, 0x01);     // period 0x100
                ay.WriteRegister(7, 0x3E);     // tone A only
                ay.WriteRegister(8, 0x0F);
                ay.Render(samples, Rate);
                break;
            default:
                var pokey = new Pokey(1_789_790);
                pokey.Write(0xF, 0x03);        // SKCTL: out of init
                pokey.Write(0x8, 0x00);        // AUDCTL: 64 kHz base clock
                pokey.Write(0x0, 63);
                pokey.Write(0x1, 0xA8);        // pure tone, volume 8
                pokey.Render(samples, Rate);
                break;
        }

        Assert.InRange(Frequency(samples, Rate), hz * 0.99, hz * 1.01);
    }

    [Fact]
    public void SpeechChipSpeaksAVoicedFrameAtItsPitch()
    {
        // Speak External, then one voiced frame (energy 10, pitch code 45 = 80 samples, K codes
        // near 0), six repeat frames and a stop frame, packed first field bit first, low bit of
        // each byte first.
        var bits = new List<int>();
        void Field(int value, int width) { for (int i = width - 1; i >= 0; i--) bits.Add((value >> i) & 1); }
        Field(10, 4); Field(0, 1); Field(45, 6);
        int[] k = { 23, 10, 8, 6, 7, 6, 7, 3, 3, 3 };
        int[] kBits = { 5, 5, 4, 4, 4, 4, 4, 3, 3, 3 };
        for (int i = 0; i < 10; i++) Field(k[i], kBits[i]);
        for (int r = 0; r < 6; r++) { Field(10, 4); Field(1, 1); Field(45, 6); }
        Field(15, 4);
        var chip = new Tms5220();
        chip.WriteData(0x60);
        for (int i = 0; i < bits.Count; i += 8)
            chip.WriteData((byte)Enumerable.Range(0, 8).Sum(b => i + b < bits.Count ? bits[i + b] << b : 0));
        var samples = new short[chip.NativeSampleRate / 5];
        chip.Render(samples, chip.NativeSampleRate);

        // The strongest repeat of the steady middle is one pitch period.
        var mid = samples[400..1200];
        int best = Enumerable.Range(40, 120).MaxBy(lag =>
        {
            double sum = 0;
            for (int i = 0; i + lag < mid.Length; i++) sum += mid[i] * (double)mid[i + lag];
            return sum / (mid.Length - lag);
        });
        Assert.Equal(80, best);
        Assert.Equal(8, chip.FramesDecoded);        // seven frames and the stop
        Assert.False(chip.Talking);
        Assert.True(chip.Interrupt);
    }
}
