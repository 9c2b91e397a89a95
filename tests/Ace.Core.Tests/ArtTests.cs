/*
 * Tests the art pipeline in three parts. The first parses LaunchBox search and detail pages from
 * inline HTML. The second reads an Arcade Database JSON answer. The third checks how ArtResolver,
 * under a temporary folder, decides downloads, keeps chosen pictures and names thumbnails.
 */
using Ace.Core.Art;
using Ace.Core.Catalog;
using Ace.Core.Settings;

namespace Ace.Core.Tests;

/// <summary>Pictures: the LaunchBox pages and the Arcade Database answer read, and where the launcher keeps them.</summary>
public class ArtTests
{
    /// <summary>
    /// Two cards share a title and differ only by platform, one title has an HTML entity and the
    /// third card has no image; together they cover entity decoding, choosing the platform and a
    /// missing picture.
    /// </summary>
    private const string Results = """
        <div class="results">
          <a class="card" href="/games/details/111-dragons-lair"><img src="https://images.launchbox-app.com/nes.jpg"><h3>Dragon&#39;s Lair</h3><p>Nintendo Entertainment System</p></a>
          <a class="card" href="/games/details/222-dragons-lair"><img src="https://images.launchbox-app.com/arcade.jpg"><h3>Dragon's Lair</h3><p>Arcade</p></a>
          <a class="card" href="/games/details/333-dragons-lair-ii-time-warp"><h3>Dragon's Lair II: Time Warp</h3><p>Arcade</p></a>
        </div>
        """;

    /// <summary>
    /// Image alts carry kind, region and size; the gallery script names full-size files for the
    /// first logo and the flyer, and the first URL has a doubled slash.
    /// </summary>
    private const string Details = """
        <img src="https://images.launchbox-app.com//p/logo-small.png" alt="Dragon&#39;s Lair - Clear Logo (null) - 800x300">
        <img src="https://images.launchbox-app.com/p/flyer-small.jpg" alt="Dragon's Lair - Advertisement Flyer - Front (United States) - 1200x1600">
        <img src="https://images.launchbox-app.com/p/shot-small.jpg" alt="Dragon's Lair - Screenshot - Gameplay (World) - 640x480">
        <img src="https://images.launchbox-app.com/p/logo2-small.png" alt="Dragon's Lair - Clear Logo (Europe) - 800x300">
        <script>var gallery = [["logo-small.png","Clear Logo",null,"r2_0a1b2c3d-1111-2222-3333-444455556666.png"],
          ["flyer-small.jpg","Advertisement Flyer - Front",1,"9f8e7d6c-aaaa-bbbb-cccc-ddddeeeeffff.jpg"]];</script>
        """;

    [Fact]
    public void LaunchBoxPagesAreRead()
    {
        // The Arcade card wins even though the NES card comes first, and &#39; is decoded to match
        // the apostrophe.
        Assert.Equal("/games/details/222-dragons-lair", LaunchBoxScraper.FindGame(Results, "Dragon's Lair"));
        Assert.Null(LaunchBoxScraper.FindGame(Results, "Space Ace"));
        var hits = LaunchBoxScraper.Search(Results);
        // Search keeps every card in page order, duplicate titles included.
        Assert.Equal(["Dragon's Lair", "Dragon's Lair", "Dragon's Lair II: Time Warp"], hits.Select(h => h.Title));
        Assert.Equal(new SearchHit("Dragon's Lair", "Arcade", "/games/details/222-dragons-lair", "https://images.launchbox-app.com/arcade.jpg"), hits[1]);
        Assert.Null(hits[2].Picture);

        // One picture a kind, at full size where the gallery names the big file.
        const string page = "https://gamesdb.launchbox-app.com/games/details/222-dragons-lair";
        // One ref per kind: only the first logo is kept, the small file is replaced by the
        // gallery's full name in the same folder with the doubled slash gone, and the screenshot
        // has no kind.
        Assert.Equal([
            new ArtRef("logo", "https://images.launchbox-app.com/p/r2_0a1b2c3d-1111-2222-3333-444455556666.png", page),
            new ArtRef("flyer", "https://images.launchbox-app.com/p/9f8e7d6c-aaaa-bbbb-cccc-ddddeeeeffff.jpg", page)],
            LaunchBoxScraper.ParseArt(Details, page));

        var pictures = LaunchBoxScraper.Pictures(Details, "Dragon's Lair");
        // Every image is listed here, including the second logo. A "(null)" region is dropped from
        // the note, and region and size are joined by a middle dot.
        Assert.Equal(["Clear Logo", "Advertisement Flyer - Front", "Screenshot - Gameplay", "Clear Logo"], pictures.Select(p => p.Name));
        Assert.Equal(["800x300", "United States · 1200x1600", "World · 640x480", "Europe · 800x300"], pictures.Select(p => p.Note));
        Assert.Equal("https://images.launchbox-app.com/p/logo2-small.png", pictures[3].Url);
        // Pictures of the wanted kind come first and the screenshot has no type: from logo, flyer,
        // shot, logo it gives logo, logo, flyer, null.
        Assert.Equal(["logo", "logo", "flyer", null], LaunchBoxScraper.ChoicesFor(pictures, "logo").Select(p => p.Type));
    }

    [Fact]
    public void ArcadeDatabaseAnswerIsRead()
    {
        // The short name is lowercased in the query URL.
        Assert.EndsWith("service_scraper.php?ajax=query_mame&game_name=dlair", ArcadeDatabase.QueryUrl("DLair"));
        // The empty marquee URL is skipped, and the title screen gets no art kind.
        var (title, pictures) = ArcadeDatabase.Parse("""
            {"release":1,"result":[{"game_name":"dlair","title":"Dragon's Lair (US Rev. F2)","url_image_flyer":"https://adb/f.png",
              "url_image_marquee":"","url_image_title":"https://adb/t.png"}]}
            """)!.Value;
        Assert.Equal("Dragon's Lair (US Rev. F2)", title);
        Assert.Equal([new PagePicture("Flyer", "flyer", "https://adb/f.png", "https://adb/f.png", "dlair"),
            new PagePicture("Title screen", null, "https://adb/t.png", "https://adb/t.png", "dlair")], pictures);
        // An empty result gives null, but text that is not JSON throws.
        Assert.Null(ArcadeDatabase.Parse("""{"release":1,"result":[]}"""));
        Assert.Throws<ArgumentException>(() => ArcadeDatabase.Parse("<html>"));
    }

    [Fact]
    public void ChosenPicturesWinUntilForgotten()
    {
        using var dir = new TempDir();
        var paths = new AppPaths(dir.Path, "");
        var art = new ArtResolver(paths);
        // Two logos, an upper-case extension and a URL with no extension test how file names are
        // chosen.
        var meta = new GameMeta("Maze", null, null, [], [
            new ArtRef("logo", "https://x/logo.PNG"), new ArtRef("flyer", "https://x/get?id=7"), new ArtRef("logo", "https://x/other.png")],
            null, null, null);

        var wanted = art.WantedDownloads("singe:maze", meta, allowed: true);
        var folder = art.ArtFolder("singe:maze");
        // The colon in the game id must not reach the folder name.
        Assert.DoesNotContain(':', Path.GetFileName(folder));
        // The file is the kind plus a lower-case extension, .png when the URL has none; the second
        // logo is ignored.
        Assert.Equal([Path.Combine(folder, "logo.png"), Path.Combine(folder, "flyer.png")], wanted.Select(w => w.File));
        // With downloads not allowed, nothing is wanted.
        Assert.Empty(art.WantedDownloads("singe:maze", meta, allowed: false));

        dir.File(wanted[0].File, "ace's logo");
        // Once the logo file exists, only the flyer is still wanted.
        Assert.Equal("flyer", Assert.Single(art.WantedDownloads("singe:maze", meta, true)).Art.Type);
        Assert.Equal(wanted[0].File, art.Find("singe:maze", "logo"));
        Assert.Null(art.Find("singe:maze", "cover"));

        // Saving marks the logo as chosen, and Find returns the saved bytes until Forget brings
        // back the downloaded file.
        art.Save("singe:maze", "logo", [1, 2, 3], "https://y/mine.jpg");
        Assert.True(art.IsChosen("singe:maze", "logo"));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(art.Find("singe:maze", "logo")!));
        art.Forget("singe:maze", "logo");
        Assert.False(art.IsChosen("singe:maze", "logo"));
        Assert.Equal(wanted[0].File, art.Find("singe:maze", "logo"));

        Assert.StartsWith(paths.Thumbs, art.ThumbPath("singe:maze", "/g/Maze.txt"));
        // Thumbnail paths ignore case in the source path but differ for different folders.
        Assert.Equal(art.ThumbPath("singe:maze", "/g/Maze.txt"), art.ThumbPath("singe:maze", "/G/maze.TXT"));
        Assert.NotEqual(art.ThumbPath("singe:maze", "/g/Maze.txt"), art.ThumbPath("singe:maze", "/h/Maze.txt"));
    }
}
