using Qualero.LineGene.Algorithms.Commons;
using System;
using System.Text;

namespace Qualero.LineGene.Algorithms.HRM
{
    /**
     * Data Conditioner for HRM Analysis. 
     * 
     * This class use various Signal Processing/Digital Signal Processing methods to 
     * clean the raw data of noises, baseline drift. It will also obtain envelope of 
     * the signals, smooth the envelope, and create an equal-spaced temperature/data
     * array for HRM clustering analysis.
     * 
     * If the fluorescence data or temperature data is incorrect, it will return error.
     */
	public class HRMGenotyperDataConditioner
	{
		/// <summary>
		/// raw fluorescence
		/// </summary>
		private float[][] rawFluorescence;

		/// <summary>
		/// raw temperature
		/// </summary>
		private float[][] rawTemperature;

		/// <summary>
		/// smoothed fluorescence
		/// </summary>
		private float[][] conditionedFluorescence;

        /// <summary>
        /// smoothed temperature
        /// </summary>
		private float[][] conditionedTemperature;
        /// <summary>
        /// differential melt curves
        /// </summary>
		private float[][] differentialMeltCurves;

        /// <summary>
        /// equally spaced temperature
        /// </summary>
		private float[] eTemperature;
        /// <summary>
        /// equally spaced fluorescence
        /// </summary>
		private float[] eFluorescence;

        /// <summary>
        /// equally spaced gradient
        /// </summary>
		private float[] eGradient;

		private float nTCThreshold;
		private float secondaryPeakDetectThreshold;
		private float peakRightEdgeLevel;

        /// <summary>
        /// melt curve of TM
        /// </summary>
		private float[] eTm;
        /// <summary>
        /// melt curve of peak height
        /// </summary>
		private float[] ePPeakHeight;
        /// <summary>
        /// melt curve of FWHM
        /// </summary>
		private float[] ePFWHM;
        /// <summary>
        /// melt curve of FWHM fall
        /// </summary>
		private float[] ePFWHMFall;
        /// <summary>
        /// melt curve of left shoulder temperature
        /// </summary>
		private float[] ePLeftShoulderT;
        /// <summary>
        /// melt curve of right shoulder temperature
        /// </summary>
		private float[] ePRightShoulderT;
        /// <summary>
        /// melt curve of left min
        /// </summary>
		private float[] ePLeftMin;
        /// <summary>
        /// melt curve of right min
        /// </summary>
		private float[] ePRightMin;
        /// <summary>
        /// melt curve of right bound
        /// </summary>
		private float[] ePRightBound;
        /// <summary>
        /// melt curve of side TM
        /// </summary>
		private float[] eSTm;
        /// <summary>
        /// melt curve of side peak height
        /// </summary>
		private float[] eSPeakHeight;
        /// <summary>
        /// melt curve of side left min
        /// </summary>
		private float[] eSLeftMin;
        /// <summary>
        /// melt curve of side right min
        /// </summary>
		private float[] eSRightMin;
        /// <summary>
        /// melt curve of total TM
        /// </summary>
		private float[] eTTm;
        /// <summary>
        /// melt curve of total peak height
        /// </summary>
		private float[] eTPeakHeight;
        /// <summary>
        /// melt curve of total left min
        /// </summary>
		private float[] eTLeftMin;
        /// <summary>
        /// melt curve of total right min
        /// </summary>
		private float[] eTRightMin;

		private int[][] dataPlateMask;
		private float defaultXLow;
		private float defaultXHigh;

        /// <summary>
        /// estimated temperature step
        /// </summary>
		private float dT;

        /// <summary>
        /// default is 0
        /// </summary>
		private int errorCode;
		private int[] sampleLenghts;
		private int[] errorVector;

        /// <summary>
        /// spectral noise sigma
        /// </summary>
		private float sSigma;
        /// <summary>
        /// spectral noise threshold, default 300
        /// </summary>
		private int spectralNoiseThreshold;
		private bool bNoisyWell;
		private float emptyWellRatio;
        /// <summary>
        /// number of samples and wells
        /// </summary>
		private int nWells;
		private int nSamples;

		private int sampleLengthSup;

		private int[] iEnvelope;
		private float[] tEnvelope;
		private float[] fEnvelope;
		private float[] aEnvelope;
		private float[] eT;
		private float[] eF;

		private int overSamplingFactor;

		private int nNeighbors;
		private int nWindowLength;
		private int nOutputLength;
		private float tempInf;
		private float tempSup;

		private float[] gKernel;
		private float[] dKernel;

		private float gaussianSigma;
		private int gaussianKernelLength;

		private float primerTm;
		private float transitionRegionFactor = 3.5f;
		static public int getNNeighborsEnvelopeSmoothing()
		{
			return 2;
		}

		private float fWHMModifier = 1.0f;

		private bool bDebug;
		private bool runMode1;
		private bool runMode2;
		private string strDirectory;
		private string strFileName;
		private string strAFileName;
		private CommonCaculator _curculator;
		private int writeCount;
		private bool bCatch;

		/// <summary>
		/// Takes one row of fluorescence and one row of temperature per well, both indexed
		/// [well][sample]; the row length of well 0 sets nSamples for every well. Any input check
		/// that fails sets errorCode to -200 and returns early, which leaves the conditioned arrays
		/// unallocated, so callers must check getErrorCode() before calling ConditionData().
		/// </summary>
		public HRMGenotyperDataConditioner(double[][] rawFluorescence, double[][] rawTemperature)
		{
            _curculator = new CommonCaculator();
			nWells = rawFluorescence.Length;
			// Throws on an empty outer array before the nWells > 0 check below can report -200.
			nSamples = rawFluorescence[0].Length;

		    this.rawFluorescence = _curculator.Zeros2(nWells, nSamples);
			this.rawTemperature = _curculator.Zeros2(nWells, nSamples);
			this.sampleLenghts = new int[nWells];
			this.errorVector = new int[nWells];
			this.eTm = _curculator.Zeros1(nWells);
			this.ePPeakHeight = _curculator.Zeros1(nWells);
			this.ePFWHM = _curculator.Zeros1(nWells);
			this.ePFWHMFall = _curculator.Zeros1(nWells);
			this.ePLeftShoulderT = _curculator.Zeros1(nWells);
			this.ePRightShoulderT = _curculator.Zeros1(nWells);
			this.ePLeftMin = _curculator.Zeros1(nWells);
			this.ePRightMin = _curculator.Zeros1(nWells);
			this.ePRightBound = _curculator.Zeros1(nWells);
			this.eSTm = _curculator.Zeros1(nWells);
			this.eSPeakHeight = _curculator.Zeros1(nWells);
			this.eSLeftMin = _curculator.Zeros1(nWells);
			this.eSRightMin = _curculator.Zeros1(nWells);
			this.eTTm = _curculator.Zeros1(nWells);
			this.eTPeakHeight = _curculator.Zeros1(nWells);
			this.eTLeftMin = _curculator.Zeros1(nWells);
			this.eTRightMin = _curculator.Zeros1(nWells);
			this.dataPlateMask = null;
			// These start outside any real temperature so that the first well always replaces
			// them. After RemoveZeroTemperatureSamples they hold the common range of all wells.
			this.tempInf = -200.0f;
			this.tempSup = 200.0f;
			this.sampleLengthSup = 0;
			this.sSigma = 0.0f;
			// Compared against the integer part of sSigma in QualifySpectralData; a value above it
			// marks the well as noisy.
			this.spectralNoiseThreshold = 300;
			this.emptyWellRatio = 20.0f;
			this.nTCThreshold = 60.0f;
			this.secondaryPeakDetectThreshold = 0.5f;
			// A level in dB, turned into an amplitude ratio in CalculateTms; -40 dB gives a ratio
			// of 0.01.
			this.peakRightEdgeLevel = -40.0f;

            Console.WriteLine(new StringBuilder().Append("Input wells:").Append(nWells).Append("\tsamples:").Append(nSamples));
			
            //nWells must > 0
			if (!(nWells > 0))
			{
				errorCode = -200;
                Console.WriteLine(new StringBuilder().Append("HRMGenotyper.nwells=").Append(nWells).Append(" error code=").Append(errorCode));
				return;
			}
            //rawTemperature array must be the same dimension as data array
			if (!(rawTemperature.Length == nWells))
			{
				errorCode = -200;
                Console.WriteLine(new StringBuilder().Append("HRMGenotyper.nwells=").Append(nWells).Append(" temp array rows=").Append(rawTemperature.Length).Append(" error code=").Append(errorCode));
				return;
			}
            //rawTemperature array must be the same dimension as data array
			if (!(rawTemperature[0].Length == nSamples))
			{
				errorCode = -200;
                Console.WriteLine(new StringBuilder().Append("HRMGenotyper.fluorescence samples=").Append(nSamples).Append(" temp array columns=").Append(rawTemperature[0].Length).Append(" error code=").Append(errorCode));
				return;
			}

            //Remove bad temperature samples, which are expressed as 0 in the temperature array.
            //All samples of a well from its first 0 temperature on are dismissed.
			var b = false;
			// Must run before RemoveNegativeStepSamples, which reads the float copies and
			// nOutputLength that this call fills.
			b = RemoveZeroTemperatureSamples(rawFluorescence, rawTemperature);
			if (b)
			{
				return;
			}
            //Remove samples where the temperature steps backwards
            RemoveNegativeStepSamples();
			writeCount = 0;
			// Must follow the step removal, because backward steps would add false deltas to the
			// histogram.
			dT = EstimateDT();
			// Short runs of 500 samples or fewer are put on a grid twice as dense, so 300 good
			// samples give 600 output points.
			if (!(nSamples > 500))
			{
				overSamplingFactor = 2;
			}
			else
			{
				overSamplingFactor = 1;
			}
			// Overwrites the nOutputLength that RemoveZeroTemperatureSamples set to
			// sampleLengthSup. EqualSpacingData and the per-well copies in ConditionData depend on
			// this value.
			nOutputLength = nSamples * overSamplingFactor;
			conditionedFluorescence = _curculator.Zeros2(nWells, nOutputLength);
			conditionedTemperature = _curculator.Zeros2(nWells, nOutputLength);
			differentialMeltCurves = _curculator.Zeros2(nWells, nOutputLength);
			for (var i = 0; i < nWells; i++)
			{
				for (var k = 0; k < nOutputLength; k++)
				{
					conditionedFluorescence[i][k] = 0.0f;
					conditionedTemperature[i][k] = 0.0f;
					differentialMeltCurves[i][k] = 0.0f;
				}
			}
		}

        //At this step, we will remove bad temperature samples which are Zero in the temperature array. 
        //A bad temperature sample is expressed as 0. These bad temperature samples reveal the failure of the instrument, which means 
        //the machine failed to measure a temperature. The data reading in this sample for the thermometer was missed.
        //
        //We locate the first 0 value in each well; all values from this 0 value on are dismissed.
        //In this way, we obtain a temperature array without any interruption and fluorescence data associated with it.
		protected bool RemoveZeroTemperatureSamples(double[][] rawFluorescence, double[][] rawTemperature)
		{
			var b = false;
            //scan all wells
			for (var c = 0; c < nWells; c++)
			{
				var b2 = false;
                //iterate each sample index
				var i = 0;
                //while hasn't found a zero temperature value or hasn't reached the
                //bottom of the length, continue to look after zero temperature value
				while (!b2)
				{
					// The end was reached with no zero, so the whole row is kept and the count
					// equals nSamples.
					if (i>nSamples-1)
					{
						sampleLenghts[c] = i;
						// the length of samples in a well array, indicate how many 
                        // available samples are in a well.
						b2 = true;
					}
					else //not reach the end of samples yet
					{
                        //does current temperature value is not zero?
						if (rawTemperature[c][i] != 0.0)
						{
                            //non zero temperature, well.
							this.rawTemperature[c][i] = (float)rawTemperature[c][i];
							this.rawFluorescence[c][i] = (float)rawFluorescence[c][i];
							i++;
							continue;
						}
						else
						{
                            //It's a zero temperature
							b2 = true;
							// Samples after the first zero are never copied, even if they are
							// valid, so their slots stay 0.
							sampleLenghts[c] = i;
							continue;
						}
					}
				}
                //just update the value
				if (sampleLenghts[c]  > sampleLengthSup)
				{
					sampleLengthSup = sampleLenghts[c];
				}
                //update temperature lower boundary and high boundary
                //because some well's sample length are smaller than sampleLengthSup,
                //so we need to cutoff it by these the boundary
				if (this.rawTemperature[c][0] > tempInf)
				{
					tempInf = (this.rawTemperature[c][0]);
				}
				// A well whose first temperature is 0 keeps no sample and leaves tempSup as it is.
				if (sampleLenghts[c] > 0 && this.rawTemperature[c][sampleLenghts[c] - 1] < tempSup)
				{
					tempSup = (this.rawTemperature[c][sampleLenghts[c] - 1]);
				}
			}
            //now set nOutputLength to sampleLenghtSup
			nOutputLength = sampleLengthSup;
			return b;
		}

		/// <summary>
        /// Remove small fluctuations in the temperature array,
        /// to ensure that the temperature rate is make sense
		/// </summary>
		protected void RemoveNegativeStepSamples()
		{
			float[][] tempC = _curculator.Zeros2(nWells, nSamples);
			float[][] FC = _curculator.Zeros2(nWells, nSamples);
			int _len = nSamples;
			int wellIndex = 0;
			while (wellIndex < nWells)
			{
				// Sample 0 is always kept and is the first reference for the comparison.
				tempC[wellIndex][0] = rawTemperature[wellIndex][0];
				FC[wellIndex][0] = rawFluorescence[wellIndex][0];
				int i = 0;
				var l = i + 1;
				var b = false;
				while (true)
				{
					if (b)
					{
						break;
					}
                    //stop looping
					if (l > nOutputLength - 1)
					{
						b = true;
						// _len only ever shrinks, so every well is cut to the shortest kept length
						// over the plate.
						if (i + 1 < _len)
						{
							_len = i + 1;
						}
					}
                    else //continue to looping
					{
						// Equal temperatures are kept, so repeated readings pass through. Only
						// real backward steps are dropped.
						if (rawTemperature[wellIndex][l] >= tempC[wellIndex][i])
						{
							i++;
							tempC[wellIndex][i] = rawTemperature[wellIndex][l];
							FC[wellIndex][i] = rawFluorescence[wellIndex][l];
						}
                        //go next
						l++;
                        
					}
				
				}  //while
				// Continue with the next well
				wellIndex++;
			}
			rawTemperature = null;
			rawFluorescence = null;
			rawTemperature = _curculator.Zeros2(nWells, _len);
			rawFluorescence = _curculator.Zeros2(nWells, _len);
			for (var wellIndex2 = 0; wellIndex2 < nWells; wellIndex2++)
			{
				for (var i = 0; i < _len; i++)
				{
					rawTemperature[wellIndex2][i] = tempC[wellIndex2][i];
					rawFluorescence[wellIndex2][i] = FC[wellIndex2][i];
				}
			}
			// The minimum is taken over the whole plate, not per well, so the relative levels
			// between wells are kept.
			float minFluo = _curculator.FindMin(rawFluorescence);
			// After the shift every value is at least this much above zero. Envelope only admits
			// samples with fluorescence > 0, so without the offset the lowest sample of the plate
			// would be skipped.
			var fluoNudge = 0.00001f; // a very small number
			for (var wellIndex2 = 0; wellIndex2 < nWells; wellIndex2++)
			{
				for (var i = 0; i < _len; i++)
                    //now, RawFluorescence[][] == (previous result - min) + 0.00001f;
					rawFluorescence[wellIndex2][i] = rawFluorescence[wellIndex2][i] - minFluo + fluoNudge;
			}
			// From here on nSamples is the common cleaned length; EstimateDT, Envelope and
			// RecoverTemperature all rely on it.
			nSamples = rawFluorescence[0].Length;
            
            Console.WriteLine(new StringBuilder().Append("Input wells:").Append(nWells).Append("\tgood samples:").Append(nSamples));			
		}


		//Estimate the temperature resolution in data
		protected float EstimateDT()
		{
			float avgTempDelta = 0.0f;
			int c = 0;
			float maxTempDelta = 0.0f;
			// Starts above any real step, so the first positive step replaces it.
			float minTempDelta = 200.0f;
			float[] _dtData = _curculator.Zeros1(nWells * nSamples);
			for (int wellIndex = 0; wellIndex < nWells; wellIndex++)
			{
                //iterate sample index
				int i = 0; 
				while (i < nSamples - 1)
				{
					float thisTempDelta = Math.Abs(rawTemperature[wellIndex][i + 1] - rawTemperature[wellIndex][i]);
					// Repeated temperatures give a step of 0 and are left out, so they do not drag
					// the estimate down. If every step is 0, c stays 0 and the division below
					// yields a non-finite value.
					if (thisTempDelta > 0.0f)
					{
						_dtData[c] = thisTempDelta;
						avgTempDelta += _dtData[c];
						if (_dtData[c] > maxTempDelta)
						{
							maxTempDelta = _dtData[c];
						}
						if (_dtData[c] < minTempDelta)
						{
							minTempDelta = _dtData[c];
						}
						c++;
					}
					i++;
				}
			}
			// This is half the mean, so it is also used as a bin width. For example, steps with a
			// mean of 0.1 give 0.05 here. A spread from 0.08 to 0.14 then gives floor(0.06 / 0.05)
			// = 1 bin, so the mean 0.1 is returned.
			avgTempDelta = (float)(0.5 * avgTempDelta / c);
			int binCount = (int)Math.Floor((maxTempDelta - minTempDelta) / avgTempDelta);
			if (binCount < 2)
			{
				// Restores the full mean when the spread is under two bin widths.
				avgTempDelta = (float)(2.0 * avgTempDelta);
			}
			else
			{
				float dtResolution = (maxTempDelta - minTempDelta) / binCount;
				// The +1 lets the largest step, whose offset equals the full spread, fall into its
				// own last bin instead of one past the end. For example, min 0.05, max 0.25 and
				// width 0.05 give 5 bins, indices 0 to 4.
				binCount = (int)((maxTempDelta - minTempDelta) / dtResolution) + 1;
				int[] iDtHistogram = _curculator.ZerosI1(binCount);
				int i = 0;
				while (i < c)
				{
					int binIndex = (int)((_dtData[i] - minTempDelta) / dtResolution);
					iDtHistogram[binIndex]++;
					i++;
				}
				int[] iVMax = _curculator.IndexMax(iDtHistogram);
				int indexOfMax = iVMax[0];
				// Returns the lower edge of the fullest bin, not its centre. With the example
				// above, bin 1 gives 0.05 + 0.05 = 0.10.
				avgTempDelta = minTempDelta + indexOfMax * dtResolution;
			}
			return avgTempDelta;
		}

		/// <summary>
		/// Calculates the tms.
		/// </summary>
		/// <remarks>
		/// Calculates the Tm, peak height, left and right minimum, right bound, shoulders and FWHM of the main peak,
		/// and the Tm, peak height and minimums of the side peak and of the third peak of one well.
		/// </remarks>
		protected void CalculateTms(int indexWell, int nStart, int nEnd)
		{
			//Right edge level in dB as a fluorescence ratio
			float rightEdgeRatio = peakRightEdgeLevel / 20f;
			// Converts dB to an amplitude ratio: 10^(-40/20) = 0.01. The right bound is where the
			// fluorescence falls to 1% of its value at the peak.
			rightEdgeRatio = (float)Math.Pow(10.0, rightEdgeRatio);
			//Kernel of the first difference: its zero crossings are the extrema of the curve
			float[] firstDiffKernel = new float[]{1f, -1f};
			//Kernel of the second difference: diff1D negates it, so it is positive at a peak
			float[] secondDiffKernel = new float[]{1f, -2f, 1f};
			//Reverse the gradient curve
			var reverseEnvelop = _curculator.VCopy(eGradient, 0, eGradient.Length - 1);
			reverseEnvelop = _curculator.VSMult(reverseEnvelop, -1.0f);
			var firstDiff = _curculator.diff1D(firstDiffKernel, reverseEnvelop);
			var negSecondDiff = _curculator.diff1D(secondDiffKernel, reverseEnvelop);
			//Zero crossing indices of the first difference
			int[] zeroCrossingIndex = _curculator.ZeroXing(firstDiff, nStart, nEnd);
			// The codes are 1 where negSecondDiff < 0, 2 where it is 0 and 3 where it is > 0.
			// Code 1 marks a valley and code 3 marks a peak; the rest of the method relies on
			// these values.
			int[] extremumKinds = _curculator.ZerosI1(zeroCrossingIndex.Length);
            //sign of negSecondDiff at each zero crossing: 1 negative, 2 zero, 3 positive
			for (int i4 = 0; i4 < zeroCrossingIndex.Length; i4++)
			{
				int index = zeroCrossingIndex[i4];
				if (negSecondDiff[index] < 0.0f)
				{
					extremumKinds[i4] = 1;
					
				}
				else
					if (negSecondDiff[index] > 0.0)
					{
						extremumKinds[i4] = 3;

					}
					else
					{
						extremumKinds[i4] = 2;
					}
			}
			int[] newZeroCrossingIndex = _curculator.ZerosI1(zeroCrossingIndex.Length);
			int[] newExtremumKinds = _curculator.ZerosI1(extremumKinds.Length);

			
			int newIndex = 0;
			int scanIndex = 0;
			bool bFlag = false;
			// First pass: two neighbouring code-1 crossings are merged into one, keeping the one
			// with the smaller reverseEnvelop value. The last crossing is always kept as it is.
			// For example, codes 1,1,3,1 become 1,3,1.
			while (!bFlag)
			{
                //reach the end
				if (scanIndex>zeroCrossingIndex.Length-1)
				{
					bFlag = true;
				}
                else if (scanIndex==zeroCrossingIndex.Length-1)
                {
                    //at the end
                    newExtremumKinds[newIndex] = extremumKinds[scanIndex];
                    newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
                    newIndex++;
                    scanIndex++;
                }
				else
                    //two neighbouring zero crossings with negative slope
				    if (extremumKinds[scanIndex] == 1 && extremumKinds[scanIndex + 1] == 1)
					{
                        //keep the one with the smaller value
						if (reverseEnvelop[zeroCrossingIndex[scanIndex]] < reverseEnvelop[zeroCrossingIndex
							[scanIndex + 1]])
						{
							newExtremumKinds[newIndex] = extremumKinds[scanIndex];
							newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
							newIndex++;
							scanIndex += 2;
						}
						else
						{
							newExtremumKinds[newIndex] = extremumKinds[scanIndex + 1];
							newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex + 1];
							newIndex++;
							scanIndex += 2;
						}
					}
					else
					{
						newExtremumKinds[newIndex] = extremumKinds[scanIndex];
						newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
						newIndex++;
						scanIndex++;
					}
			}



			extremumKinds = null;
			zeroCrossingIndex = null;
			// VCopy is given inclusive bounds, so newIndex - 1 keeps exactly the newIndex
			// crossings that were written.
			extremumKinds = _curculator.VCopy(newExtremumKinds, 0, newIndex - 1);
			zeroCrossingIndex = _curculator.VCopy(newZeroCrossingIndex, 0, newIndex - 1);

            
			newZeroCrossingIndex = _curculator.ZerosI1(zeroCrossingIndex.Length);
			newExtremumKinds = _curculator.ZerosI1(extremumKinds.Length);
			newIndex = 0;
			scanIndex = 0;
			bFlag = false;
			// Second pass: two neighbouring code-3 crossings are merged, keeping the one with the
			// larger reverseEnvelop value, so peaks and valleys tend to alternate.
			while (!bFlag)
			{
				if (scanIndex>zeroCrossingIndex.Length-1)
				{
					bFlag = true;
					continue;
				}

                if (scanIndex == zeroCrossingIndex.Length - 1)
                {
                    newExtremumKinds[newIndex] = extremumKinds[scanIndex];
                    newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
                    newIndex++;
                    scanIndex++;
                }
				else
                    //two neighbouring zero crossings with positive slope
					if (extremumKinds[scanIndex] == 3 && extremumKinds[scanIndex + 1] == 3)
					{
						if (reverseEnvelop[zeroCrossingIndex[scanIndex]] > reverseEnvelop[zeroCrossingIndex
							[scanIndex + 1]])
						{
							newExtremumKinds[newIndex] = extremumKinds[scanIndex];
							newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
							newIndex++;
							scanIndex += 2;
						}
						else
						{
							newExtremumKinds[newIndex] = extremumKinds[scanIndex + 1];
							newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex + 1];
							newIndex++;
							scanIndex += 2;
						}
					}
					else
					{
						newExtremumKinds[newIndex] = extremumKinds[scanIndex];
						newZeroCrossingIndex[newIndex] = zeroCrossingIndex[scanIndex];
						newIndex++;
						scanIndex++;
					}
			}
			
			extremumKinds = null;
			zeroCrossingIndex = null;
			extremumKinds = _curculator.VCopy(newExtremumKinds, 0, newIndex - 1);
			zeroCrossingIndex = _curculator.VCopy(newZeroCrossingIndex, 0, newIndex - 1);
            
            //a single zero crossing that is not a negative slope: add bounds on both sides
			if ((newIndex == 1) && (extremumKinds[0] != 1))
			{
				int sSign = extremumKinds[0];
				int sZeroCrossingIndex = zeroCrossingIndex[0];
				extremumKinds = new int[3];
				zeroCrossingIndex = new int[3];
				extremumKinds[0] = 1;
				extremumKinds[1] = sSign;
				extremumKinds[2] = 1;
				zeroCrossingIndex[1] = sZeroCrossingIndex;
				var extremum = -3.402823E+38f;
				int turnIndex = 0;
                //looking for the largest value of firstDiff[]
				for (int index_i = 0; index_i < sZeroCrossingIndex; index_i++)
				{
					if (firstDiff[index_i] > extremum)
					{
						extremum = firstDiff[index_i];
						turnIndex = index_i;
					}
				}
				var boundIndex = 0;
				extremum = 3.402823E+38f;
				for (int index_i = 0; index_i < turnIndex; index_i++)
				{
					if (firstDiff[index_i] < extremum)
					{
						extremum = firstDiff[index_i];
						boundIndex = index_i;
					}
				}
				zeroCrossingIndex[0] = boundIndex;
				extremum = 3.402823E+38f;
				for (int index_i = sZeroCrossingIndex; index_i < firstDiff.Length; index_i++)
				{
					if (firstDiff[index_i] < extremum)
					{
						extremum = firstDiff[index_i];
						turnIndex = index_i;
					}
				}
				extremum = -3.402823e+38f;
				for (int index_i = turnIndex; index_i < firstDiff.Length; index_i++)
				{
					if (firstDiff[index_i] > extremum)
					{
						extremum = firstDiff[index_i];
						boundIndex = index_i;
					}
				}
				zeroCrossingIndex[2] = boundIndex;
			}



			int firstIndex;

			// The baseline scan below must start at a valley. If no code 1 exists after index 0,
			// this loop runs past the end of the array.
			if (extremumKinds[0] == 1)
			{
				firstIndex = 0;
			}
			else
			{
				bool judgeFlag = false;
				firstIndex = 1;
                //looking for the first zero crossing with negative slope
				while (!judgeFlag)
				{
					if (extremumKinds[firstIndex] == 1)
					{
						judgeFlag = true;
					}
					else
					{
						firstIndex++;
					}
				}
			}
			int[] peakSamples = _curculator.ZerosI1(zeroCrossingIndex.Length);
			var peakHeights = _curculator.Zeros1(zeroCrossingIndex.Length); 
			var ifFlag = false;
			var lastPeak = -1;
			var crossingPos = firstIndex + 1;
			var seekingPeak = true; 
			//peak heights above the line between the neighbouring minimums
			while (!ifFlag)
			{
				if (crossingPos > zeroCrossingIndex.Length - 1)
				{
					// The last peak has no valley after it, so the last sample of the curve is
					// used as the right end of the line.
					if (!seekingPeak)
					{
						var endTempIndex = reverseEnvelop.Length - 1;
						var baseStart = reverseEnvelop[zeroCrossingIndex[firstIndex]];
						var baseSlop = (reverseEnvelop[endTempIndex] - reverseEnvelop[zeroCrossingIndex[firstIndex]]) / (endTempIndex - 
							zeroCrossingIndex[firstIndex]);
						var baseRise = (peakSamples[lastPeak] - zeroCrossingIndex[firstIndex]) * baseSlop;
						var baseAtPeak = baseStart + baseRise;
						peakHeights[lastPeak] = reverseEnvelop[peakSamples[lastPeak]] - baseAtPeak;
					}
					ifFlag = true;
				}
				else
				{
					if (seekingPeak)
					{
						if (extremumKinds[crossingPos] == 3)
						{
							lastPeak++;
							peakSamples[lastPeak] = zeroCrossingIndex[crossingPos];
							// -1 stays in place if no right valley is ever found, so the height
							// filters below (> 0) skip this peak.
							peakHeights[lastPeak] = -1.0f;
							seekingPeak = false;
						}
						crossingPos++;
					}
					else
					
						if (extremumKinds[crossingPos] == 1)
					{
						float baseStart = reverseEnvelop[zeroCrossingIndex[firstIndex]];
						float baseSlop = (reverseEnvelop[zeroCrossingIndex[crossingPos]] - reverseEnvelop[zeroCrossingIndex[firstIndex]]) / (zeroCrossingIndex[
							crossingPos] - zeroCrossingIndex[firstIndex]);
						float baseRise = (peakSamples[lastPeak] - zeroCrossingIndex[firstIndex]) * baseSlop;
						float baseAtPeak = baseStart + baseRise;
						peakHeights[lastPeak] = reverseEnvelop[peakSamples[lastPeak]] - baseAtPeak;
						firstIndex = crossingPos;
						crossingPos = firstIndex + 1;
						seekingPeak = true;
					}
					else
					{
						crossingPos++;
					}
				}
			}
			// The main peak is the one with the greatest positive height. Its index into
			// eTemperature becomes peakSample, and the peak height is reported in reverseEnvelop
			// units.
			var oIndex = 0;
			var mainPeakHeight = -1e+09f;
			int peakSample = 0;
			int peakPos = 0;
			ifFlag = false;
			oIndex = 0;
			while (oIndex < peakHeights.Length)
			{
				if (peakHeights[oIndex] > mainPeakHeight && peakHeights[oIndex] > 0)
				{
					mainPeakHeight = (peakHeights[oIndex]);
					peakSample = (peakSamples[oIndex]);
					ifFlag = true;
				}
				oIndex++;
			}
			if (ifFlag)
			{
				eTm[indexWell] = eTemperature[peakSample];
				ePPeakHeight[indexWell] = mainPeakHeight;
			}
			else
			{
				eTm[indexWell] = (-1.0f);
				ePPeakHeight[indexWell] = (-1.0f);
			}
			if (ifFlag)
			{
				ifFlag = false;
				oIndex = 0;
				while (!ifFlag)
				{
					// This maps the sample index back to its position in the crossing list. The
					// match is guaranteed because the index was copied from that list.
					if (zeroCrossingIndex[oIndex] == peakSample)
					{
						ifFlag = true;
						continue;
					}
					else
					{
						oIndex++;
						continue;
					}
				}
				peakPos = oIndex;
				int leftMinIndex = peakPos - 1;
				ifFlag = false;
                //find the minimum left of the main peak
				while (!ifFlag)
				{
					if (extremumKinds[leftMinIndex] == 1)
					{
						ifFlag = true;
					}
					else
					{
						leftMinIndex--;
					}
				}
                //find the minimum right of the main peak
				var rightMinIndex = peakPos + 1;
				// When the peak is at the last or next-to-last crossing, the right valley is taken
				// as the last sample of the curve instead of a crossing.
				if (rightMinIndex >= extremumKinds.Length - 1)
				{
					rightMinIndex = reverseEnvelop.Length - 1;
				}
				else
				{
					ifFlag = false;
					while (!ifFlag)
					{
						if (extremumKinds[rightMinIndex] == 1)
						{
							ifFlag = true;
						}
						else
						{
							rightMinIndex++;
						}
					}
					rightMinIndex = zeroCrossingIndex[rightMinIndex];
				}
                //Got left and right bounday value of main peak
				peakPos = zeroCrossingIndex[peakPos];
				leftMinIndex = zeroCrossingIndex[leftMinIndex];
				float leftMin = reverseEnvelop[leftMinIndex];
				float peakValue = reverseEnvelop[peakPos];
				float rightMinValue = reverseEnvelop[rightMinIndex];
                //find right boudary
				ifFlag = false;
				oIndex = peakPos + 1;
				// The right bound is the first sample after the peak, before the right valley,
				// whose fluorescence is at most rightEdgeRatio times the fluorescence at the peak.
				// If there is none, the right valley is used.
				while (oIndex < rightMinIndex)
				{
					if (!ifFlag)
					{
						var fallRatio = eFluorescence[oIndex] / eFluorescence[peakPos];
						if (fallRatio <= rightEdgeRatio)
						{
							ifFlag = true;
							ePRightBound[indexWell] = eTemperature[oIndex];
						}
					}
					oIndex++;
				}
				if (!ifFlag)
				{
					ePRightBound[indexWell] = eTemperature[rightMinIndex];
				}

				ePLeftMin[indexWell] = eTemperature[leftMinIndex];
				ePRightMin[indexWell] = eTemperature[rightMinIndex];
                //Main peak left shoulder
				oIndex = peakPos - 1;
				ifFlag = false;
				var bStop = false;
				while (!bStop)
				{
					if (oIndex <= leftMinIndex)
					{
						bStop = true;
					}
					else
					{
                        //first convex sample left of the peak
						if (negSecondDiff[oIndex] < 0f)
						{
							ifFlag = true;
							bStop = true;
						}
						else
						{
							oIndex--;
						}
					}
				}
				int leftShoulerIndex;
				// A left shoulder counts only if it sits more than 20% of the valley-to-peak
				// height away from the valley. A small ripple next to the valley does not count.
				if ((ifFlag && (Math.Abs(reverseEnvelop[leftMinIndex] - reverseEnvelop[oIndex]) > 0.2 * 
					System.Math.Abs(reverseEnvelop[leftMinIndex] - reverseEnvelop[peakPos]))))
				{
					leftShoulerIndex = oIndex;
				}
				else
				{
					leftShoulerIndex = -1;
				}

                //no left shoulder found gives -1
				float tempValue = (leftShoulerIndex >= 0) ? eTemperature[leftShoulerIndex
					] : (-1.0f);
				ePLeftShoulderT[indexWell] = tempValue;
                //find right shoulder index
				oIndex = peakPos + 1;
				ifFlag = false;
				bStop = false;
				while (!bStop)
				{
					if (oIndex >= rightMinIndex)
					{
						bStop = true;
					}
					else
					{
                        //first convex sample right of the peak, as on the left
						if (negSecondDiff[oIndex] < 0f)
						{
							ifFlag = true;
							bStop = true;
						}
						else
						{
							oIndex++;
						}
					}
				}
				int rightShoulderIndex;
				// Same 20% rule as the left shoulder, measured from the right valley.
				if ((ifFlag && (Math.Abs(reverseEnvelop[rightMinIndex] - reverseEnvelop[oIndex]) > 0.2 * Math.Abs
					(reverseEnvelop[rightMinIndex] - reverseEnvelop[peakPos]))))
				{
					rightShoulderIndex = oIndex;
				}
				else
				{
					rightShoulderIndex = -1;
				}
				tempValue = (rightShoulderIndex >= 0) ? eTemperature[rightShoulderIndex
					] : (-1.0f);
				ePRightShoulderT[indexWell] = tempValue;
				ifFlag = false;
				var halfLeftIndex = peakPos - 1;
                //move backward to the half maximum point
				while (!ifFlag)
				{
					// Walks outwards to the first sample at or below the value halfway between the
					// peak and that side's valley. The walk stops at index 0 on the left and at
					// the next-to-last sample on the right, so the width is limited by the data if
					// the curve never gets there.
					if (reverseEnvelop[halfLeftIndex]<=0.5*(peakValue+leftMin) || halfLeftIndex < 1)
					{
						ifFlag = true;
					}
					else
					{
						halfLeftIndex--;
					}
				}
				ifFlag = false;
				var halfRightIndex = peakPos+1;
				while (!ifFlag)
				{
					if (reverseEnvelop[halfRightIndex]<=0.5*(peakValue+rightMinValue)||halfRightIndex>reverseEnvelop.Length-2)
					{
						ifFlag = true;

					}
					else
					{
						
						halfRightIndex++;
					}
				}
                //FWHM is the temperature width between the half maximum points
				var fwhm = eTemperature[halfRightIndex] - eTemperature[halfLeftIndex];
				//fluorescence fall across the FWHM
				var fwhmFall = -(eFluorescence[halfRightIndex] - eFluorescence[halfLeftIndex]);
				// fWHMModifier scales only the reported width; the fall is not scaled.
				ePFWHM[indexWell] = fwhm * fWHMModifier;
				ePFWHMFall[indexWell] = fwhmFall;
			}
			else
			{
				ePLeftMin[indexWell] = -1.0f;
				ePRightMin[indexWell] = -1.0f;
				ePRightBound[indexWell] = -1.0f;
				ePLeftShoulderT[indexWell] = -1.0f;
				ePRightShoulderT[indexWell] = -1.0f;
				ePFWHM[indexWell] = 0.0f;
				ePFWHMFall[indexWell] = 0.0f;
				// Resetting the main height to -1 makes the side-peak test (< mainPeakHeight and
				// > 0) fail for every peak, so the side peak and third peak are also not found.
				mainPeakHeight = (-1.0f);
			}
			//Side peak
			oIndex = 0;
			float sidePeakHeight = -1e+09f;
			peakSample = 0;
			peakPos = 0;
			ifFlag = false;
			oIndex = 0;
            //pick the 2nd peak height
			while (oIndex < peakHeights.Length)
			{
				if (peakHeights[oIndex] < mainPeakHeight && peakHeights
					[oIndex] > 0.0 && peakHeights[oIndex] > sidePeakHeight)
				{
					sidePeakHeight = (peakHeights[oIndex]);
					peakSample = (peakSamples[oIndex]);
					ifFlag = true;
				}
				oIndex++;
			}
			
			if (ifFlag)
			{
				eSTm[indexWell] = (eTemperature[peakSample]);
				eSPeakHeight[indexWell] = sidePeakHeight;
			}
			else
			{
				eSTm[indexWell] = (-1.0f);
				eSPeakHeight[indexWell] = (-1.0f);
				// With sidePeakHeight at -1, no positive height is below it, so the third peak is
				// not found either.
				sidePeakHeight = (-1.0f);
			}
			if (ifFlag)
			{
                //searching the index of the zero crossing index
				ifFlag = false;
				oIndex = 0;
				while (!ifFlag)
				{
					if (zeroCrossingIndex[oIndex] == peakSample)
					{
						ifFlag = true;
					}
                    else
                    {
                        oIndex++;
                    }
				}
				peakPos = oIndex;
                //move backward to the minimum left of the side peak
				var sideLeftIndex = peakPos - 1;
				ifFlag = false;
				while (!ifFlag)
				{
					// Unlike the main peak, this search stops at crossing 0 if no valley lies to
					// its left.
					if (sideLeftIndex == 0)
					{
						ifFlag = true;
					}
					else if (extremumKinds[sideLeftIndex] == 1)
                    {
                        ifFlag = true;
                    }
                    else
                    {
                        sideLeftIndex--;
                    }
				}
                //move forward 
				var sideRightIndex = peakPos + 1;
				if (sideRightIndex >= extremumKinds.Length - 1)
				{
					sideRightIndex = extremumKinds.Length - 1;
				}
				else
				{
					ifFlag = false;
					while (!ifFlag)
					{
                        if (sideRightIndex == extremumKinds.Length - 1)
                        {
                            ifFlag = true;
                        }
                        else if (extremumKinds[sideRightIndex] == 1)
                        {
                            ifFlag = true;
                        }
                        else
                        {
                            sideRightIndex++;
                        }
                    
					}
				}
                //Fill these two boundary  values
				sideLeftIndex = zeroCrossingIndex[sideLeftIndex];
				sideRightIndex = zeroCrossingIndex[sideRightIndex];
				eSLeftMin[indexWell] = (eTemperature[sideLeftIndex]);
				eSRightMin[indexWell] = (eTemperature[sideRightIndex]);
			}
			else
			{
				eSLeftMin[indexWell] = (-1.0f);
				eSRightMin[indexWell] = (-1.0f);
			}
			//Total peak: the highest peak below the side peak
			oIndex = 0;
			float thirdPeakHeight = -1e+09f;
			peakSample = 0;
			peakPos = 0;
			ifFlag = false;
			oIndex = 0;
			// The third peak is the highest positive peak strictly below the side-peak height.
			while (oIndex < peakHeights.Length)
			{
				if (peakHeights[oIndex] < sidePeakHeight && peakHeights[
					oIndex] > 0.0 && peakHeights[oIndex] > thirdPeakHeight)
				{
					thirdPeakHeight = (peakHeights[oIndex]);
					peakSample = (peakSamples[oIndex]);
					ifFlag = true;
				}
				oIndex++;
			}
			if (ifFlag)
			{
				eTTm[indexWell] = (eTemperature[peakSample]);
				eTPeakHeight[indexWell] = thirdPeakHeight;
			}
			else
			{
				eTTm[indexWell] = (-1.0f);
				eTPeakHeight[indexWell] = (-1.0f);
			}
			if (ifFlag)
			{
				ifFlag = false;
				oIndex = 0;
                //find the oIndex -> into zero crossing index
				while (!ifFlag)
				{
					if (zeroCrossingIndex[oIndex] == peakSample)
					{
						ifFlag = true;
					}
					else
					{
						oIndex++;
					}
				}
				peakPos = oIndex;
				int thirdLeftIndex = peakPos - 1;
				ifFlag = false;
				while (!ifFlag)
				{
					if (thirdLeftIndex == 0)
					{
						ifFlag = true;
					}
					else if (extremumKinds[thirdLeftIndex] == 1)
                    {
                        ifFlag = true;
                    }
                    else
                    {
                        thirdLeftIndex--;

                    }
				}
				var thirdRightIndex = peakPos + 1;
				if (thirdRightIndex >= extremumKinds.Length - 1)
				{
					thirdRightIndex = extremumKinds.Length - 1;
				}
				else
				{
					ifFlag = false;
					while (!ifFlag)
					{
						if (thirdRightIndex == extremumKinds.Length - 1)
                        {
                            ifFlag = true;
                        }
                        else if (extremumKinds[thirdRightIndex] == 1)
						{
							ifFlag = true;
						}
						else
						{
							thirdRightIndex++;
						}
					}
				}
				thirdLeftIndex = zeroCrossingIndex[thirdLeftIndex];
				thirdRightIndex = zeroCrossingIndex[thirdRightIndex];
				eTLeftMin[indexWell] = (eTemperature[thirdLeftIndex]);
				eTRightMin[indexWell] = (eTemperature[thirdRightIndex]);
			}
			else
			{
				eTLeftMin[indexWell] = (-1.0f);
				eTRightMin[indexWell] = (-1.0f);
			}
		}

		/// <summary>
		/// Runs the per-well chain in this order: envelope, smoothing, rebuilding the points,
		/// filter set-up, even grid, derivative, peak search. Then it picks a temperature window
		/// for the plate. Returns errorCode, which is 0 unless a step set it. Noisy wells are
		/// marked with -1000 in errorVector and do not fail the run.
		/// </summary>
		public int ConditionData()
		{
			for (var wellIndex = 0; wellIndex < nWells; wellIndex++)
			{
				// A well that kept no sample has nothing to condition and keeps its zeros.
				if (sampleLenghts[wellIndex] == 0)
					continue;
                // envelope the wells temperature data
				errorVector[wellIndex] = Envelope(wellIndex);
				// aEnvelope keeps only the smoothed envelope of the last well that was processed.
				aEnvelope = null;

				int nNei = HRMGenotyperDataConditioner.getNNeighborsEnvelopeSmoothing();
				var eNomSS = 0.0f;
				//Average temperature step of the envelope
				var tempLen = tEnvelope.Length;
				var i = 0;
				while (i < tempLen - 1)
				{
					eNomSS += tEnvelope[i + 1] - tEnvelope[i];
					i++;
				}
				// Mean step of the envelope temperatures. For example, 95 points from 60 to 94.8
				// give 34.8 / 94 ≈ 0.37. An envelope of one point divides by zero here.
				eNomSS /= tempLen - 1; // resolution of temperature
                //smooth the envelope
				aEnvelope = SmoothData(tEnvelope, fEnvelope, nNei, eNomSS);
                //Recover temperature index that deleted by negative step
				RecoverTemperature(wellIndex);
				var bCalculationStatus = true;
                //numNeighbors depend on sampleLengthSup
				bCalculationStatus = CalculateNNeighbors();
				if (!bCalculationStatus)
				{
					conditionedFluorescence = null;
					conditionedTemperature = null;
					differentialMeltCurves = null;
					return errorCode;
				}
				bNoisyWell = false;
                //Interpolated data
				EqualSpacingData(eT, eF);
				if (bNoisyWell)
				{
					errorVector[wellIndex] = (-1000);
					// Clears the -1004 that QualifySpectralData set, so one noisy well is reported
					// only in errorVector and does not fail the run.
					errorCode = 0;
					bNoisyWell = false;
				}
				// Needs gKernel and dKernel from CalculateNNeighbors and the even grid from
				// EqualSpacingData.
				CalculateFirstDerivative();
                //Mark where we start to process the temperature. Avoid the processing of primerDimer.
				var startIndex = 0;
				var primerTmReached = false;
				var checkToStop = false;
				while (!checkToStop)
				{
					if (startIndex>eTemperature.Length-1)
					{
						checkToStop = true;
					}
					else
						//Stop at the first temperature at or above the primer Tm
						if (eTemperature[startIndex] >= primerTm)
						{
							primerTmReached = true;
							checkToStop = true;
						}
						else
						{
							startIndex++;
						}
				}
                // Primer Tm not reached
				if (!primerTmReached)
				{
					// By default, we calculate the transition from 1/5 temperature
                    startIndex = (int)Math.Floor((double)eGradient.Length / 5);
				}

                //Ending index of temperature is the length of the data
				var endOfTemp = eGradient.Length - 1;
				CalculateTms(wellIndex, startIndex, endOfTemp);
				var endLength = eTemperature.Length;
				for (var i2 = 0; i2 < endLength; i2++)
				{
					conditionedTemperature[wellIndex][i2] = eTemperature[i2];
					conditionedFluorescence[wellIndex][i2] = eFluorescence[i2];
					differentialMeltCurves[wellIndex][i2] = eGradient[i2];
				}
			}
            //FWHM fall of every well in dB
			var valueMin = _curculator.FindMin(ePFWHMFall);
			var newFWHMFall = _curculator.VSMultAdd(ePFWHMFall, 1.0f, -valueMin + 0.1f);
			var fwhmFallDb = _curculator.Zeros1(nWells);
			var index = 0;
			while (index < nWells)
			{
				fwhmFallDb[index] = (float)(20.0 * System.Math.Log10(newFWHMFall[index]));
				index++;
			}
            //RR Secondary Peak over main Peak
			var peakRatio = _curculator.Zeros1(nWells);
			var index2 = 0;
			while (index2 < nWells)
			{
				// The ratio is computed only when both peaks were found, so -1 values give 0
				// instead of a negative ratio.
				if (ePPeakHeight[index2] > 0.0 && eSPeakHeight[index2] > 0.0)
				{
					peakRatio[index2] = (eSPeakHeight[index2] / ePPeakHeight[index2]);
				}
				else
				{
					peakRatio[index2] = 0.0f;
				}
				index2++;
			}
			var windowLow = _curculator.Zeros1(nWells);
			var windowHigh = _curculator.Zeros1(nWells);
			var index3 = 0;
            //for all wells
            while (index3 < nWells)
			{
                //wells at or below the NTC threshold are skipped
				if (fwhmFallDb[index3] <= nTCThreshold)
				{
					index3++;
				}
                //get peakness ratio
				else if (peakRatio[index3] < secondaryPeakDetectThreshold)
				{                    
                        windowLow[index3] = (ePLeftMin[index3]);
                        windowHigh[index3] = (ePRightBound[index3]);
					index3++;
				}
                //eSTm means secondary side peak Tm
                //eTm is the esimated Tm
				else if (eSTm[index3] < eTm[index3])
				{
					windowLow[index3] = (eSLeftMin[index3]);
					windowHigh[index3] = (ePRightBound[index3]);
					index3++;
				}
                //the side peak is right of the main peak
				else
				{
					windowLow[index3] = (ePLeftMin[index3]);
					windowHigh[index3] = (eSRightMin[index3]);
					index3++;
				}
			}
			//default temperature range over all wells
			defaultXLow = 100.0f;
			defaultXHigh = 65.0f;
            for (int wellIndex2 = 0; wellIndex2 < nWells; wellIndex2++)
            {
                if (windowLow[wellIndex2] > 0 && windowLow[wellIndex2] < defaultXLow)
                {
                    defaultXLow = windowLow[wellIndex2];
                }
                if (windowHigh[wellIndex2] > 0 && windowHigh[wellIndex2] > defaultXHigh)
                {
                    defaultXHigh = windowHigh[wellIndex2];
                }
            }
			// No usable well leaves low above high, so the plate falls back to 65 up to the last
			// grid temperature of well 0.
			if (defaultXLow >= defaultXHigh)
			{
				defaultXLow = 65.0f;
				defaultXHigh = conditionedTemperature[0][conditionedTemperature[0].Length - 1];
			}
			if (defaultXLow < 0.0f)
			{
				defaultXLow = 65.0f;
			}
			
			return errorCode;
		}

		/// <summary>
		/// Builds eGradient as the negative Gaussian-smoothed derivative of eFluorescence. The
		/// signal is padded at both ends by numOfPoints2 points so that the filter edges stay out
		/// of the reported range. The result is then scaled so that its minimum maps to -0.4 times
		/// the fluorescence maximum.
		/// </summary>
		protected bool CalculateFirstDerivative()
		{
			var bStatus = true;
			var l0 = eFluorescence.Length;
			int padPoints;
			int leadFitPoints;
			int tailPoints;
			// Padding and tail averaging grow with the curve length; for example, 600 grid points
			// use 90 pad points and the mean of the last 15 samples.
			if (l0 < 100)
			{
				padPoints = 10;
				leadFitPoints = 10;
				tailPoints = 5;
			}
			else
			{
				if (l0 < 300)
				{
					padPoints = 15;
					leadFitPoints = 10;
					tailPoints = 5;
				}
				else
				{
					if (l0 < 600)
					{
						padPoints = 60;
						leadFitPoints = 40;
						tailPoints = 10;
					}
					else
					{
						if (l0 < 1000)
						{
							padPoints = 90;
							leadFitPoints = 60;
							tailPoints = 15;
						}
						else
						{
							padPoints = 120;
							leadFitPoints = 80;
							tailPoints = 20;
						}
					}
				}
			}

			
			int totalPoints = l0 + 2 * padPoints;
			var paddedTemp = new float[totalPoints];
            var paddedFluo = new float[totalPoints];
			double[] tailData = new double[leadFitPoints];
			
			var midIndex = l0 / 2;
			// Uses the step at the middle of the grid. Grids of one point would read index -1
			// here.
			float tempStep = eTemperature[midIndex] - eTemperature[midIndex - 1];
			// The lead padding continues the line fitted through the first leadFitPoints samples.
			var leadPoints = new System.Drawing.PointF[leadFitPoints];
			for (var index = 0; index < leadFitPoints; index++)
				leadPoints[index] = new System.Drawing.PointF(eTemperature[index], eFluorescence[index]);
			var leadLine = LinearLeastSquareMethod.Fitting(leadPoints);
			var leadIntercept = leadLine.Intercept;
			var leadSlope = leadLine.Slope;
            //pad the start of the data
			for (var index = 0; index < padPoints; index++)
			{
				paddedTemp[index] = eTemperature[0] - (padPoints - index) * tempStep;
				paddedFluo[index] = leadIntercept + leadSlope * paddedTemp[index];
			}
			
			for (var index = 0; index < l0; index++)
			{
				paddedTemp[padPoints + index] = eTemperature[index];
                paddedFluo[padPoints + index] = eFluorescence[index];
			}
			double tailMean = 0.0;
			for (var index = 0; index < tailPoints; index++)
			{
                tailData[index] = eFluorescence[l0 - tailPoints + index];
				tailMean += tailData[index];
			}
			tailMean /= tailPoints;
			var maxFluo = -1e+09f;
			var minGradient = 1e+09f;
            //pad the end of the data with the mean of the last points
			for (var index = 0; index < padPoints; index++)
			{
				var index2 = padPoints + l0 + index;
                // The right padding repeats the mean of the last tailPoints samples, so the
                // filter sees a flat tail and adds no false slope at the high-temperature end.
                paddedTemp[index2] = eTemperature[l0 - 1] + (index + 1) * tempStep;
			    paddedFluo[index2] = (float)tailMean;
			}
			var smoothedFluo = new float[totalPoints];
			var gradientCurve = new float[totalPoints];
			eGradient = new float[l0];
			smoothedFluo = _curculator.fir1D(gKernel, paddedFluo);
			gradientCurve = _curculator.diff1D(dKernel, smoothedFluo);
			for (var index = 0; index < l0; index++)
			{
				// The padding is removed again, so index i of eGradient matches index i of
				// eTemperature.
				eGradient[index] = -gradientCurve[padPoints + index];
			}

			for (int Ls = 0; Ls < l0; Ls++)
			{
				if (eFluorescence[Ls] > maxFluo)
				{
					maxFluo = eFluorescence[Ls];
				}
				if (eGradient[Ls] < minGradient)
				{
					minGradient = eGradient[Ls];
				}
			}
			// Scales so that the lowest gradient value maps to -0.4 times the peak fluorescence.
			// For example, a maximum fluorescence of 100 and a minimum gradient of -8 give a
			// factor of 5, so -8 becomes -40. A zero minimum gives a non-finite factor, which
			// falls back to 1.
			double scale = -0.4 * maxFluo / minGradient;
			if (double.IsNaN(scale) || double.IsInfinity(scale))
			{
				scale = 1.0;
			}
			float gradientScale = (float)scale;
			for (var index = 0; index < l0; index++)
			{
				eGradient[index] *= gradientScale;
			}
			return bStatus;
		}

		/// <summary>
		/// Keeps sample 0, then each sample with positive fluorescence whose temperature is more
		/// than 0.7 dT above the last kept point. The indices, temperatures and fluorescence values
		/// of the kept points are stored in iEnvelope, tEnvelope and fEnvelope. Always returns 0.
		/// </summary>
		protected int Envelope(int indexWell)
		{
			var e2 = 0;
			var _EnvIdx = new int[nSamples];
			var _EnvTemp = new float[nSamples];
			var _EnvFluo = new float[nSamples];
			var index = 0;
			var indexOfEnvIdx = 0;
			bool bFlag = false;
			// With dT of 0.1, a sample is kept only when it is more than 0.07 above the last kept
			// temperature. This drops clustered readings taken at almost the same temperature.
			var dTVal = (float)(0.7 * dT);
			_EnvIdx[indexOfEnvIdx] = index;
			_EnvTemp[indexOfEnvIdx] = rawTemperature[indexWell][index];
			_EnvFluo[indexOfEnvIdx] = rawFluorescence[indexWell][index];
			float lastEnvTemp = _EnvTemp[indexOfEnvIdx];
			indexOfEnvIdx++;
			index++;
			
			while(!bFlag)
			{
				if (index > nSamples - 1)
				{
					bFlag = true;
				}
                else if(rawFluorescence[indexWell][index]>0)
				{
					bool b2 = false;
					while (!b2)
					{
                        //iterating next valid points asscociated with fluorescence value
						if (index < nSamples - 1)
						{
							if ((rawTemperature[indexWell][index] - lastEnvTemp) > dTVal)
							{
								_EnvIdx[indexOfEnvIdx] = index;
								_EnvTemp[indexOfEnvIdx] = rawTemperature[indexWell][index];
								_EnvFluo[indexOfEnvIdx] = rawFluorescence[indexWell][index];
                                lastEnvTemp = _EnvTemp[indexOfEnvIdx];
								indexOfEnvIdx++;
								index++;
								b2 = true;
							}
							else
							{
								index++;
							}
						}
						else
						{
							b2 = true;
							bFlag = true;
						}
					}
				}
				else
				{
					index++;
				}
			}

            //rearrange temperature values
			iEnvelope = new int[indexOfEnvIdx];
			tEnvelope = new float[indexOfEnvIdx];
			fEnvelope = new float[indexOfEnvIdx];

			index = 0;
			for (; index < indexOfEnvIdx; index++)
			{
				iEnvelope[index] = _EnvIdx[index];
				tEnvelope[index] = _EnvTemp[index];
				fEnvelope[index] = _EnvFluo[index];
            }

            //always 0
			return e2;
		}

		/// <summary>
		/// Returns an array the same length as y. The first and last points are copied from y
		/// unchanged; each inner point is computed from its neighbours within 2 * neighborType
		/// positions on either side. neighborType is at least 2.
		/// </summary>
		protected float[] SmoothData(float[] x, float[] y, int nNeighbors, float nominalStepSize)
		{
			var stmpLen = x.Length;
			var tmpData = new float[stmpLen];
			var neighborType = nNeighbors;
			if (neighborType < 2)
			{
				neighborType = 2;
			}
			var nsp = nominalStepSize;
			// Neighbour distance limit. For example, 2 neighbours and a step of 0.37 give 2 * 2 *
			// 0.37 = 1.48.
			var p = 2 * neighborType * nsp;
            //traverse x, x = temperature
			tmpData[0] = y[0];
			var index = 1;
            //note the behavior of tempLen - 1, avoid look at [temLen-1] index
			for (; index < stmpLen - 1; index++)
			{
				float weightSum = 0.0f;
				float weightedSum = 0.0f;

				var cx = x[index];
				var ly = index - 1;         //left temperature index in eTemperature[]
				var l = cx - x[ly];             //left temperature value difference
				var r = x[index] - cx;    //right temperature value difference
				weightSum = 1.0f;
				weightedSum = y[ly] + l * (y[index] - y[ly]) / (l + r);

				bool bFlag = false;
				var indexOfTemp = 0;
                //neighbours to the left
				while (!bFlag)
				{
					if (indexOfTemp > 2 * neighborType)
					{
						bFlag = true;
					}
					else
					{
						var _index = ly - indexOfTemp;
						if (_index < 0)
						{
							bFlag = true;
						}
						else
						{
							var tempOffset = x[_index] - cx;
							if (-tempOffset < p)
							{
								var weight = 1 + tempOffset / p;
								weightSum += weight;
								weightedSum += weight * y[_index];
							}
							indexOfTemp++;
						}
					}
				}
				
				bFlag = false;

				indexOfTemp = 0;
                //same operation to the right temperature value
				while (!bFlag)
				{
					if (indexOfTemp > 2 * neighborType)
					{
						bFlag = true;
					}
					else
					{
						var _index2 = index + indexOfTemp;
						if (_index2 > stmpLen - 1)
						{
							bFlag = true;
						}
						else
						{
							float tempOffset = x[_index2] - cx;
							if (tempOffset < p)
							{
								var weight = 1 - tempOffset / p;
								weightSum += weight;
								weightedSum += weight * y[_index2];
							}
							indexOfTemp++;
						}
					}
				}
				tmpData[index] = weightedSum / weightSum;
			}
            // After the loop, index is Length-1, so this sets the last point. A single-point
            // input would write index 1, which is past the end of the array.
            tmpData[index] = y[index];
			return tmpData;
		}

        //Rebuild the temperature and fluorescence points between the envelope points
		protected bool RecoverTemperature(int indexWell)
		{
			bool b = true;
			var indexOfEnvPt = 0;
			
			var _envLength = tEnvelope.Length;
			
			eT = _curculator.Zeros1(nSamples);
			eF = _curculator.Zeros1(nSamples);
			var indexOfEnv = 0;
            //for each envelope point
			for (; indexOfEnv < _envLength - 1; indexOfEnv++)
			{
				//fill the eT ,eF
                eT[indexOfEnvPt] = tEnvelope[indexOfEnv];
                eF[indexOfEnvPt] = fEnvelope[indexOfEnv];
				if (iEnvelope[indexOfEnv + 1] - iEnvelope[indexOfEnv] > 1)
				{
					//next T/F envelope point
					var t2 = tEnvelope[indexOfEnv + 1] - tEnvelope[indexOfEnv]; 
					var f2 = fEnvelope[indexOfEnv + 1] - fEnvelope[indexOfEnv];
					var _step = iEnvelope[indexOfEnv + 1] - iEnvelope[indexOfEnv]; // index step
					//true when the fluorescence only falls between the two envelope points
                    var isFalling = true;
					for (var index = iEnvelope[indexOfEnv] + 1; index < iEnvelope[indexOfEnv+1]; index++)  
					{
						//calculate the fluoresence rate
						float f3 = rawFluorescence[indexWell][index]
							- rawFluorescence[indexWell][index - 1];
						if (f3 >= 0)
						{
							isFalling = false;
						}
					}
					if (isFalling)
					{
						var bJudge2 = true;
						for (var index = iEnvelope[indexOfEnv] + 1; index < iEnvelope[indexOfEnv + 1];
							 index++)
						{
							float fStep = rawFluorescence[indexWell][index] - fEnvelope[indexOfEnv];
							if (fStep - f2 <= 0.0f)
							{
								bJudge2 = false;
							}
						}
                        float ratio;
						if (bJudge2)
						{
							// Temperature per unit of fluorescence, used to place each raw sample
							// by its fluorescence drop. If the result would fall outside the two
							// envelope temperatures, an even share of the remaining temperature
							// gap is used instead.
							ratio = t2 / f2;
							for (var index = iEnvelope[indexOfEnv] + 1; index < iEnvelope[indexOfEnv + 1];
								 index++)
							{
								_step = iEnvelope[indexOfEnv + 1] - index;    //remaining steps to the next envelope point
								var diffFluo = rawFluorescence[indexWell][index] - eF[indexOfEnvPt]; 
								float tmp1 = diffFluo * ratio;
								//keep the temperature inside the envelope interval
								if (eT[indexOfEnvPt] + tmp1 > tEnvelope[indexOfEnv + 1] || eT[indexOfEnvPt] + tmp1 < tEnvelope[indexOfEnv])
                                {
								    tmp1 = (tEnvelope[indexOfEnv + 1] - eT[indexOfEnvPt]) / _step;
                                }
                                indexOfEnvPt++;
                                eT[indexOfEnvPt] = eT[indexOfEnvPt - 1] + tmp1;
								eF[indexOfEnvPt] = rawFluorescence[indexWell][index];
							}
						}
						else
						{
                            //linear interpolation between the envelope points
                            _step = iEnvelope[indexOfEnv + 1] - iEnvelope[indexOfEnv];
							// Spreads the gap evenly. For example, a gap of 4 indices with t2 =
							// 0.4 and f2 = -2 adds 0.1 °C and -0.5 per point.
							var tmp2 = f2 / _step;
							var tmp3 = t2 / _step;
							for (var index = iEnvelope[indexOfEnv] + 1; index < iEnvelope[indexOfEnv + 1];
								 index++)
							{
								indexOfEnvPt++;
								eT[indexOfEnvPt] = eT[indexOfEnvPt - 1] + tmp3;
								eF[indexOfEnvPt] = eF[indexOfEnvPt - 1] + tmp2;
							}
						}
					}
					else
					{
                        //average the fluorescence over the interval
						_step = iEnvelope[indexOfEnv + 1] - iEnvelope[indexOfEnv]; 
						// A gap that is not falling is reduced to one point: the temperature of
						// the envelope point and the mean raw fluorescence over the gap, including
						// the envelope sample itself.
						var meanFluo = 0.0f;
						
						for (var index = iEnvelope[indexOfEnv]; index < iEnvelope[indexOfEnv + 1]; index++)
						{
							meanFluo += rawFluorescence[indexWell][index];
						}
						meanFluo /= _step;
						var index2 = iEnvelope[indexOfEnv];
						eT[indexOfEnvPt] = rawTemperature[indexWell][index2];
						eF[indexOfEnvPt] = meanFluo;
					}
				}
				indexOfEnvPt++;
			}
			//the last envelope point
			eT[indexOfEnvPt] = tEnvelope[_envLength - 1];
			eF[indexOfEnvPt] = fEnvelope[_envLength - 1];
			// Points within 1% of dT of the previous kept point are merged, which keeps the
			// temperature strictly rising for the grid interpolation.
			var minTempGap = (float)(0.01*dT);
			var tmpT1 = _curculator.Zeros1(nSamples);
            var tmpF1 = _curculator.Zeros1(nSamples);

			//Drop points closer than 0.01 dT to the previous kept point
			indexOfEnvPt = 0;
			tmpT1[indexOfEnvPt] = eT[indexOfEnvPt];
			tmpF1[indexOfEnvPt] = eF[indexOfEnvPt];

			var tmpIt = 1;
			bool judgeFlag = false;
			while (!judgeFlag)
			{
				// A temperature of 0 marks the first unwritten slot, since the rows were
				// zero-filled. This relies on real temperatures never being 0.
				if (eT[tmpIt] == 0.0f)
				{
                    judgeFlag = true;
				} else if (System.Math.Abs(eT[tmpIt] - tmpT1[indexOfEnvPt]) < minTempGap)
				{
					tmpIt++;
				}
				else
				{
					indexOfEnvPt++;
					tmpT1[indexOfEnvPt] = eT[tmpIt];
					tmpF1[indexOfEnvPt] = eF[tmpIt];
					tmpIt++;
				}
			}

			//If there are some points left, extrapolate them
			if (nSamples-1>indexOfEnvPt)
			{
				var fmIndex = indexOfEnvPt;
				var gtLength = rawTemperature[indexWell].Length - 1;
				var newStep = (rawTemperature[indexWell][gtLength] - rawTemperature[indexWell][fmIndex]) / (gtLength - fmIndex);
				for (indexOfEnvPt = fmIndex + 1;indexOfEnvPt<=gtLength;indexOfEnvPt++)
				{
					tmpT1[indexOfEnvPt] = tmpT1[indexOfEnvPt - 1] + newStep;
				    tmpF1[indexOfEnvPt] = tmpF1[indexOfEnvPt - 1] + (float)(0.95 * newStep);
					newStep = tmpF1[indexOfEnvPt] - tmpF1[indexOfEnvPt - 1];
				}
			}
			eT = null;
			eF = null;
			eT = _curculator.VCopy(tmpT1);
			eF = _curculator.VCopy(tmpF1);
			return b;
		}

		protected bool CalculateNNeighbors()
		{
			bool b = true;
			// Filter sizes depend on sampleLengthSup, the longest good length over all wells
			// before trimming. For example, 450 samples use window 19 and sigma 5; fewer than 100
			// use window 7 and sigma 2.
			if (!(sampleLengthSup < 800))
			{
				nNeighbors = 3;
				nWindowLength = 25;
				gaussianSigma = 6.0f;
				gaussianKernelLength = MakeDerivativeKernel(gaussianSigma);
			}
			else
			{
				if (sampleLengthSup >= 400 && sampleLengthSup < 800)
				{
					nNeighbors = 3;
					nWindowLength = 19;
					gaussianSigma = 5.0f;
					gaussianKernelLength = MakeDerivativeKernel(gaussianSigma);
				}
				else
				{
					if (sampleLengthSup >= 200 && sampleLengthSup < 400)
					{
						nNeighbors = 2;
						nWindowLength = 13;
						gaussianSigma = 3.0f;
						gaussianKernelLength = MakeDerivativeKernel(gaussianSigma);
					}
					else
					{
						if (!(sampleLengthSup < 100))
						{
							nNeighbors = 2;
							nWindowLength = 10;
							gaussianSigma = 3.0f;
							gaussianKernelLength = MakeDerivativeKernel(gaussianSigma
								);
						}
						else
						{
							nNeighbors = 2;
							nWindowLength = 7;
							gaussianSigma = 2.0f;
							gaussianKernelLength = MakeDerivativeKernel(gaussianSigma);
						}
					}
				}
			}
			// Returns false for any negative errorCode, including ones set earlier. ConditionData
			// then clears the output arrays and stops.
			if (errorCode < 0)
			{
				b = false;
			}
			return b;
		}

		/// <summary>
		/// Builds gKernel, a Gaussian normalised to sum 1, and dKernel, its first derivative. Both
		/// have an odd length with the centre at halfOfKernelLength. The half length is the first
		/// whole x at which the Gaussian drops below 0.005. Sigma 0 sets errorCode to -300. Returns
		/// the full length, or 0 on error.
		/// </summary>
		private int MakeDerivativeKernel(float sigma)
		{
            int kernelLength = 500;
            if (sigma == 0f)
			{
				errorCode = -300;
                return 0;                
			}
            else
            {
                var tmpGaussKernel = new float[kernelLength];
                //save the sigma curve value
                var tmpGaussD1Kernel = new float[kernelLength];

                for (int i = 0; i < kernelLength; i++)
                {
                    tmpGaussKernel[i] = 0.0f;
                    tmpGaussD1Kernel[i] = 0.0f;
                }
                
                var b = false;
                var index = 1;
                // Looking for index as kernel size, condition: loop until the UP edge of gaussian
                while (!b)
                {
                    if (index > kernelLength - 1)
                    {
                        b = true;
                    }
                    else
                    {
                        double x = index;
                        double y = Math.Exp(-(x * x) / (2.0 * sigma * sigma));
                        tmpGaussKernel[index - 1] = (float)(y); //function of standard gaussian
                        tmpGaussD1Kernel[index - 1] = (float)(-x / (sigma * sigma) * y);//function of first d-gaussian
                        // For sigma 2, x = 6 gives exp(-4.5) ≈ 0.011 and x = 7 gives exp(-6.125) ≈
                        // 0.002, so the half length is 7 and the full length is 15. The tail value
                        // at x = 7 is still stored.
                        if (tmpGaussKernel[index - 1] < 0.005)
                        {
                            b = true;
                        }
                        else
                        {
                            index++;
                        }
                    }
                }
                // index is now the half length of the kernel

                int halfOfKernelLength = index;
                int kernelFullLenth = 2 * halfOfKernelLength + 1;
                gKernel = new float[kernelFullLenth];
                dKernel = new float[kernelFullLenth];
                //do the copy work
                for (index = 0; index < halfOfKernelLength; index++)
                {
                    // Slot k holds the value at offset k+1 from the centre, copied to both sides.
                    // dKernel takes opposite signs on the two sides, so it sums to zero.
                    gKernel[halfOfKernelLength + index + 1] = tmpGaussKernel[index];
                    gKernel[halfOfKernelLength - index - 1] = tmpGaussKernel[index];
                    dKernel[halfOfKernelLength + index + 1] = -tmpGaussD1Kernel[index];
                    dKernel[halfOfKernelLength - index - 1] = tmpGaussD1Kernel[index];
                }
                // The centre value exp(0) = 1 is set here, because the loop above started at
                // offset 1.
                gKernel[halfOfKernelLength] = 1.0f;
                dKernel[halfOfKernelLength] = 0.0f;
                float tmpSum = 0.0f;
                for (index = 0; index < kernelFullLenth; index++)
                {
                    tmpSum += gKernel[index];
                }
                tmpSum = (float)(1.0 / tmpSum);
                //normalize gkernel
                for (index = 0; index < kernelFullLenth; index++)
                {
                    gKernel[index] = tmpSum * gKernel[index];
                }
                return kernelFullLenth;
            }
		}

		/// <summary>
		/// Resamples the rebuilt curve onto nOutputLength evenly spaced temperatures from tempInf
		/// to tempSup. It then checks the spectral noise, smooths with a Hann window and shifts the
		/// minimum to 0. Returns false for a noisy well.
		/// </summary>
		protected bool EqualSpacingData(float[] x, float[] y)
		{
			bool b = true;
			var xLength = x.Length;
            eTemperature = new float[nOutputLength];
			eFluorescence = new float[nOutputLength];

			var tmpData = new float[xLength];
			var y3 = new float[nOutputLength]; 
			// For example, a range of 60.3 to 94.8 on 600 points gives a step of 34.5 / 599 ≈
			// 0.0576.
			var step = (tempSup - tempInf) / (nOutputLength - 1);
			var index = 0;
            for (; index < nOutputLength; index++)
            {
                eTemperature[index] = tempInf + index * step;
            }
		    var meanStep = 0.0f;
			var k = 0;
			tmpData[k] = x[1] - x[0];
			for (index = 1; index < xLength - 2; index++)
			{
				float tmp = x[index + 1] - x[index];
				// Only positive steps under three times the first step enter the mean, so the
				// large steps at the extrapolated tail and any zero steps are left out.
				if (tmp < 3f * tmpData[k] && tmp > 0.0)
				{
					k++;
					tmpData[k] = tmp;
					meanStep += tmp;
				}
			}
			meanStep /= k;
			// The neighbour distance uses at least the grid step, even when the input is denser
			// than the grid.
			if (meanStep < 0.5 * step)
			{
				meanStep = step;
			}
			var p = 2 * nNeighbors * meanStep;
			var tmpValueIndex = 0;
			var gridTemp = eTemperature[0];
			var tempDiff = 0.0f;
			eFluorescence[0] = y[0];

			for (index = 1; index < nOutputLength-1; index++)
			{
				float weightSum = 0.0f;
				float weightedSum = 0.0f;
				gridTemp = eTemperature[index];
				var judgeFlag4 = false;
				tmpValueIndex = 0;
				
				while (!judgeFlag4)
				{
					// Finds the first input temperature above the grid point; the grid point then
					// lies between that sample and the one before it.
					if (tmpValueIndex >= xLength - 1)
					{
						tmpValueIndex = xLength - 1;
						judgeFlag4 = true;
					}
					else
					{
						tempDiff = gridTemp - x[tmpValueIndex];
						if (tempDiff < 0.0)
						{
							judgeFlag4 = true;
						}
						else
						{
							tmpValueIndex++;
						}
					}
				}

                var leftIndex = tmpValueIndex - 1;
				if (tmpValueIndex == xLength - 1)
				{
					leftIndex = tmpValueIndex - 1;
				}
				if (leftIndex < 0)
				{
					leftIndex = 0;
					tmpValueIndex = 1;
				}
                var leftGap = gridTemp - x[leftIndex];
                var rightGap = x[tmpValueIndex] - gridTemp;

				weightSum = 1;
                // Two input temperatures that coincide would divide by about zero, so the previous
                // output value is repeated instead.
                if (leftGap + rightGap < 0.00001)
                {
                    eFluorescence[index] = eFluorescence[index - 1];
                    continue;
                }

                weightedSum = y[leftIndex] + leftGap * (y[tmpValueIndex] - y[leftIndex]) /
                (leftGap + rightGap);

				judgeFlag4 = false;
				k = 0;
				while (!judgeFlag4)
				{
					if (k>2*nNeighbors)
					{
						judgeFlag4 = true;
					}
					else
					{
						var _index = leftIndex - k;
                    
						if (_index < 0)
						{
							judgeFlag4 = true;
						}
						else
						{
							tempDiff = x[_index] - gridTemp;
							if (-tempDiff < p)
							{
								var weight = 1 + tempDiff / p;
								weightSum += weight;
								weightedSum += weight * y[_index];
							}
							k++;
						}
					}
				}
				
				var judgFlag2 = false;
				k = 0;
				while (!judgFlag2)
				{
					if (k>2*nNeighbors)
					{
						judgFlag2 = true;
					}
					else
					{
						var _index2 = tmpValueIndex + k;
						if (_index2 > xLength - 1)
						{
							judgFlag2 = true;
						}
						else
						{
							tempDiff = x[_index2] - gridTemp;
							if (tempDiff < p)
							{
								var weight = 1 - tempDiff / p;
								weightSum += weight;
								weightedSum += weight * y[_index2];
							}
							k++;
						}
					}
				}
                
				if (weightSum==0)
				{
					eFluorescence[index] = eFluorescence[index - 1];
				}
				else
				{
                    eFluorescence[index] = weightedSum / weightSum;
                }
            }

			// The last grid point repeats the one before it.
			eFluorescence[nOutputLength-1] = eFluorescence[nOutputLength-2];
			
            for (tmpValueIndex = 0; tmpValueIndex < nOutputLength; tmpValueIndex++)
            {
                y3[tmpValueIndex] = eFluorescence[tmpValueIndex];
            }

            //check the spectral noise of the data
			b = QualifySpectralData( y3 ); 
			if (!b )
			{
				bNoisyWell = true;
			}
			var hFilter = HannWindow(nWindowLength);
            //smooth with a Hann window
			eFluorescence = _curculator.fir1D(hFilter, y3);

            //shift the minimum to zero
			var minFluo = _curculator.FindMin(eFluorescence);
            for (tmpValueIndex = 0; tmpValueIndex < eFluorescence.Length; tmpValueIndex++)
            {
                eFluorescence[tmpValueIndex] = eFluorescence[tmpValueIndex] - minFluo;
            }
			return b;
		}

        /// <summary>
        /// Places the data in the real slots of an interleaved real/imaginary buffer sized to the
        /// next power of two and scales it so the peak becomes 5000. It then measures the RMS
        /// difference between the amplitude and its Hann-smoothed version over the second quarter
        /// of the buffer. A result above spectralNoiseThreshold sets errorCode to -1004 and returns
        /// false.
        /// </summary>
        private bool QualifySpectralData(float[] equalFData)
		{
			var flag = true;
			var dataLength = equalFData.Length;
			// Always adds a doubling: 1000 points give 1024, but exactly 1024 points give 2048.
			var log2Length = (int)(System.Math.Log( dataLength ) / System.Math.Log(2.0)) + 1;
			var fftLength = 1;
            //get the next power of 2 above the data length
            for (var index = 0; index < log2Length; index++)
            {
                fftLength *= 2;
            }
		    var halfLength = fftLength / 2;
			var quarterLength = (int)(((float)fftLength) / 4.0);
			var data = new double[2 * fftLength];


            for (var index = 0; index < 2 * fftLength; index++)
            {
                data[index] = 0.0;
            }
		    for (var index = 0; index < dataLength; index++)
			{
				var realIndex = 2 * index;
				data[realIndex] = equalFData[index];
			}
			var indexMax1 = IndexMax(data);
			// Scaling to a fixed peak of 5000 makes the noise figure comparable between wells of
			// different brightness.
			var renormFactor = 5000.0 / indexMax1[1];
            for (var index = 0; index < 2 * fftLength; index++)
			{
				data[index] = renormFactor * data[index];
			}

            flag = true;
		    var equalAmp = new float[dataLength];
			for (var index = 0; index < dataLength; index++)
			{
				var realIndex = 2 * index;
				equalAmp[index] = (float)System.Math.Sqrt(data[realIndex] * data[realIndex] + data[realIndex + 1] * data[realIndex + 1]);
			}
			var nnsHanningKernel = HannWindow(nWindowLength);
            //turn the signal intensity to smoothed signal intensity
			var smoothedAmp = _curculator.fir1D(nnsHanningKernel, equalAmp);
			// The noise figure is this well's own.
			sSigma = 0.0f;
			for (var index = quarterLength; index < halfLength; index++)
			{
                double tmp = equalAmp[index] - smoothedAmp[index];
                sSigma = sSigma + (float)(tmp * tmp);
			}
			sSigma = (float)System.Math.Sqrt(sSigma / (quarterLength - 1));
    	    if ((int)sSigma > spectralNoiseThreshold)
			{
				if (bDebug)
				{
					Console.WriteLine(new StringBuilder().Append("QualifySpectralData spectral noise sigma:"
						).Append(sSigma));
				}
				errorCode = (-1004);
				flag = false;
			}
			else
			{
			    flag = true;
			}
			return flag;
		}

		/// <summary>
		/// Returns {index, value} of the first greatest element; the index is -1 if no value
		/// exceeds -1e12.
		/// </summary>
		private double[] IndexMax(double[] signal)
		{
			int i2 = signal.Length;
			var result = new double[2];
			var tmp = -1000000000000.0;
			var i = -1;
			for (var j = 0; j < i2; j++)
			{
				if (signal[j] > tmp)
				{
					tmp = signal[j];
					i = j;
				}
			}
			result[0] = i;
			result[1] = tmp;
			return result;
		}
		
		/// <summary>
		/// Hann window normalised to sum 1, so filtering keeps the signal level. NSamples must be
		/// at least 2, because of the division by NSamples - 1.
		/// </summary>
		private float[] HannWindow(int NSamples)
		{
			var pHann = new float[NSamples];
			var dPi = 3.1415926535;
			for (var index = 0; index <= NSamples - 1; index++)
			{
				pHann[index] = (float)(0.5 * (1.0 - System.Math.Cos(2.0 * dPi * index
					/ (NSamples - 1))));
			}
			double dSum = 0.0;
			var index_1 = 0;
			while (index_1 <= NSamples - 1)
			{
				dSum += pHann[index_1];
				index_1++;
			}
			for (var index = 0; index <= NSamples - 1; index++)
			{
				pHann[index] = (float)(pHann[index] / dSum);
			}
			return pHann;
		}

		public float[] getAEnvelope()
		{
			return aEnvelope;
		}

		public float[][] getConditionedFluorescence()
		{
			return conditionedFluorescence;
		}

		public float[][] getConditionedTemperature()
		{
			return conditionedTemperature;
		}

		public int[][] getDataPlateMask()
		{
			// Hands out a copy, so callers cannot change the stored mask.
			return _curculator.MatrixCopy(dataPlateMask);
		}

		public float getDefaultXHigh()
		{
			return defaultXHigh;
		}

		public float getDefaultXLow()
		{
			return defaultXLow;
		}

		public float[][] getDifferentialMeltCurves()
		{
			return differentialMeltCurves;
		}

		public float[] getEF()
		{
			return eF;
		}

		public float[] getEFluorescence()
		{
			return eFluorescence;
		}

		public float getEmptyWellRatio()
		{
			return emptyWellRatio;
		}

		public float[] getEPFWHM()
		{
			return _curculator.VCopy(ePFWHM);
		}

		public float[] getEPFWHMFall()
		{
			return _curculator.VCopy(ePFWHMFall);
		}

		public float[] getEPLeftMin()
		{
			return _curculator.VCopy(ePLeftMin);
		}

		public float[] getEPLeftShoulderT()
		{
			return _curculator.VCopy(ePLeftShoulderT);
		}

		public float[] getEPPeakHeight()
		{
			return _curculator.VCopy(ePPeakHeight);
		}

		public float[] getEPRightBound()
		{
			// Unlike most peak getters, this returns the stored array itself, not a copy.
			return ePRightBound;
		}

		public float[] getEPRightMin()
		{
			return _curculator.VCopy(ePRightMin);
		}

		public float[] getEPRightShoulderT()
		{
			return _curculator.VCopy(ePRightShoulderT);
		}

		public int getErrorCode()
		{
			return errorCode;
		}

		public int[] getErrorVector()
		{
			return errorVector;
		}

		public float[] getESLeftMin()
		{
			return _curculator.VCopy(eSLeftMin);
		}

		public float[] getESPeakHeight()
		{
			return _curculator.VCopy(eSPeakHeight);
		}

		public float[] getESRightMin()
		{
			return _curculator.VCopy(eSRightMin);
		}

		public float[] getESTm()
		{
			return _curculator.VCopy(eSTm);
		}

		public float[] getET()
		{
			return eT;
		}

		public float[] getETemperature()
		{
			return eTemperature;
		}

		public float[] getFEnvelope()
		{
			return fEnvelope;
		}

		public float getFWHMModifier()
		{
			return fWHMModifier;
		}

		public int[] getIEnvelope()
		{
			return iEnvelope;
		}

		public int getNOutputLength()
		{
			return nOutputLength;
		}

		public float getNTCThreshold()
		{
			return nTCThreshold;
		}

		public float getPeakRightEdgeLevel()
		{
			return peakRightEdgeLevel;
		}

		public float[][] getRawFluorescence()
		{
			return rawFluorescence;
		}

		public float[][] getRawTemperature()
		{
			return rawTemperature;
		}

		public float getSecondaryPeakDetectThreshold()
		{
			return secondaryPeakDetectThreshold;
		}

		public int getSpectralNoiseThreshold()
		{
			return spectralNoiseThreshold;
		}

		public string getStrDirectory()
		{
			return strDirectory;
		}

		public string getStrFileName()
		{
			return strFileName;
		}

		public float[] getTEnvelope()
		{
			return tEnvelope;
		}

		public float[] getTm()
		{
			return _curculator.VCopy(eTm);
		}

		public float getTransitionRegionFactor()
		{
			return transitionRegionFactor;
		}

		public void setAEnvelope(float[] envelope)
		{
			aEnvelope = envelope;
		}

		public void setBDebug(bool debug)
		{
			bDebug = debug;
		}

		public void setConditionedFluorescence(float[][] conditionedFluorescence)
		{
			this.conditionedFluorescence = conditionedFluorescence;
		}

		public void setConditionedTemperature(float[][] conditionedTemperature)
		{
			this.conditionedTemperature = conditionedTemperature;
		}

		public void setDataPlateMask(int[][] dataPlateMask)
		{
			this.dataPlateMask = _curculator.MatrixCopy(dataPlateMask);
		}

		public void setEF(float[] ef)
		{
			eF = ef;
		}

		public void setEFluorescence(float[] fluorescence)
		{
			eFluorescence = fluorescence;
		}

		public void setEmptyWellRatio(float emptyWellRatio)
		{
			this.emptyWellRatio = emptyWellRatio;
		}

		public void setEPFWHM(float[] epfwhm)
		{
			ePFWHM = epfwhm;
		}

		public void setEPFWHMFall(float[] fall)
		{
			ePFWHMFall = fall;
		}

		public void setEPLeftMin(float[] leftMin)
		{
			ePLeftMin = _curculator.VCopy(leftMin);
		}

		public void setEPLeftShoulderT(float[] leftShoulderT)
		{
			ePLeftShoulderT = _curculator.VCopy(leftShoulderT);
		}

		public void setEPPeakHeight(float[] peakHeight)
		{
			ePPeakHeight = peakHeight;
		}

		public void setEPRightBound(float[] rightBound)
		{
			ePRightBound = rightBound;
		}

		public void setEPRightMin(float[] rightMin)
		{
			ePRightMin = _curculator.VCopy(rightMin);
		}

		public void setEPRightShoulderT(float[] rightShoulderT)
		{
			ePRightShoulderT = _curculator.VCopy(rightShoulderT);
		}

		public void setESLeftMin(float[] leftMin)
		{
			eSLeftMin = _curculator.VCopy(leftMin);
		}

		public void setESPeakHeight(float[] peakHeight)
		{
			eSPeakHeight = _curculator.VCopy(peakHeight);
		}

		public void setESRightMin(float[] rightMin)
		{
			eSRightMin = _curculator.VCopy(rightMin);
		}

		public void setESTm(float[] tm)
		{
			eSTm = _curculator.VCopy(tm);
		}

		public void setET(float[] et)
		{
			eT = et;
		}

		public void setETemperature(float[] temperature)
		{
			eTemperature = temperature;
		}

		public void setETm(float[] tm)
		{
			eTm = _curculator.VCopy(tm);
		}

		public void setFEnvelope(float[] envelope)
		{
			fEnvelope = envelope;
		}

		public void setFWHMModifier(float modifier)
		{
			fWHMModifier = modifier;
		}

		public void setIEnvelope(int[] envelope)
		{
			iEnvelope = envelope;
		}

		public void setNTCThreshold(float threshold)
		{
			nTCThreshold = threshold;
		}

		public void setPeakRightEdgeLevel(float peakRightEdgeLevel)
		{
			this.peakRightEdgeLevel = peakRightEdgeLevel;
		}

		public void setRawFluorescence(float[][] rawFluorescence)
		{
			this.rawFluorescence = rawFluorescence;
		}

		public void setRawTemperature(float[][] rawTemperature)
		{
			this.rawTemperature = rawTemperature;
		}

		public void setRunMode1(bool runMode1)
		{
			this.runMode1 = runMode1;
		}

		public void setRunMode2(bool runMode2)
		{
			this.runMode2 = runMode2;
		}

		public void setSecondaryPeakDetectThreshold(float secondaryPeakDetectThreshold)
		{
			this.secondaryPeakDetectThreshold = secondaryPeakDetectThreshold;
		}

		public void setSpectralNoiseThreshold(int spectralNoiseThreshold)
		{
			this.spectralNoiseThreshold = spectralNoiseThreshold;
		}

		public void setStrDirectory(string strDirectory)
		{
			this.strDirectory = strDirectory;
		}

		public void setStrFileName(string strFileName)
		{
			this.strFileName = strFileName;
		}

		public void setTEnvelope(float[] envelope)
		{
			tEnvelope = envelope;
		}

		public void setTransitionRegionFactor(float transitionRegionFactor)
		{
			this.transitionRegionFactor = transitionRegionFactor;
		}

		public float getPrimerTm()
		{
			return primerTm;
		}

		public void setPrimerTm(float primerTm)
		{
			this.primerTm = primerTm;
		}

		public float[] getETTm()
		{
			return eTTm;
		}

		public float[] getETPeakHeight()
		{
			return eTPeakHeight;
		}

		public float[] getETLeftMin()
		{
			return eTLeftMin;
		}

		public float[] getETRightMin()
		{
			return eTRightMin;
		}

		public void setETTm(float[] tm)
		{
			eTTm = tm;
		}

		public void setETPeakHeight(float[] peakHeight)
		{
			eTPeakHeight = peakHeight;
		}

		public void setETLeftMin(float[] leftMin)
		{
			eTLeftMin = leftMin;
		}

		public void setETRightMin(float[] rightMin)
		{
			eTRightMin = rightMin;
		}
	}
}
