using System;
using System.Linq;
using Qualero.LineGene.Algorithms.HRM;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class HrmGenotyperTests
    {
        [Fact]
        public void ConditioningFindsTmAndMeltRegions()
        {
            // Four wells melting at 78 and 79.5 °C and a flat no-template well, read from 70 to
            // 90 °C with a little noise.
            var tms = new[] { 78.0, 78.0, 79.5, 79.5, 0 };
            var temperature = tms.Select(_ => Enumerable.Range(0, 201).Select(i => 70 + i * 0.1).ToArray()).ToArray();
            var fluorescence = tms.Select((tm, w) => temperature[w]
                .Select((t, i) => (tm > 0 ? TestPlate.MeltCurve(t, tm, 0.5) : 1000) + 3 * Math.Sin(37.0 * i + w)).ToArray()).ToArray();

            var conditioner = new HRMGenotyperDataConditioner(fluorescence, temperature);
            Assert.Equal(0, conditioner.ConditionData());
            var found = conditioner.getTm();
            for (int w = 0; w < 4; w++)
                Assert.InRange(found[w], tms[w] - 0.3, tms[w] + 0.3);

            var analyzer = new HRMGenotyperMeltRegionAnalyzer(fluorescence, temperature, conditioner);
            var pre = analyzer.getPreMeltInterval();
            var post = analyzer.getPostMeltInterval();
            // Background is taken outside the melt of every melting well, as the conditioner bounds it.
            var meltStart = conditioner.getEPLeftMin().Take(4).Min();
            var meltEnd = conditioner.getEPRightBound().Take(4).Max();
            Assert.True(pre[0] < pre[1] && pre[1] < meltStart);
            Assert.True(meltEnd < post[0] && post[0] < post[1]);

            // The no-template well's thermometer failed from its first reading: that well keeps no
            // sample, and the others are conditioned as before.
            temperature[4][0] = 0;
            var failed = new HRMGenotyperDataConditioner(fluorescence, temperature);
            Assert.Equal(0, failed.ConditionData());
            Assert.Equal(found.Take(4), failed.getTm().Take(4));

            var wrongShape = new HRMGenotyperDataConditioner(fluorescence, temperature.Take(3).ToArray());
            Assert.Equal(-200, wrongShape.getErrorCode());
        }
    }
}
