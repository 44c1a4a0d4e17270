/*
 * Expands a PCR run program into a flat list of units and estimates the run's length. Extend walks
 * the stages in order. PCR and preincubation stages yield one unit per step per cycle, melting
 * stages yield one unit per step or one per increment for stepwise dissociation, and an infinite
 * stage yields one unbounded hold. Each unit starts at the previous unit's target, and
 * CalcUnitTempAndRampTime sets its target, capped ramp rate and ramp time. GetTotalRunSeconds sums
 * hold, ramp, overshoot and scan time over such a list.
 */
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace Qualero.LineGene.Algorithms
{
    public static class RunUnitExtender
    {
        /// <summary>
        /// Run-time defaults: ramp caps for standard and fast mode, the temperature before the
        /// first unit, scan seconds per channel, and overshoot seconds. They are static, so a
        /// change affects every later call.
        /// </summary>
        public struct Default
        {
            public static double MaxStandRampRate = 2.5;
            public static double MaxRampRate = 3.5;
            public static byte StartTemp = 25;
            public static double OneChannelScanSeconds = 5.5;
            public static byte OverTempSeconds = 11;
        }

        /// <summary>
        /// Units flagged infinite add nothing. Every other unit adds its hold and ramp time, an
        /// overshoot allowance for non-melting units, and any scan time the hold does not cover.
        /// The total is truncated to whole seconds.
        /// </summary>
        public static int GetTotalRunSeconds(
            IList<RunUnitInfo> units,
            int samplingChannelCount,
            bool IsTube = true, bool IsNoOvershoot = false)
        {
            double totalSeconds = 0;

            foreach (var unit in units)
            {
                if (unit.IsInfinite)
                {
                    continue;
                }

                // 梯度 + 保温
                totalSeconds += unit.HoldingSeconds + unit.RampSeconds;

                // 过冲时间
                double overTempSeconds = 0;
                if (!unit.IsMelting)
                {
                    // Tubes get the full 11 s overshoot. Otherwise, unless overshoot is switched
                    // off, they get half, which integer division makes 5 s. Melting units get
                    // none.
                    if (IsTube)
                        overTempSeconds = Default.OverTempSeconds;
                    else if (!IsNoOvershoot)
                        overTempSeconds = Default.OverTempSeconds / 2;
                }
                totalSeconds += overTempSeconds;

                // 荧光扫描时间 
                if (unit.IsScan)
                {
                    // Scan time is counted only beyond what the hold plus the overshoot added above
                    // already covers. Example: 4 channels take 22 s, and a 10 s hold plus 11 covers
                    // 21, so 1 s is added.
                    double scanTotalSeconds = Default.OneChannelScanSeconds * samplingChannelCount;
                    if (unit.HoldingSeconds + overTempSeconds < scanTotalSeconds)
                        totalSeconds += scanTotalSeconds - (unit.HoldingSeconds + overTempSeconds);
                }
            }

            return (int)totalSeconds;
        }

        /// <summary>
        /// A rate of 0 becomes 3.5 in either mode. Otherwise fast mode caps at 3.5 and standard
        /// mode at 2.5; for example, 3.0 stays 3.0 when fast and becomes 2.5 when not.
        /// </summary>
        private static double GetRealTempRampRate(double rampRate, bool IsFast)
        {
            if (rampRate == 0)
                rampRate = Default.MaxRampRate;
            else if (IsFast)
            {
                if (rampRate > Default.MaxRampRate)
                    rampRate = Default.MaxRampRate;
            }
            else if (rampRate > Default.MaxStandRampRate && !IsFast)
                rampRate = Default.MaxStandRampRate;

            return rampRate;
        }

        public static IList<RunUnitInfo> Extend(RunProgram program, bool IsFast = false)
        {
            IList<RunUnitInfo> units = new List<RunUnitInfo>();

            // Key: unitInfo.Stage:unitinfo.Step
            Dictionary<int, double> steps = new Dictionary<int, double>();

            // The first unit ramps from a starting unit whose target is the default start
            // temperature.
            RunUnitInfo lastUnitInfo = new RunUnitInfo { TargetTemp = Default.StartTemp };
            for (short s = 0; s < program.Stages.Count; s++)
            {
                var stage = program.Stages[s];
                if (stage.StageType == RunStageType.Pcr || stage.StageType == RunStageType.Preincubation)
                {
                    for (short c = 0; c < stage.CycleCount; c++)
                    {
                        for (short p = 0; p < stage.Steps.Count; p++)
                        {
                            var step = stage.Steps[p];

                            RunUnitInfo unitInfo = new RunUnitInfo { Stage = s, Cycle = c, Step = p, StartTemp = lastUnitInfo.TargetTemp, HoldingSeconds = step.HoldingSeconds, IsScan = step.IsScan };
                            // The key is stage × 256 + step; for example, stage 2, step 1 gives
                            // 513. The dictionary keeps the target last used for that step, so the
                            // next cycle's extension continues from it.
                            int key = (unitInfo.Stage << 8) + unitInfo.Step;
                            // Extension needs the extension target, the start cycle and the
                            // increment all set. Otherwise the step keeps its fixed target.
                            bool hasExtion = step.ExtionTargetTemp.HasValue && step.ExtionBeginCycle.HasValue && step.StepTemp.HasValue;
                            CalcUnitTempAndRampTime(unitInfo, step, (steps.ContainsKey(key) ? steps[key] : 0), hasExtion, IsFast);

                            steps[key] = unitInfo.TargetTemp;
                            units.Add(unitInfo);
                            lastUnitInfo = unitInfo;
                        }
                    }
                }
                else if (stage.StageType == RunStageType.Melting)
                {

                    for (short p = 0; p < stage.Steps.Count; p++)
                    {
                        var step = stage.Steps[p];

                        RunUnitInfo unitInfo = new RunUnitInfo { Stage = s, Cycle = 0, Step = p, StartTemp = lastUnitInfo.TargetTemp, HoldingSeconds = step.HoldingSeconds, IsScan = step.IsScan };
                        int key = (unitInfo.Stage << 8) + unitInfo.Step;

                        if (step.IsDissociation && !step.IsContinueScan)
                        {
                            double preTemp = lastUnitInfo == null ? Default.StartTemp : lastUnitInfo.TargetTemp;

                            // The span is split into StepTemp increments, with one unit per
                            // reading including the starting one, and a leftover above 0.01 adds
                            // one more. For example, 65 to 95 by 0.7 gives 30 / 0.7 + 1 ≈ 43.86,
                            // so 43 units plus one for the 0.6 left: 44 in all, ending at 94.4 and
                            // then 95.
                            double diff = Math.Abs(step.TargetTemp - preTemp) / step.StepTemp.Value + 1;
                            int unitCount = (int)diff;
                            if (step.StepTemp.Value * (diff - unitCount) > 0.01)
                            {
                                unitCount++;
                            }

                            var newStep = step.DeepClone();
                            newStep.TargetTemp = preTemp;

                            double tempTarget = preTemp;
                            for (short c = 0; c < unitCount; c++)
                            {
                                // Each increment is a copy of the previous unit with the stage's
                                // per-step hold. IsMelting makes CalcUnitTempAndRampTime add 5 s
                                // to its ramp.
                                unitInfo = unitInfo.DeepClone();
                                unitInfo.HoldingSeconds = stage.StepHoldingSeconds;
                                unitInfo.StartTemp = tempTarget;
                                unitInfo.Cycle = c;
                                unitInfo.IsMelting = true;

                                if (step.TargetTemp > preTemp)
                                {
                                    // The first unit reads at the starting temperature; each later
                                    // one moves the target one increment toward step.TargetTemp,
                                    // clamped so it never overshoots.
                                    if (c > 0)
                                        newStep.TargetTemp += step.StepTemp.Value;
                                    if (newStep.TargetTemp > step.TargetTemp)
                                        newStep.TargetTemp = step.TargetTemp;
                                }
                                else
                                {
                                    if (c > 0)
                                        newStep.TargetTemp -= step.StepTemp.Value;
                                    if (newStep.TargetTemp < step.TargetTemp)
                                        newStep.TargetTemp = step.TargetTemp;
                                }

                                // IsFast is not passed, so these units use the standard cap. The
                                // first unit targets its own start temperature and ramps 0
                                // degrees.
                                CalcUnitTempAndRampTime(unitInfo, newStep, tempTarget, false);

                                units.Add(unitInfo);
                                tempTarget = newStep.TargetTemp;
                            }
                        }
                        else
                        {
                            // A melt step that is not stepwise, or that scans continuously,
                            // becomes a single unit with no extension.
                            CalcUnitTempAndRampTime(unitInfo, step, (steps.ContainsKey(key) ? steps[key] : 0), false);
                            units.Add(unitInfo);
                        }

                        // After a stepwise expansion unitInfo is the last increment, so the next
                        // step starts from its target.
                        steps[key] = unitInfo.TargetTemp;
                        lastUnitInfo = unitInfo;
                    }
                }
                else if (stage.StageType == RunStageType.Infinite)
                {
                    // HRM 无限时间段
                    var step = stage.Steps[0];

                    RunUnitInfo unitInfo = new RunUnitInfo
                    {
                        Stage = s,
                        Cycle = 0,
                        Step = 0,
                        StartTemp = lastUnitInfo.TargetTemp,
                        HoldingSeconds = int.MaxValue, //无限保温
                        IsScan = false,
                        IsInfinite = true,
                    };

                    // Only the first step is used. The unit is added without updating lastUnitInfo
                    // or the dictionary, and GetTotalRunSeconds skips it.
                    CalcUnitTempAndRampTime(unitInfo, step, 0, false);

                    units.Add(unitInfo);
                }
            }

            return units;
        }


        /// <summary>
        /// With extension, cycles after ExtionBeginCycle move the target from step.TargetTemp by
        /// StepTemp per cycle and clamp it at ExtionTargetTemp. Other cycles reuse the last
        /// recorded temperature, or the step target when none is recorded. For example, target 60,
        /// begin 5, increment −0.5 and extension 55 give 60 for cycles 0–5, 59.5 at cycle 6 and 55
        /// at cycle 15, then 55 from the record.
        /// </summary>
        private static void CalcUnitTempAndRampTime(RunUnitInfo unitInfo, RunStep step, double lastTemp, bool hasExtion, bool IsFast = false)
        {
            double targetTemp = step.TargetTemp;
            if (hasExtion)
            {
                if (unitInfo.Cycle > step.ExtionBeginCycle && lastTemp != step.ExtionTargetTemp.Value)
                {
                    targetTemp = step.TargetTemp + (unitInfo.Cycle - step.ExtionBeginCycle.Value) * step.StepTemp.Value;
                    // The clamp direction depends on whether the extension target lies above or
                    // below the last recorded temperature.
                    if (step.ExtionTargetTemp.Value > lastTemp)
                    {
                        if (targetTemp > step.ExtionTargetTemp.Value)
                            targetTemp = step.ExtionTargetTemp.Value;
                    }
                    else
                    {
                        if (targetTemp < step.ExtionTargetTemp.Value)
                            targetTemp = step.ExtionTargetTemp.Value;
                    }
                }
                else if (lastTemp > 0)
                {
                    targetTemp = lastTemp;
                }
            }

            unitInfo.TargetTemp = targetTemp;

            unitInfo.RampRate = GetRealTempRampRate(step.RampRate, IsFast);

            // Ramp time is the temperature change divided by the capped rate. Melt units get 5 s
            // more, and their rate is recomputed from that time; for example, 0.5 degrees at 3.5
            // takes about 0.14 s, becomes 5.14 s, and the rate drops to about 0.097.
            double offset = Math.Abs(unitInfo.StartTemp - targetTemp);
            unitInfo.RampSeconds = offset / unitInfo.RampRate;

            if (unitInfo.IsMelting)
            {
                unitInfo.RampSeconds += 5;
                unitInfo.RampRate = offset / unitInfo.RampSeconds;
            }
        }
    }

    /// <summary>
    /// One expanded unit: its stage, cycle and step, its temperatures, hold and ramp timing, and
    /// flags for scanning, melting and an unbounded hold.
    /// </summary>
    public class RunUnitInfo
    {
        public int Stage { get; set; }

        public int Step { get; set; }

        public int Cycle { get; set; }

        public bool IsScan { get; set; }

        public double StartTemp { get; set; }

        public double TargetTemp { get; set; }

        public int HoldingSeconds { get; set; }

        public double RampRate { get; set; }

        public double RampSeconds { get; set; }

        public bool IsMelting { get; set; }

        /// <summary>
        /// 是否持续保温
        /// </summary>
        public bool IsInfinite { get; set; }


        public RunUnitInfo DeepClone()
        {
            // Every property is a value type, so the memberwise copy is independent of the source.
            return (RunUnitInfo)this.MemberwiseClone();
        }

        public override string ToString()
        {
            // Builds one line of name=value pairs, with rate and seconds shown to at most two
            // decimals.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Stage={0},", Stage);
            sb.AppendFormat("Step={0},", Step);
            sb.AppendFormat("Cycle={0},", Cycle);
            sb.AppendFormat("IsScan={0},", IsScan);
            sb.AppendFormat("StartTemp={0},", StartTemp);
            sb.AppendFormat("TargetTemp={0},", TargetTemp);
            sb.AppendFormat("RampRate={0:0.##},", RampRate);
            sb.AppendFormat("HoldingSeconds={0:0.##},", HoldingSeconds);
            sb.AppendFormat("RampSeconds={0:0.##},", RampSeconds);
            sb.AppendFormat("IsMelting={0},", IsMelting);
            sb.AppendFormat("IsInfinite={0}", IsInfinite);
            return sb.ToString();
        }
    }
}
