/*
 * The date rules that the shop's theme rests on. The tests pass their own dates; the unlock dates
 * stay as they are.
 */
using System;
using Xunit;

namespace ExtraShopItems.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void ByDatePicksTheDueOccasionThatEndsFirst()
        {
            Assert.Equal(ShelfTheme.Christmas, Themes.ByDate(new DateTime(2026, 12, 24)));  // New Year due too
            Assert.Equal(ShelfTheme.NewYear, Themes.ByDate(new DateTime(2026, 12, 30)));
            Assert.Equal(ShelfTheme.NewYear, Themes.ByDate(new DateTime(2027, 1, 4)));      // last year's, 3 days after
            // One day past the New Year window, no occasion is due, so the theme is Classic.
            Assert.Equal(ShelfTheme.Classic, Themes.ByDate(new DateTime(2027, 1, 5)));
            Assert.Equal(ShelfTheme.Halloween, Themes.ByDate(new DateTime(2026, 10, 17)));  // 14 days before
            // One day short of the 14-day lead, Halloween is not yet due.
            Assert.Equal(ShelfTheme.Classic, Themes.ByDate(new DateTime(2026, 10, 16)));
            Assert.Equal(ShelfTheme.Easter, Themes.ByDate(new DateTime(2027, 3, 28)));       // Easter Sunday 2027
        }

        [Fact]
        public void EasterSundayForThreeYears()
        {
            // These dates check the Easter calculation, including a year where it falls in March.
            Assert.Equal(new DateTime(2025, 4, 20), Themes.EasterSunday(2025));
            Assert.Equal(new DateTime(2026, 4, 5), Themes.EasterSunday(2026));
            Assert.Equal(new DateTime(2027, 3, 28), Themes.EasterSunday(2027));
        }

        [Fact]
        public void ALockedThemeFallsBackToTheDatesAndAutoFollowsTheDate()
        {
            // The out parameter gives the day Easter opens; one day before that it is still
            // locked.
            Assert.False(Themes.IsOpen(ShelfTheme.Easter, new DateTime(2027, 2, 28), out DateTime opens));
            Assert.Equal(new DateTime(2027, 3, 1), opens);
            Assert.True(Themes.IsOpen(ShelfTheme.Easter, new DateTime(2027, 3, 1), out _));
            // Halloween is open even on a date long before, so it has no lock like Easter's.
            Assert.True(Themes.IsOpen(ShelfTheme.Halloween, new DateTime(2020, 1, 1), out _));
            // The clock is read once so that every IsOpen call in the loop uses the same moment.
            DateTime now = DateTime.Now;
            foreach (ShelfTheme t in Enum.GetValues(typeof(ShelfTheme)))
            {
                // Auto is never chosen for itself; any other open theme resolves to itself, and
                // everything else resolves to the date's theme.
                bool chosen = t != ShelfTheme.Auto && Themes.IsOpen(t, now, out _);
                Assert.Equal(chosen ? t : Themes.ByDate(now), Themes.Resolve(t));
            }
        }
    }
}
