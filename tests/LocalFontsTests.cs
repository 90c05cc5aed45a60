/*
 * Tests how font names are read from font files, and the sync step that finds fonts in the
 * presentation folder. FontFile.Read takes a single TrueType file or a collection built by
 * Repo.Collection, and returns null for any other content. The sync test then checks which folder
 * fonts get installed, which get uploaded and which are logged as skipped.
 */
using System.Text.Json.Nodes;

namespace CalvaZa.Tests;

public sealed class LocalFontsTests
{
    [Fact]
    public void A_single_font_gives_its_names_and_format()
    {
        var font = FontFile.Read(Repo.Font("DejaVuSans-Bold.ttf"))!;

        Assert.Equal(("DejaVu Sans", "Bold", "DejaVu Sans Bold", "ttf"), (font.Family, font.Style, font.FullName, font.Format));
        // The Windows name is the full name followed by the TrueType suffix.
        Assert.Equal("DejaVu Sans Bold (TrueType)", font.WindowsName);
    }

    [Fact]
    public void A_collection_gives_every_face_and_text_gives_none()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Repo.Collection(Repo.Font("DejaVuSerif.ttf"), Repo.Font("DejaVuSerif-Bold.ttf")));
            var font = FontFile.Read(path)!;
            // A collection lists every face's full name but takes its family from the first face.
            Assert.Equal(["DejaVu Serif", "DejaVu Serif Bold"], font.FullNames);
            Assert.Equal(("DejaVu Serif", "ttc"), (font.Family, font.Format));

            File.WriteAllText(path, "to nie jest font");
            Assert.Null(FontFile.Read(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Fonts_in_the_presentation_folder_are_installed_and_uploaded()
    {
        using var server = new StubServer();
        using var data = new DataDir(server);
        // Creating the nested folder and taking its parent leaves a presentation folder with one
        // subfolder, so the scan must look below the top level.
        var folder = Directory.CreateDirectory(Path.Combine(data.Path, "prezentacje", "wyklad")).Parent!.FullName;
        File.Copy(Repo.Font("DejaVuSansMono.ttf"), Path.Combine(folder, "wyklad", "mono.ttf"));
        File.WriteAllBytes(Path.Combine(folder, "rodzina.ttc"), Repo.Collection(Repo.Font("DejaVuSerif.ttf"), Repo.Font("DejaVuSerif-Bold.ttf")));
        // This file is not a font: it must be skipped with a log line, not reported as a sync
        // error.
        File.WriteAllText(Path.Combine(folder, "zepsuty.ttf"), "to nie jest font");
        File.Copy(Repo.Font("DejaVuSans.ttf"), Path.Combine(folder, "sans.ttf"));
        // The repository holds a font of this name already, as another file.
        server.AddFont(Repo.Font("DejaVuSans-Bold.ttf"), "DejaVu Sans");
        server.Settings(new { activity_enabled = false, presentation_folder = folder });

        var result = await new SyncEngine(ClientConfig.Load, () => null).SyncOnceAsync(CancellationToken.None);

        Assert.Empty(result!.Errors);
        var local = SyncState.Load().LocalFonts.ToDictionary(f => Path.GetFileName(f.SourcePath!));
        Assert.Equal(["mono.ttf", "rodzina.ttc", "sans.ttf"], local.Keys.OrderBy(k => k));
        Assert.All(local.Values, f => Assert.True(f.Uploaded && FontInstaller.IsIntact(f)));
        // sans.ttf differs from the server's file but has the same name, and it is still reported
        // as already present.
        Assert.Equal("już jest w repozytorium", local["sans.ttf"].UploadNote);
        Assert.Equal("dodano do repozytorium", local["mono.ttf"].UploadNote);
        var fonts = JsonNode.Parse(File.ReadAllText(Path.Combine(server.Data, "fonts.json")))!["fonts"]!.AsArray();
        var collection = fonts.Single(f => (string?)f!["format"] == "ttc")!;
        // The uploaded collection is described by its first face, with the full names joined by "
        // & ".
        Assert.Equal(("DejaVu Serif", "Book", "DejaVu Serif & DejaVu Serif Bold"),
            ((string?)collection["family"], (string?)collection["style"], (string?)collection["full_name"]));
        Assert.Contains("Pominięto zepsuty.ttf", File.ReadAllText(Path.Combine(AppInfo.LogDir, "calvaza.log")));
    }
}
