/*
 * Checks that switching the UI language changes a resource string and records the code in
 * Settings, and that English brings the English text back.
 */
using GitHammer.Resources;
using GitHammer.Util;

namespace GitHammer.Tests;

public class LanguageTests
{
    [Fact]
    public void SetLanguage_SwitchesTheResourceStrings_AndEnglishSwitchesBack()
    {
        // Captured before any switch, so each language below is compared against this starting
        // text.
        var english = Resource.No_pending_changes;

        foreach (var code in new[] { "pl-PL", "ca", "fr", "de", "zh-CN" })
        {
            LanguageUtil.SetLanguage(code);
            Assert.NotEqual(english, Resource.No_pending_changes);
            Assert.Equal(code, Settings.Language);
        }

        LanguageUtil.SetLanguage("en");
        Assert.Equal("No pending changes", Resource.No_pending_changes);
    }
}
