/*
 * Checks that Utils' version parsing and formatting round-trip, how its invalid-version value
 * behaves, and how FindClosestElement snaps values to list entries.
 */
using System.Collections.Generic;
using Common;
using Xunit;

namespace Common.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void VersionTextReadsBackToTheSameNumber()
        {
            // The version is found inside longer text; 01020107 packs one byte per part, giving
            // 1.2.1.7.
            ulong version = Utils.VersionFromString("INFO: pkgid 01020107 v1.2.1.7 build");
            Assert.Equal(0x01020107UL, version);
            Assert.Equal("v1.2.1.7", Utils.VersionToString(version));
            Assert.Equal(version, Utils.VersionFromString(Utils.VersionToString(version)));
        }

        [Fact]
        public void TextWithoutVersionIsInvalid()
        {
            Assert.Equal(Utils.INVALID_VERSION, Utils.VersionFromString("-------"));
            // A part of 300 cannot fit the single byte each part takes, so this text is invalid.
            Assert.Equal(Utils.INVALID_VERSION, Utils.VersionFromString("v1.2.300.4"));
            Assert.Null(Utils.VersionToString(Utils.INVALID_VERSION));
            // INVALID_VERSION sorts below every real version, so a comparison never picks it as
            // newer.
            Assert.True(Utils.INVALID_VERSION < Utils.VersionFromString("v0.0.0.1"));
        }

        [Fact]
        public void FindClosestElementSnapsToTheNearestEntry()
        {
            var values = new List<uint> { 0, 300, 900, 3600, 7200, 21600 };
            // 5000 is 1400 from 3600 and 2200 from 7200; 150 is equally far from 0 and 300 and
            // goes to 0; 99999, beyond the last entry, gives 21600.
            Assert.Equal(3600u, Utils.FindClosestElement(values, 5000));
            Assert.Equal(0u, Utils.FindClosestElement(values, 150));
            Assert.Equal(21600u, Utils.FindClosestElement(values, 99999));
        }
    }
}
