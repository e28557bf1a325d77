/*
 * Uses reflection on AppSettings to check that each overlay catalog entry has a unique key and
 * names settings that exist. Each needs a bool flag, four double geometry properties, and whatever
 * properties each of its settings uses for its kind.
 */
using PaceMateApp.Models;
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

public class OverlayCatalogTests
{
    /// <summary>
    /// True only if AppSettings has a public property of that name with exactly that type; an
    /// unknown name gives null and so false.
    /// </summary>
    private static bool Gibt(string name, Type typ) => typeof(AppSettings).GetProperty(name)?.PropertyType == typ;

    [Fact]
    public void JederEintragNenntEchteEinstellungen()
    {
        Assert.Equal(OverlayCatalog.Alle.Count, OverlayCatalog.Alle.Select(d => d.Key).Distinct().Count());
        foreach (var d in OverlayCatalog.Alle)
        {
            Assert.True(Gibt(d.SettingsFlag, typeof(bool)), d.Key + ": " + d.SettingsFlag);
            foreach (var seite in new[] { "T", "L", "W", "H" })
                Assert.True(Gibt(d.GeometryPrefix + seite, typeof(double)), d.Key + ": " + d.GeometryPrefix + seite);
            foreach (var s in d.Settings)
            {
                // A metric row names four properties, a header none, and every other kind one.
                var namen = s.Kind == SettingKind.MetricRow
                    ? new[] { s.LiveFlagProperty, s.LiveColorProperty, s.RefFlagProperty, s.RefColorProperty }
                    : s.Kind == SettingKind.MetricHeader ? Array.Empty<string>() : new[] { s.PropertyName };
                foreach (var n in namen)
                    Assert.True(typeof(AppSettings).GetProperty(n) != null, d.Key + ": " + n);
            }
        }
    }
}
