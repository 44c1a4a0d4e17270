/*
 * Runs Ct-based quality-control rules over an experiment's quantification results. Execute applies
 * each rule in the setting. ExecuteRule runs one rule against each used assay. ProcessRule maps
 * the four supported rule ids to a task type and a comparison direction, and ProcessCtRule
 * collects the indexes of wells whose Ct breaks the rule's value. ExecuteRule stores the
 * experiment in fields that ProcessCtRule reads, so the private methods depend on it being called
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.QC
{
    public class QcAlg
    {
        /// <summary>
        /// 执行所有质控规则
        /// </summary>
        /// <param name="exper"></param>
        /// <param name="qcSetting"></param>
        /// <returns></returns>
        public List<QcRuleResult> Execute(Experiment exper, QcSetting qcSetting)
        {
            List<QcRuleResult> qcResults = new List<QcRuleResult>();

            // Without a quantification result, the result is an empty list.
            if (exper.HasQuanResult())
            {
                foreach (QcRule rule in qcSetting.Rules)
                {
                    List<QcRuleResult> res = ExecuteRule(exper, qcSetting, rule);
                    // A null result means the rule is disabled.
                    if (res != null)
                        qcResults.AddRange(res);
                }
            }
            return qcResults;
        }

        /// <summary>
        /// 执行单个质控规则
        /// </summary>
        /// <param name="exper"></param>
        /// <param name="qcSetting"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        public List<QcRuleResult> ExecuteRule(Experiment exper, QcSetting qcSetting, QcRule rule)
        {
            if (!rule.IsUsed)
                return null;

            // Shared state read by ProcessCtRule; each call overwrites it.
            this._exper = exper;
            this._qcSetting = qcSetting;

            List<QcRuleResult> qcResults = new List<QcRuleResult>();

            if (exper.HasQuanResult())
            {
                //按靶标种类，对每个靶标运行质控结果
                Assay[] assays = exper.GetPlateUsedAssays(); //获取已使用的靶标
                foreach (Assay assay in assays)
                {
                    QcRuleResult r = ProcessRule(rule, assay);
                    // Assays with no offending wells add no result.
                    if (r != null && r.Wells.Count > 0)
                    {
                        qcResults.Add(r);
                    }
                }
            }
            return qcResults;
        }

        #region 私有方法

        /// <summary>
        /// 执行规则UNK no amp,STD no amp,NC amp,PC no amp
        /// </summary>
        /// <returns></returns>
        private QcRuleResult ProcessRule(QcRule rule, Assay assay)
        {
            // Only these four rule ids are evaluated; any other id returns null.
            if (rule.RuleId == KnownQcRules.NcAmp ||
                rule.RuleId == KnownQcRules.PcNoAmp ||
                rule.RuleId == KnownQcRules.UnkNoAmp ||
                rule.RuleId == KnownQcRules.StdNoAmp)
            {
                // Only the NC rule flags wells whose Ct is below the value, meaning an amplified
                // negative control. The other three flag wells whose Ct is above it, meaning no
                // amplification.
                bool isLessThan = true;
                AssayTaskType taskType = AssayTaskType.Unknown;
                if (rule.RuleId == KnownQcRules.NcAmp)
                {
                    isLessThan = true;
                    taskType = AssayTaskType.NC;
                }
                else if (rule.RuleId == KnownQcRules.PcNoAmp)
                {
                    isLessThan = false;
                    taskType = AssayTaskType.PC;
                }
                else if (rule.RuleId == KnownQcRules.UnkNoAmp)
                {
                    isLessThan = false;
                    taskType = AssayTaskType.Unknown;
                }
                else if (rule.RuleId == KnownQcRules.StdNoAmp)
                {
                    isLessThan = false;
                    taskType = AssayTaskType.Standard;
                }

                List<int> wellIndexs = ProcessCtRule(assay, taskType, isLessThan, rule.Value);
                if (wellIndexs.Count > 0)
                    return new QcRuleResult { RuleId = rule.RuleId, Assay = assay, Wells = wellIndexs };
                else
                    return null;
            }
            return null;
        }

        private List<int> ProcessCtRule(Assay assay, AssayTaskType taskType, bool isLessThan, double ctValue)
        {
            List<int> wellIndexs = new List<int>();
            foreach (CtWcResult wcResult in _exper.Analysis.Result.WcResults)
            {
                // The first task on the well for this channel is used; wells with no such task are
                // skipped.
                AssayTask task = _exper.Plate.Wells[wcResult.WellIndex].FindAssayTasks(x => x.ChannelIndex == wcResult.ChannelIndex).FirstOrDefault();
                if (task == null) continue;
                if (task.TaskType != taskType) continue;
                if (task.Assay != assay) continue;

                double ct = wcResult.Ct;
                // A Ct of 1 or less counts as no amplification. With a value of 35, a Ct of 0
                // becomes MaxValue, so a PC or unknown well is flagged and an NC well is not.
                if (ct <= 1) ct = double.MaxValue;

                if (isLessThan)
                {
                    if (ct < ctValue)
                        wellIndexs.Add(wcResult.WellIndex);
                }
                else
                {
                    if (ct > ctValue)
                        wellIndexs.Add(wcResult.WellIndex);
                }
            }

            return wellIndexs;
        }

        
        #endregion

        private Experiment _exper;
        private QcSetting _qcSetting;
    }
}
