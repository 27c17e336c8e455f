using Galvato.Core;

namespace Galvato.Core.Tests;

// Loc.SetLanguage switches one static language for the whole process, so these tests do not run
// alongside others.
[Collection("Global state")]
public class LocalizationTests
{
    [Fact]
    public void TableTranslatesGermanToEnglishAndBack()
    {
        var previous = Loc.Language;
        try
        {
            Loc.SetLanguage("en");
            Assert.Equal("Cancel", Loc.T("Abbrechen"));
            Assert.Equal("3 channels", Loc.T("3 Sender"));
            Assert.Equal("Episode 4", Loc.F("Folge {0}", 4));

            Loc.SetLanguage("de");
            Assert.Equal("Abbrechen", Loc.T("Abbrechen"));
            Assert.Equal("Abbrechen", Loc.ToCurrent("Cancel"));
            Assert.Equal("Folge 4", Loc.ToCurrent("Episode 4"));
        }
        finally
        {
            Loc.SetLanguage(previous);
        }
    }
}
