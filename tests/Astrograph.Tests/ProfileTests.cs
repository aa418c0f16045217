/*
 * Checks how Profile reads latitude, longitude and zone in each notation the fields show, raises
 * NeedInput naming the unreadable field, and turns a target date without a time into noon. Birth
 * registers every birth field and sets only place and zone, yet every case expects 10 July 1856,
 * so the date comes from the registered fields.
 */
using System;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class ProfileTests
    {
        static Profile Birth(string lat, string lon, string zone)
        {
            var p = new Profile();
            // Each birth field is registered first, so NeedBirth can find all of them.
            foreach (Field f in Field.Birth) p.Register(f);
            p[Field.Lat.Key] = lat;
            p[Field.Lon.Key] = lon;
            p[Field.Zone.Key] = zone;
            return p;
        }

        // Every notation the field hints, defaults and messages show.
        [Theory]
        [InlineData("44°34′ N", "15°19′ E", "LMT", 44.56667, 15.31667, 1.02111, true)]
        [InlineData("51°30′ N", "0°07′ W", "+3", 51.5, -0.11667, 3, false)]
        [InlineData("51.5", "−0.12", "UTC−5", 51.5, -0.12, -5, false)]
        [InlineData("40°57′ N", "72°54′ W", "+5:30", 40.95, -72.9, 5.5, false)]
        [InlineData("44.57", "−72.9", "+03:30", 44.57, -72.9, 3.5, false)]
        [InlineData("40.95", "15.32", "−5", 40.95, 15.32, -5, false)]
        public void BirthReadsTheNotations(string lat, string lon, string zone, double wantLat, double wantLon, double wantZone, bool lmt)
        {
            // Degrees and minutes with N/S/E/W, plain decimals and a Unicode minus all read; "LMT"
            // gives the longitude over 15 (15.3167 / 15 = 1.0211 hours) and sets IsLmt.
            Moment m = Birth(lat, lon, zone).NeedBirth();
            Assert.Equal(wantLat, m.Lat, 4);
            Assert.Equal(wantLon, m.Lon, 4);
            Assert.Equal(wantZone, m.Zone, 4);
            Assert.Equal(lmt, m.IsLmt);
            // JdUT is local midnight less the zone, so with "+3" it is the day's Julian date minus
            // 3/24.
            Assert.Equal(Ephemeris.JD(1856, 7, 10) - wantZone / 24, m.JdUT, 5);
        }

        [Theory]
        [InlineData("44°34′ E", "LMT", "latitude")]
        [InlineData("north", "LMT", "latitude")]
        [InlineData("44°34′ N", "abc", "time zone")]
        public void UnreadablePlaceOrZoneAsksAgain(string lat, string zone, string what)
        {
            // A latitude marked E, a word in place of a latitude, or a zone such as "abc" fails,
            // and the message opens with the field's name.
            var e = Assert.Throws<NeedInput>(() => Birth(lat, "15°19′ E", zone).NeedBirth());
            Assert.StartsWith("Could not read the " + what + ".", e.Message);
        }

        [Fact]
        public void TargetDateAloneGivesItsNoon()
        {
            Profile p = Birth("44°34′ N", "15°19′ E", "+1");
            p.Register(Field.Target);
            p.Register(Field.TargetTime);
            p[Field.Target.Key] = "01.03.2020";
            // Without a target time the moment is local noon; at UTC+1 that is 11:00 UTC, and the
            // zone prints as "UTC+1".
            Moment t = p.TargetMoment();
            Assert.Equal(new DateTime(2020, 3, 1, 12, 0, 0), t.Local);
            Assert.Equal("01.03.2020 11:00", t.Utc.ToString("dd.MM.yyyy HH:mm", Zodiac.En));
            Assert.Equal("UTC+1", t.ZoneText);
        }
    }
}
