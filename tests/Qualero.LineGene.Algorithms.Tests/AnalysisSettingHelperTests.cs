/*
 * Checks that preparing the Ct assay settings against a plate keeps a well's own baseline and the
 * manual threshold, drops settings for assays no well uses and for wells past the plate, and adds
 * defaults for wells without one.
 */
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Xunit;

namespace Qualero.LineGene.Algorithms.Tests
{
    public class AnalysisSettingHelperTests
    {
        [Fact]
        public void CtSettingsKeepWellBaselinesAndDropAssaysOffThePlate()
        {
            var plate = new TestPlate(2);
            var onPlate = plate.AddDetector("GeneA", "FAM");
            // GeneB gets no task in either well, so its setting is the one expected to be dropped.
            var offPlate = plate.AddDetector("GeneB", "VIC");
            plate.SetTask(0, onPlate, AssayTaskType.Unknown);
            plate.SetTask(1, onPlate, AssayTaskType.Unknown);

            var old = new CtAssayAnalysisSetting(onPlate) { AutomaticThreshold = false, Threshold = 500 };
            old.WellSettings.Add(new WellBaselineSetting { WellIndex = 0, BaselineStart = 3, BaselineEnd = 10 });
            // Well 5 lies past the plate's two wells, so this entry is expected to go.
            old.WellSettings.Add(new WellBaselineSetting { WellIndex = 5, BaselineStart = 4, BaselineEnd = 9 });
            var settings = new CtAssayAnalysisSettingCollection { old, new CtAssayAnalysisSetting(offPlate) };

            AnalysisSettingHelper.PrepareCtAssaySettings(settings, plate.Experiment);

            var setting = Assert.Single(settings);
            Assert.Equal("GeneA", setting.DetectorName);
            Assert.Equal(500, setting.Threshold);
            // Well 1 had no setting before and is expected to get one with an automatic baseline.
            Assert.Equal(new short[] { 0, 1 }, setting.WellSettings.Select(x => x.WellIndex));
            Assert.Equal(10, setting.WellSettings.Find(0).BaselineEnd);
            Assert.True(setting.WellSettings.Find(1).AutomaticBaseline);
            // The earlier collection's own objects stay as they were.
            Assert.Equal(2, old.WellSettings.Count);
        }
    }
}
