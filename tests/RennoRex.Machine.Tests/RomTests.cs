/*
 * Builds a two-file ROM set as a zip in a per-instance temporary folder and checks how the loader
 * and the scanner treat it. MakeSet gives each declared file an image from RomMaker at its
 * expected size and CRC, with Code at the start of a.bin, unless a replace function hands back
 * other bytes. Tests then damage, shrink or drop a.bin and check the reported problem or status.
 */
using RennoRex.Machine.Roms;
using TestKit;

namespace RennoRex.Machine.Tests;

/// <summary>ROM sets made by <see cref="RomMaker"/>, loaded and checked by the loader and the scanner.</summary>
public sealed class RomTests : IDisposable
{
    private static readonly byte[] Code = { 0x31, 0x00, 0x80, 0xC3, 0x00, 0x00 };

    private static readonly GameDefinition Game = new("testgame",
    [
        new RomRegion("main", 0x2000,
        [
            new RomFile("a.bin", 0x0000, 0x1000, 0x1234ABCD),
            new RomFile("b.bin", 0x1000, 0x1000, 0xCAFEBABE),
        ]),
    ]);

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rom-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// replace returns null for a file to keep, so the ?? falls back to the made image; a non-null
    /// result replaces that file's bytes whole.
    /// </summary>
    private string MakeSet(Func<string, byte[]>? replace = null)
    {
        var files = Game.Regions.SelectMany(r => r.Files).Select(f =>
            (f.Name, replace?.Invoke(f.Name) ?? RomMaker.Image(f.ExpectedFileSize, f.Crc, f.Name == "a.bin" ? [(0, Code)] : [])));
        return RomMaker.Zip(_dir, Game.Name, files);
    }

    [Fact]
    public void AMadeSetLoadsIntoItsRegion()
    {
        var result = RomLoader.Load(Game, MakeSet());

        Assert.True(result.Success, result.FormatReport());
        Assert.Equal(Code, result.GetRegion("main")[..Code.Length]);
        // The CRC over the region from 0x1000 on matches b.bin's, so b.bin landed at its offset
        // and filled the rest.
        Assert.Equal(0xCAFEBABE, Crc32.Compute(result.GetRegion("main").AsSpan(0x1000)));
    }

    [Theory]
    [InlineData(RomProblemKind.BadCrc)]
    [InlineData(RomProblemKind.WrongSize)]
    [InlineData(RomProblemKind.Missing)]
    public void ABadFileIsRefusedWithItsKind(RomProblemKind kind)
    {
        // The Missing set holds only b.bin; the other two keep b.bin intact, so a.bin is the one
        // problem each time.
        string zip = kind switch
        {
            RomProblemKind.BadCrc => MakeSet(n => n == "a.bin" ? RomMaker.Image(0x1000, 0x0BADC0DE, [(0, Code)]) : null!),
            RomProblemKind.WrongSize => MakeSet(n => n == "a.bin" ? RomMaker.Image(0x800, 0x1234ABCD, [(0, Code)]) : null!),
            _ => RomMaker.Zip(_dir, Game.Name, [("b.bin", RomMaker.Image(0x1000, 0xCAFEBABE, []))]),
        };

        var result = RomLoader.Load(Game, zip);

        Assert.False(result.Success);
        var problem = Assert.Single(result.Errors);
        Assert.Equal(kind, problem.Kind);
        Assert.Equal("a.bin", problem.File);
        Assert.Throws<RomLoadException>(result.ThrowIfFailed);
        // A refused file leaves its area at the fill value.
        Assert.All(result.GetRegion("main")[..0x1000], b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData("bad a.bin", RomSetStatus.Incomplete, 1)]
    [InlineData("no a.bin", RomSetStatus.Incomplete, 1)]
    [InlineData("no files", RomSetStatus.NotFound, 0)]
    public void TheScannerCountsOnlyTheGoodFiles(string set, RomSetStatus status, int filesOk)
    {
        _ = set switch
        {
            "bad a.bin" => MakeSet(n => n == "a.bin" ? RomMaker.Image(0x1000, 0x0BADC0DE, []) : null!),
            "no a.bin" => RomMaker.Zip(_dir, Game.Name, [("b.bin", RomMaker.Image(0x1000, 0xCAFEBABE, []))]),
            _ => RomMaker.Zip(_dir, Game.Name, [("readme.txt", [1])]),
        };

        // FilesTotal counts the definition's two files whatever the zip holds; a zip with neither
        // file, as in the readme-only set, is NotFound rather than Incomplete.
        var entry = Assert.Single(RomScanner.Scan(_dir, [Game]).Entries);

        Assert.Equal(status, entry.Status);
        Assert.Equal(filesOk, entry.FilesOk);
        Assert.Equal(2, entry.FilesTotal);
    }
}
