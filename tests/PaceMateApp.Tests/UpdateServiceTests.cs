/*
 * Checks UpdateService's version comparison and the reduction of version strings to file-name
 * characters.
 */
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

public class UpdateServiceTests
{
    [Theory]
    [InlineData("2.1.0", "2.0.9", true)]
    [InlineData("v3", "2.9", true)]
    [InlineData("2.1", "2.1.0", false)]
    [InlineData("2.1.0", "2.1", true)]
    [InlineData("2.0", "2.0", false)]
    [InlineData("kaputt", "1.0", false)]
    public void NeuerNurBeiHoehererLesbarerVersion(string kandidat, string aktuell, bool neuer) =>
        Assert.Equal(neuer, UpdateService.IsNewer(kandidat, aktuell));

    [Theory]
    [InlineData("1.2.3-beta_4", "1.2.3-beta_4")]
    [InlineData("../..\\evil 1.0", "....evil1.0")]
    [InlineData("///", "unknown")]
    [InlineData("", "unknown")]
    public void DateinameBehaeltNurSichereZeichen(string version, string erwartet) =>
        Assert.Equal(erwartet, UpdateService.SanitizeVersion(version));
}
