/*
 * Rebuilds analysis setting collections so that they match the assays or detectors actually used
 * on the plate, while keeping values that were already set. Each Prepare method first deep-clones
 * the incoming collection and clears it in place. It then walks the plate and, for every used
 * assay or detector, either reuses the matching entry from the clone or builds one with a Create
 * default factory. Because the collection is cleared rather than replaced, callers holding a
 * reference to it see the rebuilt contents. SuggestUsedImportedStdCurves only rewrites the
 * imported id on entries already in UsedAssays, which PrepeareUsedImportedStdCurves fills.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    public class AnalysisSettingHelper
    {
        /// <summary>
        /// Produces one setting per distinct assay, as matched by Find together with the experiment
        /// type. A well entry is appended to that setting each time the assay is met in a well's
        /// tasks. Wells that no longer carry an assay get no entry.
        /// </summary>
        public static void PrepareCtAssaySettings(CtAssayAnalysisSettingCollection ctAssaySettings, Experiment exper)
        {
            // The snapshot is taken before Clear so that old assay-level and per-well values can
            // still be looked up once the live collection is emptied.
            CtAssayAnalysisSettingCollection oldSettings = ctAssaySettings.DeepClone();
            ctAssaySettings.Clear();
            foreach (Well well in exper.Plate.Wells)
            {
                foreach (DetectorTask detTask in well.Tasks)
                {
                    foreach (Assay assay in detTask.Assays)
                    {
                        CtAssayAnalysisSetting oldSetting = oldSettings.Find(assay, exper.Properties.ExperimentType);
                        // Looks in the collection being rebuilt: the first well using an assay
                        // creates its setting, and later wells append to that same object.
                        CtAssayAnalysisSetting setting = ctAssaySettings.Find(assay, exper.Properties.ExperimentType);
                        if (setting == null)
                        {
                            if (oldSetting == null)
                            {
                                setting = CreateCtAssayAnalysisSetting(assay);
                                setting.WellSettings = new WellBaselineSettingCollection();
                            }
                            else
                            {
                                // The clone keeps the old assay-level values. Its well list is
                                // emptied because wells are re-added one by one below, so entries
                                // for wells that dropped the assay do not survive.
                                setting = oldSetting.DeepClone();
                                setting.WellSettings.Clear();
                            }
                            ctAssaySettings.Add(setting);
                        }

                        WellBaselineSetting wellSetting = null;
                        // Per-well entries are looked up in the snapshot by WellIndex, so a well
                        // keeps its previous baseline entry; only wells without one get the
                        // default.
                        if (oldSetting != null)
                            wellSetting = oldSetting.WellSettings.FirstOrDefault(x => x.WellIndex == well.WellIndex);
                        if (wellSetting == null)
                            wellSetting = CreateWellBaselineSetting(well.WellIndex);
                        setting.WellSettings.Add(wellSetting);
                    }
                }
            }
        }

        /// <summary>
        /// A newly seen assay starts with both baseline and threshold chosen automatically.
        /// </summary>
        private static CtAssayAnalysisSetting CreateCtAssayAnalysisSetting(Assay assay)
        {
            return new CtAssayAnalysisSetting(assay)
                       {
                           AutomaticBaseline = true,
                           AutomaticThreshold = true,
                       };
        }

        /// <summary>
        /// The default well entry defers to the assay-level setting through UseDetectorSetting and
        /// uses an automatic baseline.
        /// </summary>
        private static WellBaselineSetting CreateWellBaselineSetting(short wellIndex)
        {
            return new WellBaselineSetting
            {
                WellIndex = wellIndex,
                UseDetectorSetting = true,
                AutomaticBaseline = true,
            };
        }

        /// <summary>
        /// Prepare the <paramref name="exper"/>'s analysis's used imported std curves settings.
        /// </summary>
        public static void PrepeareUsedImportedStdCurves(Experiment exper)
        {
            // Nothing is rebuilt unless imported standard curves are in use, so UsedAssays then
            // keeps whatever it held before.
            if (!exper.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting)
                return;

            // Sorting by detector name and then channel fixes the order of the rebuilt list. For
            // example, A/ch1, B/ch0, A/ch0 become A/ch0, A/ch1, B/ch0.
            Assay[] usedAssays = exper.GetPlateUsedAssays().OrderBy(x => x.Detector.Name).ThenBy(x => x.ChannelIndex).ToArray();
            ImportedStdCurveUsedAssayCollection oldUsedAssays = exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays.DeepClone();

            exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays.Clear();
            foreach (Assay assay in usedAssays)
            {
                // A matching entry from the snapshot is reused so that its ImportedAssayId carries
                // over. An unmatched assay gets a new entry built from its detector name, channel
                // and name.
                ImportedStdCurveUsedAssay usedAssay = oldUsedAssays.Find(assay);
                if (usedAssay == null)
                    exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays.Add(new ImportedStdCurveUsedAssay
                        { DetectorName = assay.Detector.Name, ChannelIndex = assay.ChannelIndex, AssayName = assay.Name });
                else
                    exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays.Add(usedAssay);
            }
        }

        /// <summary>
        /// Suggestes the used imported std curves.
        /// </summary>
        public static void SuggestUsedImportedStdCurves(Experiment exper)
        {
            ImportedStdCurveAssayCollection importedAssaySettings = exper.Analysis.Setting.StdCurveSetting.ImportedSetting.ImportedAssays;
            foreach (ImportedStdCurveUsedAssay usedAssay in exper.Analysis.Setting.StdCurveSetting.ImportedSetting.UsedAssays)
            {
                // The id is reset first, so an entry with no dye match ends at -1 rather than
                // keeping a stale id.
                usedAssay.ImportedAssayId = -1;
                // First throws if no detector has this name or it has no assay on this channel.
                // Every UsedAssays entry must therefore name an assay present in exper.Detectors.
                Assay assay = exper.Detectors.First(x => x.Name == usedAssay.DetectorName).Assays.First(x => x.ChannelIndex == usedAssay.ChannelIndex);

                // The preferred match has the same detector name and dye. Failing that, any
                // imported assay with the same dye is used. Within each pass, the first match in
                // collection order wins.
                ImportedStdCurveAssay importedAssay = importedAssaySettings.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.DyeName == assay.DyeName);
                if (importedAssay != null)
                {
                    usedAssay.ImportedAssayId = importedAssay.AssayId;
                    continue;
                }

                importedAssay = importedAssaySettings.FirstOrDefault(x => x.DyeName == assay.DyeName);
                if (importedAssay != null)
                {
                    usedAssay.ImportedAssayId = importedAssay.AssayId;
                    continue;
                }
            }
        }

        /// <summary>
        /// Keeps one SNP setting per detector used on the plate, in the order GetUsedDetectors
        /// returns them. Each is the snapshot entry with the same detector name, or a default one.
        /// </summary>
        public static void PrepareSnpDetectorSettings(SnpDetectorAnalysisSettingCollection settings, Experiment exper)
        {
            SnpDetectorAnalysisSettingCollection oldSettings = settings.DeepClone();
            settings.Clear();

            IEnumerable<Detector> usedDetectors = exper.Plate.GetUsedDetectors();
            foreach (Detector detector in usedDetectors)
            {
                SnpDetectorAnalysisSetting oldSetting = oldSettings.FirstOrDefault(x => x.DetectorName == detector.Name);
                // The snapshot entry is added as it is, so all of its values carry over unchanged.
                SnpDetectorAnalysisSetting setting = oldSetting ?? CreateDefaultSnpDetectorAnalysisSetting(detector.Name);
                settings.Add(setting);
            }
        }

        /// <summary>
        /// Defaults to derivative data, no kept manual calls and the first cycle.
        /// </summary>
        public static SnpDetectorAnalysisSetting CreateDefaultSnpDetectorAnalysisSetting(string detectorName)
        {
            return new SnpDetectorAnalysisSetting
                       {
                           DetectorName = detectorName,
                           DataKind = SnpAnalysisDataKind.Derivative,
                           IsKeepManualCalls = false,
                           CycleIndex = 0, //下标从0开始
                       };
        }

        /// <summary>
        /// Melt analysis is off by default, with MinTm 50 and a peak width between 0.5 and 2.
        /// </summary>
        public static MeltAssayAnalysisSetting CreateDefaultMeltAssayAnalysisSetting(Assay assay)
        {
            return new MeltAssayAnalysisSetting(assay)
                       {
                           Used = false,
                           MinTm = 50,
                           MaxWidth = 2,
                           MinWidth = 0.5,
                       };
        }

        // 为实验分析设置准备溶解曲线分析设置的数据
        public static void PrepareMeltDetectorSettings(MeltAssayAnalysisSettingCollection meltAssaySettings, Experiment exper)
        {
            MeltAssayAnalysisSettingCollection old = meltAssaySettings.DeepClone();
            meltAssaySettings.Clear();

            Assay[] usedAssays = exper.Plate.GetUsedAssays();
            foreach (Assay assay in usedAssays)
            {
                MeltAssayAnalysisSetting oldSetting = 
                    old.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
                // The setting is always built fresh from the assay. From a snapshot entry matched
                // by detector name and channel, only Used, MinTm, MaxWidth and MinWidth carry
                // over.
                MeltAssayAnalysisSetting setting = CreateDefaultMeltAssayAnalysisSetting(assay);
                if (oldSetting != null)
                {
                    setting.Used = oldSetting.Used;
                    setting.MinTm = oldSetting.MinTm;
                    setting.MaxWidth = oldSetting.MaxWidth;
                    setting.MinWidth = oldSetting.MinWidth;
                }
                meltAssaySettings.Add(setting);
            }
        }

        /// <summary>
        /// HRM is on by default, with a fixed pre-melt window of 75.8–76.3 and a post-melt window
        /// of 85.112–85.831.
        /// </summary>
        public static HRMAssayAnalysisSetting CreateDefaultHRMAssayAnalysisSetting(Assay assay)
        {
            return new HRMAssayAnalysisSetting(assay)
                       {
                           Used = true,
                           // 具体参数值见TFS Bug #2528 [1.2.0.4][Suggestion] The default HRM analysis settings should be set as attachment.
                           PreMeltStart = 75.8,
                           PreMeltStop = 76.3,
                           PostMeltStart = 85.112,
                           PostMeltStop = 85.831,
                       };
        }

        //为实验分析设置准备熔解曲线分析设置的数据
        public static void PrepareHrmDetectorSettings(HRMAssayAnalysisSettingCollection settings, Experiment exper)
        {
            HRMAssayAnalysisSettingCollection old = settings.DeepClone();
            settings.Clear();
            
            
            Assay[] usedAssays = exper.Plate.GetUsedAssays();
            foreach (Assay assay in usedAssays)
            {
                HRMAssayAnalysisSetting oldSetting = 
                    old.FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
                // As in the melt case, only Used and the four window bounds are taken from the
                // matching snapshot entry; everything else comes from the fresh default.
                HRMAssayAnalysisSetting setting = CreateDefaultHRMAssayAnalysisSetting(assay);
                if (oldSetting != null)
                {
                    setting.Used = oldSetting.Used;
                    setting.PreMeltStart = oldSetting.PreMeltStart;
                    setting.PreMeltStop = oldSetting.PreMeltStop;
                    setting.PostMeltStart = oldSetting.PostMeltStart;
                    setting.PostMeltStop = oldSetting.PostMeltStop;
                }
                settings.Add(setting);
            }
        }
    }
}
