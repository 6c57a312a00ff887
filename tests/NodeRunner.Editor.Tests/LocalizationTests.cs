/*
 * Checks that French interface text maps back to English templates, keeping {0} holes and ##
 * markers. Text outside the interface must give null, and the English table must hold over a
 * thousand entries.
 */
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Tests;

public class LocalizationTests
{
    [Fact]
    public void English_TranslatesKeysFromEveryPieceKeepingHolesAndMarkers()
    {
        Assert.Equal("Save", Loc.Template("Enregistrer"));
        Assert.Equal("Bookmark {0}", Loc.Template("Signet {0}"));
        Assert.Equal("Pack name", Loc.Template("Nom du pack"));
        Assert.Equal("Close##tab", Loc.Template("Fermer##tab"));
        Assert.Null(Loc.Template("pas une phrase de l'interface"));
        Assert.True(English.Texts.Count > 1000);
    }
}
