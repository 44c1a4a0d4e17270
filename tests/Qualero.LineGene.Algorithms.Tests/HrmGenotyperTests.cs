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
            // Four wells melting at 78 and 82 °C, read from 70 to 90 °C with a little noise.
            var tms = new[] { 78.0, 78.0, 82.0, 82.0 };
            var temperature = tms.Select(_ => Enumerable.Range(0, 201).Select(i => 70 + i * 0.1).ToArray()).ToArray();
            var fluorescence = tms.Select((tm, w) => temperature[w]
                .Select((t, i) => TestPlate.MeltCurve(t, tm, 0.5) + 3 * Math.Sin(37.0 * i + w)).ToArray()).ToArray();

            var conditioner = new HRMGenotyperDataConditioner(fluorescence, temperature);
            Assert.Equal(0, conditioner.ConditionData());
            var found = conditioner.getTm();
            for (int w = 0; w < tms.Length; w++)
                Assert.InRange(found[w], tms[w] - 0.3, tms[w] + 0.3);

            var analyzer = new HRMGenotyperMeltRegionAnalyzer(fluorescence, temperature, conditioner);
            var pre = analyzer.getPreMeltInterval();
            var post = analyzer.getPostMeltInterval();
            Assert.True(pre[0] < pre[1] && pre[1] < 76);
            Assert.True(84 < post[0] && post[0] < post[1]);

            var wrongShape = new HRMGenotyperDataConditioner(fluorescence, temperature.Take(3).ToArray());
            Assert.Equal(-200, wrongShape.getErrorCode());
        }
    }
}
