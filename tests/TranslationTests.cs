/*
 * Checks that the plug-in's words follow the language the game sets up: German comes from the file
 * in the config folder, and French, which has no file, falls back to English. It also checks that
 * opening the start screen adds the words again.
 */
using Xunit;

namespace DrameVia.Tests;

public class TranslationTests
{
    [Fact]
    public void ChosenLanguage_AddsItsWords_AndEnglishWhenItHasNoFile()
    {
        World.Start();
        try
        {
            Localization.instance.SetupLanguage("German");
            Assert.Equal("Verbunden", Localization.instance.Localize("$tag_linked"));
            Localization.instance.SetupLanguage("French");
            // No French file exists in the config folder, so the English text is expected.
            Assert.Equal("Stones linked", Localization.instance.Localize("$tag_linked"));
        }
        finally
        {
            // Localization is global and shared by every test, so English and the KEY_Use word are
            // restored.
            Localization.instance.SetupLanguage("English");
            Localization.instance.AddWord("KEY_Use", "E");
        }
    }

    [Fact]
    public void StartScreen_AddsTheSelectedLanguagesWords()
    {
        World.Start();
        var other = new UnityEngine.GameObject("FejdStartup").AddComponent<FejdStartup>();
        // The word is overwritten first, so the assertion can only pass if SetupGui added the
        // plug-in's text again.
        Localization.instance.AddWord("tag_linked", "changed");
        other.SetupGui();
        Assert.Equal("Stones linked", Localization.instance.Localize("$tag_linked"));
    }
}
