/*
 * Converts each well's Ct to a concentration by the standard curve, 10^((Ct − Intercept)/Slop), or
 * 0 when Slop ≥ 0. It needs two valid standards, and wells with Ct ≤ 1 keep their value.
 */
using System;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms.Commons{

	public class ConcentrationCalcAlg {
		public void Calculate(ICtAnalyzedTarget target) {
			StandardCurveResult r = target.StdCurveResult;

			if(r.NumberOfValidStandard  < 2) {
				return;
			}

			double log=0;
			
			foreach (AnalyzedWell w in target.Wells) {
				if (w.Ct <=1) {
					continue;
				}
				
				log =(w.Ct - r.Intercept)/ r.Slop;
//      随着循环次数增加，VIC和NED的荧光值是下降的，引起样品浓度为infinity
				if(r.Slop >= 0) {
					w.Concentration = 0;
				}else{
					w.Concentration = Math.Exp( Math.Log(10) * log);
				}
			}
		}
	}
}
