/*
 * Checks that HeaterTypeAnalizer.Analize turns a CSV of module, channel and type rows into a map
 * from module to channel to HeaterType, and that a missing file gives false with null.
 */
using RTCommunicatorBase;
using RTCommunicatorTLV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class HeaterTypeAnalizerTests
    {
        [Fact]
        public void Analize_FailsForAMissingFile()
        {
            Assert.False(HeaterTypeAnalizer.Analize(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"), out var types));
            Assert.Null(types);
        }

        [Fact]
        public void Analize_SkipsBadRows_KeepsUnknownNames_AndTheLastOfARepeatedPair()
        {
            var path = Path.GetTempFileName();
            // Only 0,1,Heater and the two 2,3 rows count. The header, the rows with two or four
            // fields, module 256 and channel -1 are skipped. Heater becomes Unknown, and 2,3 ends
            // as GaseLine.
            File.WriteAllLines(path, new[]
            {
                "module,channel,type", "0,1,Heater", "0,1", "0,1,GaseLine,x", "256,1,GaseLine", "0,-1,GaseLine",
                "2,3,ForeLine", "2,3,GaseLine",
            });

            try
            {
                Assert.True(HeaterTypeAnalizer.Analize(path, out var types));
                Assert.Equal(new byte[] { 0, 2 }, types.Keys.OrderBy(k => k));
                Assert.Equal(new Dictionary<byte, HeaterType> { [1] = HeaterType.Unknown }, types[0]);
                Assert.Equal(new Dictionary<byte, HeaterType> { [3] = HeaterType.GaseLine }, types[2]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
