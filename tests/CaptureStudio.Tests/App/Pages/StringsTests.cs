/*
 * Checks through reflection that every string property on the Strings resource class returns
 * non-blank text, and that three format strings accept their arguments under the invariant
 * culture.
 */
using System.Globalization;
using CaptureStudio.App.Resources;
using Xunit;

namespace CaptureStudio.Tests.App.Pages;

/// <summary>The English resources behind every label the designer class reads.</summary>
public sealed class StringsTests
{
    [Fact]
    public void EveryDesignerKeyHasTextAndTheFormatStringsFormat()
    {
        var keys = typeof(Strings).GetProperties().Where(p => p.PropertyType == typeof(string)).ToList();
        Assert.NotEmpty(keys);
        // GetValue(null) reads the properties as static; the property name is passed as the
        // failure message.
        Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace((string?)key.GetValue(null)), key.Name));

        var culture = CultureInfo.InvariantCulture;
        Assert.Contains("Pro", string.Format(culture, Strings.Edition_Format, "Pro"));
        var version = string.Format(culture, Strings.About_VersionFormat, "1.2.3", "Linux");
        Assert.Contains("1.2.3", version);
        Assert.Contains("Linux", version);
        // The year is passed as an int, so the format item must accept a number.
        Assert.Contains("2031", string.Format(culture, Strings.About_CopyrightFormat, 2031));
    }
}
