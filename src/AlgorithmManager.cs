/*
 * Keeps a registry of named Ct analysis algorithms, each paired with a factory, and exposes
 * process-wide instances through two lazily built static properties. The first read of Analysis
 * creates the manager and registers three Ct entries. Callers then look up an entry by name and
 * get a fresh algorithm from its factory. RunAlgorithm likewise falls back to a
 * DefaultRunAlgorithm unless a replacement was assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Algorithms.Run;

namespace Qualero.LineGene.Algorithms
{
    public class AlgorithmManager : IAnalysisAlgorithmManagerEx
    {
        /// <summary>
        /// Registration order is preserved, so GetCtAlgorithmInfos returns entries in the order
        /// they were added.
        /// </summary>
        private List<AnalysisAlgorithmInfo> _algorithms;


        private static IAnalysisAlgorithmManager _algorithmManager = null;

        public static IAnalysisAlgorithmManager Analysis {
            get
            {
                // Assigning null through the setter makes the next read build and register a new
                // manager again.
                if (_algorithmManager == null)
                {
                    _algorithmManager = new AlgorithmManager();

                    // All three entries share one factory, so they differ only in their info flags
                    // and localized names; registering an existing name a second time would throw.
                    _algorithmManager.RegistryCtAlgorithm(new CtAnalysisAlgInfo(AlgorithmNames.Ct.Default) { CanEditBaseline = true, CanEditThreshold = true,
                        LocalizedName = I18nHelper.GetMessage("CtAlgorithm." + AlgorithmNames.Ct.Default)
                    }, GetDefaultCtAnalysisAlgorithm);

                    _algorithmManager.RegistryCtAlgorithm(new CtAnalysisAlgInfo(AlgorithmNames.Ct.MaxSecondDerivative)
                    {
                        LocalizedName = I18nHelper.GetMessage("CtAlgorithm." + AlgorithmNames.Ct.MaxSecondDerivative)
                    }, GetDefaultCtAnalysisAlgorithm);


                    _algorithmManager.RegistryCtAlgorithm(new CtAnalysisAlgInfo(AlgorithmNames.Ct.Linreg) { CanEditThreshold = true,
                        LocalizedName = I18nHelper.GetMessage("CtAlgorithm." + AlgorithmNames.Ct.Linreg)
                    }, GetDefaultCtAnalysisAlgorithm);
                }
                return _algorithmManager;
            }
            set
            {
               _algorithmManager = value;
            }
        }

        /// <summary>
        /// Ignores its argument and builds a new instance on every call.
        /// </summary>
        private static IAnalysisAlgorithm GetDefaultCtAnalysisAlgorithm(CtAnalysisAlgInfo algInfo)
        {
            return new CtAnalysisAlgorithm();
        }

        private static IRunAlgorithm _runAlgorithm = null;

        public static IRunAlgorithm RunAlgorithm {
            get {
                if (_runAlgorithm == null) _runAlgorithm = new DefaultRunAlgorithm();
                return _runAlgorithm;
            }
            set
            {
                _runAlgorithm = value;
            }
        }

        #region IAnalysisAlgorithmManagerEx methods.
        public static readonly string DefaultCtAlgorithmName = AlgorithmNames.Ct.Default;


        public AlgorithmManager()
        {
            _algorithms = new List<AnalysisAlgorithmInfo>();
        }

        public CtAnalysisAlgInfo[] GetCtAlgorithmInfos()
        {
            return _algorithms.Select(x => x.AlgInfo).ToArray();
        }

        public void RegistryCtAlgorithm(CtAnalysisAlgInfo algInfo, Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> algorithmProvider)
        {
            // Names are compared with ordinal, case-sensitive string equality.
            if (_algorithms.Any(x => x.AlgInfo.Name == algInfo.Name)) throw new Exception(string.Format("Ct Algorithm(name={0}) has been registered.", algInfo.Name));

            _algorithms.Add(new AnalysisAlgorithmInfo(algInfo, algorithmProvider));
        }
        #endregion

        #region IAnalysisAlgorithmManager methods.
        public IAnalysisAlgorithm GetAlgorithm(AnalysisReason reason)
        {
            return new AnalysisAlgorithmController(reason);
        }

        public IAnalysisAlgorithm GetCtAlgorithm(string algorithmName)
        {
            // The provider is invoked on each lookup rather than cached, so every call yields a
            // new algorithm object; an unknown name throws.
            var result = _algorithms.Where(x => x.AlgInfo.Name == algorithmName).FirstOrDefault();

            if (result != null) return result.AlgorithmProvider(result.AlgInfo);

            throw new Exception(string.Format("Not found ct algorithm(name={0}).", algorithmName));
        }
        #endregion

    }
}
