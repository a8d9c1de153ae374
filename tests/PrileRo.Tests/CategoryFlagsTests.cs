/*
 * Checks that Label puts a country's flag and two spaces before a category name, whatever its case
 * or accents, and leaves a name with no country as it is.
 */
namespace PrileRo.Tests;

public class CategoryFlagsTests
{
    [Theory]
    [InlineData("FRANCE HD", "🇫🇷  FRANCE HD")]
    [InlineData("Algérie", "🇩🇿  Algérie")]
    [InlineData("UNITED ARAB EMIRATES", "🇦🇪  UNITED ARAB EMIRATES")]
    [InlineData("UKRAINE", "🇺🇦  UKRAINE")]
    [InlineData("Documentaires", "Documentaires")]
    public void Label_puts_the_first_matching_flag_in_front(string name, string label) => Assert.Equal(label, CategoryFlags.Label(name));
}
