/*
 * Numeric helpers on float and Int32 arrays. They create zeroed and filled arrays, copy vectors
 * and jagged matrices, and apply scalar multiply and offset. They find minima, maxima and the
 * element nearest the mean. They also filter a signal with a window: diff1D gives a negated,
 * extrapolated-edge finite difference and fir1D a normalized moving average. ZeroXing returns the
 * sample indices where a signal changes sign. Several helpers build on others: ZeroXing on VCopy
 * and ZerosI1, the GetIndex and IndexMean pairs on IndexMin, and the matrix helpers on ZerosI2 or
 * Zeros2. Matrix helpers take the column count from row 0, so inputs must be rectangular.
 */
using System;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CommonCaculator
    {
        /// <summary>
        /// Returns a new zero-filled array of nSamples elements.
        /// </summary>
        public Int32[] ZerosI1(Int32 nSamples)
        {
            Int32[] data = new Int32[nSamples];
            for (int i = 0; i < nSamples; i++)
                data[i] = 0;
            return data;
        }

        public float[] Zeros1(Int32 nSamples)
        {
            float[] data = new float[nSamples];
            for (int i = 0; i < nSamples; i++)
                data[i] = 0;
            return data;
        }

        /// <summary>
        /// Each row is its own array, so writing to one row never changes another.
        /// </summary>
        public float[][] Zeros2(Int32 nRows, Int32 nColumns)
        {
            float[][] data = new float[nRows][];
            for (int i = 0; i < nRows; i++)
            {
                float[] data1 = new float[nColumns];
                data[i] = data1;
            }
            return data;
        }

        public Int32[][] ZerosI2(Int32 nRows, Int32 nColumns)
        {
            Int32[][] data = new Int32[nRows][];
            for (int i = 0; i < nRows; i++)
            {
                Int32[] data1 = new Int32[nColumns];
                data[i] = data1;

            }
            return data;
        }

        /// <summary>
        /// Builds an nRows by nColumns jagged matrix with every cell set to nValue.
        /// </summary>
        public Int32[][] InitI2(Int32 nRows, Int32 nColumns, Int32 nValue)
        {
            Int32[][] data = ZerosI2(nRows, nColumns);
            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                {
                    data[i][j] = nValue;
                }
            }
            return data;
        }

        /// <summary>
        /// Scans every row up to the length of row 0 and returns the smallest value; an empty outer
        /// array throws.
        /// </summary>
        public float FindMin(float[][] fData)
        {
            Int32 nRows = fData.Length;
            Int32 nColumns = fData[0].Length;

            float fValue = fData[0][0];
            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                    if (fData[i][j] < fValue)
                        fValue = fData[i][j];
            }
            return fValue;

        }

        /// <summary>
        /// Returns { index, value } of the maximum. The comparison is strict, so on ties the first
        /// index is kept. An empty array throws at signal[0].
        /// </summary>
        public Int32[] IndexMax(Int32[] signal)
        {
            Int32 nLength = signal.Length;
            Int32[] output = new Int32[2];

            Int32 iValue = signal[0];
            Int32 nIndex = 0;

            for (int i = 0; i < nLength; i++)
                if (signal[i] > iValue)
                {
                    iValue = signal[i];
                    nIndex = i;
                }
            output[0] = nIndex;
            output[1] = iValue;
            return output;
        }

        /// <summary>
        /// Returns a full copy of the array, or null when it is null or empty.
        /// </summary>
        public float[] VCopy(float[] fSource)
        {
            if (fSource == null)
                return null;

            Int32 sStart = 0;
            Int32 sEnd = fSource.Length - 1;
            if (sEnd < 0)
                return null;

            Int32 nDest = sEnd - sStart + 1;
            float[] fDest = new float[nDest];
            for (int i = 0; i < nDest; i++)
                fDest[i] = fSource[sStart + i];

            return fDest;
        }

        /// <summary>
        /// Deep copy: the result shares no row arrays with inData.
        /// </summary>
        public Int32[][] MatrixCopy(Int32[][] inData)
        {
            Int32 nRows = inData.Length;
            Int32 nColumns = inData[0].Length;

            Int32[][] outData = new Int32[nRows][];
            outData = ZerosI2(nRows, nColumns);

            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                    outData[i][j] = inData[i][j];
            }

            return outData;
        }

        /// <summary>
        /// Copies the inclusive range sStart..sEnd. For example, sStart 2 and sEnd 4 gives three
        /// elements. It returns null for a null source, a negative end or an end before the start.
        /// </summary>
        public float[] VCopy(float[] fSource, Int32 sStart, Int32 sEnd)
        {
            if (fSource == null)
                return null;

            if ((sEnd < 0) || (sEnd < sStart))
                return null;

            Int32 nDest = sEnd - sStart + 1;
            float[] fDest = new float[nDest];
            for (int i = 0; i < (sEnd - sStart + 1); i++)
                fDest[i] = fSource[sStart + i];
            return fDest;
        }

        //Multiply row or column vector by a scalar
        public float[] VSMult(float[] fData, float scalar)
        {
            Int32 nLength = fData.Length;
            float[] output = new float[nLength];

            for (int i = 0; i < nLength; i++)
                output[i] = fData[i] * scalar;
            return output;
        }

        //Performs a 1 dimensional finite difference operation on a signal with the supplied window.
        public float[] diff1D(float[] window, float[] signal)
        {
            Int32 nWindow = window.Length;
            Int32 nLength = signal.Length;

            float[] output = new float[nLength];

            // An odd window is used as given. An even window is split around an inserted centre
            // weight of 0; for example, [a,b,c,d] becomes [a,b,0,c,d]. Either way the mask has
            // 2*shift+1 weights.
            Int32 nEvenOdd = nWindow % 2;
            float[] mask;
            Int32 shift;
            if (nEvenOdd > 0)
            {
                shift = nWindow / 2;
                mask = new float[nWindow];
                for (int i = 0; i < nWindow; i++)
                    mask[i] = window[i];
            }
            else
            {
                shift = nWindow / 2;
                mask = new float[nWindow + 1];
                mask[shift] = 0;
                for (int i = 0; i < shift; i++)
                {
                    mask[i] = window[i];
                    mask[shift + 1 + i] = window[shift + i];
                }
                nWindow = nWindow + 1;
            }

            // Pads shift zeros on each side so that the window can be centred on every sample.
            float[] q = new float[nLength + 2 * shift];

            for (int i = 0; i < nLength + 2 * shift; i++)
                q[i] = 0;

            for (int i = 0; i < nLength; i++)
                q[shift + i] = signal[i];

            // The mask is applied without reversal and the sum is negated. With window [-1,0,1],
            // output[j] = signal[j-1] - signal[j+1].
            for (int j = 0; j < nLength; j++)
            {
                float v = 0;
                for (int k = -shift; k <= shift; k++)
                    v = v + (q[shift + k + j] * mask[shift + k]);
                output[j] = (-v);
            }

            //stich the boundaries
            for (int j = 0; j <= shift; j++)
            {
                output[shift - j] = 2 * output[shift - j + 1] - output[shift - j + 2];
                output[nLength - 1 - shift + j] = 2 * output[nLength - 1 - shift + j - 1] - output[nLength - 1 - shift + j - 2];
            }

            return output;
        }


        //Performs a zero crossing analysis
        public Int32[] ZeroXing(float[] z, Int32 nStart, Int32 nEnd)
        {
            Int32[] outputsd = null;
            Int32[] outputs;
            // Works on the inclusive subrange nStart..nEnd, and reports indices in the coordinates
            // of the full array z.
            float[] signal = VCopy(z, nStart, nEnd);

            Int32 nLenth = signal.Length;

            Int32[] outputTmp = ZerosI1(nLenth);

            bool flag = false;
            Int32 iValue = 0;

            // Skips leading exact zeros so that the starting sign comes from the first non-zero
            // sample.
            while (flag == false)
            {
                if (signal[iValue] == 0)
                    iValue++;
                else
                    flag = true;
            }

            bool bFlag;
            if (signal[iValue] > 0)
                bFlag = true;
            else
                bFlag = false;

            Int32 nStartPoint = 0;

            bool flagq = false;
            iValue = 1;

            // From index 1 onward, a sign change records whichever of the two samples around it
            // has the smaller magnitude. For example, 3 then -1 records the -1 sample, and 1 then
            // -3 records the 1 sample.
            while (flagq == false)
            {
                if (iValue > nLenth - 1)
                    flagq = true;
                else if (signal[iValue] == 0)
                {
                    // An exact zero records its own index and leaves the current sign state
                    // unchanged, so the sign change after it records the same index again.
                    outputTmp[nStartPoint] = nStart + iValue;
                    iValue++;
                    nStartPoint++;
                }
                else if (bFlag == true)
                {
                    if (signal[iValue] < 0)
                    {
                        if (Math.Abs(signal[iValue]) < Math.Abs(signal[iValue - 1]))
                            outputTmp[nStartPoint] = nStart + iValue;
                        else
                            outputTmp[nStartPoint] = nStart + iValue - 1;
                        nStartPoint++;
                        bFlag = false;
                        iValue++;
                    }
                    else
                        iValue++;
                }
                else
                {
                    if (signal[iValue] > 0)
                    {
                        if (Math.Abs(signal[iValue]) < Math.Abs(signal[iValue - 1]))
                            outputTmp[nStartPoint] = nStart + iValue;
                        else
                            outputTmp[nStartPoint] = nStart + iValue - 1;

                        nStartPoint++;
                        bFlag = true;
                        iValue++;
                    }
                    else
                        iValue++;
                }

            }

            // Keeps only the slots that were filled; VCopy with an end of nStartPoint-1 gives
            // nStartPoint entries.
            Int32[] outputT = VCopy(outputTmp, 0, nStartPoint - 1);

            Int32 nLenthOut = outputT.Length;
            outputs = ZerosI1(nLenthOut);

            outputs[0] = outputT[0];
            nStartPoint = 0;
            Int32 oldValue = outputs[0];

            // Removes consecutive duplicate indices, such as those left when a zero sample and the
            // sign change after it both record the same index.
            for (int i = 1; i < outputT.Length; i++)
            {
                Int32 newValue = outputT[i];
                if (newValue == oldValue)
                {
                    oldValue = newValue;
                }
                else
                {
                    nStartPoint++;
                    outputs[nStartPoint] = newValue;
                    oldValue = newValue;
                }
            }

            outputsd = VCopy(outputs, 0, nStartPoint);
            return outputsd;
        }


        /// <summary>
        /// Int32 version of the range copy, with the same inclusive bounds and null rules.
        /// </summary>
        public Int32[] VCopy(Int32[] fSource, Int32 sStart, Int32 sEnd)
        {
            if (fSource == null)
                return null;

            if ((sEnd < 0) || (sEnd < sStart))
                return null;

            Int32 nDest = sEnd - sStart + 1;
            Int32[] fDest = new Int32[nDest];
            for (int i = 0; i < (sEnd - sStart + 1); i++)
                fDest[i] = fSource[sStart + i];
            return fDest;
        }

        /// <summary>
        /// Smooths the signal with the window, normalized to unit sum, as a centred moving average.
        /// </summary>
        public float[] fir1D(float[] window, float[] signal)
        {
            Int32 nWindow = window.Length;
            Int32 nLength = signal.Length;

            float[] output = new float[nLength];

            Int32 nEvenOdd = nWindow % 2;
            float[] mask;
            Int32 shift;
            if (nEvenOdd > 0)
            {
                shift = nWindow / 2;
                mask = new float[nWindow];
                for (int i = 0; i < nWindow; i++)
                    mask[i] = window[i];
            }
            else
            {
                // An even window gets a centre weight of 1 inserted between its halves, unlike
                // diff1D, which inserts 0.
                shift = nWindow / 2;
                mask = new float[nWindow + 1];
                mask[shift] = 1;
                for (int i = 0; i < shift; i++)
                {
                    mask[i] = window[i];
                    mask[shift + 1 + i] = window[shift + i];
                }
                nWindow = nWindow + 1;
            }

            // Divides by the sum of the weights so that they add to 1. For example, [1,2,1]
            // becomes [0.25,0.5,0.25], and a constant signal keeps its level.
            float norm = 0;
            for (int i = 0; i < nWindow; i++)
                norm = norm + mask[i];

            norm = (float)(1.0 / norm);

            for (int i = 0; i < nWindow; i++)
                mask[i] = norm * mask[i];


            float[] q = new float[nLength + 2 * shift];

            for (int i = 0; i < nLength + 2 * shift; i++)
                q[i] = 0;

            for (int i = 0; i < nLength; i++)
                q[shift + i] = signal[i];

            for (int j = 0; j < nLength; j++)
            {
                float v = 0;
                for (int k = -shift; k <= shift; k++)
                    v = v + q[shift + k + j] * mask[shift + k];
                output[j] = v;
            }

            // The first and last shift+1 samples are copied unfiltered from the input, so the zero
            // padding never pulls the ends down.
            for (int j = 0; j <= shift; j++)
            {
                output[j] = signal[j];
                output[nLength - 1 - j] = signal[nLength - 1 - j];
            }

            return output;
        }


        /// <summary>
        /// Returns the smallest element; an empty array throws.
        /// </summary>
        public float FindMin(float[] fData)
        {
            float fValue = fData[0];
            for (int i = 0; i < fData.Length; i++)
                if (fData[i] < fValue)
                    fValue = fData[i];

            return fValue;
        }

        /// <summary>
        /// Returns a new array with each element times scalar plus offSet.
        /// </summary>
        public float[] VSMultAdd(float[] fData, float scalar, float offSet)
        {
            Int32 nLength = fData.Length;
            float[] output = new float[nLength];

            for (int i = 0; i < nLength; i++)
                output[i] = fData[i] * scalar + offSet;
            return output;
        }

        /// <summary>
        /// Integer version for a jagged matrix: each cell is times scalar plus offSet, in a new
        /// matrix.
        /// </summary>
        public Int32[][] MatrixSMultAddI(Int32[][] inData, Int32 scalar, Int32 offSet)
        {
            Int32 nRows = inData.Length;
            Int32 nColumns = inData[0].Length;

            Int32[][] outData = ZerosI2(nRows, nColumns);

            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                    outData[i][j] = inData[i][j] * scalar + offSet;
            }

            return outData;
        }

        public float[][] MatrixCopy(float[][] inData)
        {
            Int32 nRows = inData.Length;
            Int32 nColumns = inData[0].Length;

            float[][] outData = Zeros2(nRows, nColumns);

            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                    outData[i][j] = inData[i][j];
            }

            return outData;
        }

        /// <summary>
        /// Converts each double to float, so precision narrows.
        /// </summary>
        public float[][] MatrixCopy(double[][] inData)
        {
            Int32 nRows = inData.Length;
            Int32 nColumns = inData[0].Length;

            float[][] outData = Zeros2(nRows, nColumns);

            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                    outData[i][j] = (float)inData[i][j];
            }

            return outData;
        }

        /// <summary>
        /// Returns the index of the element closest to value, measured by absolute difference; on
        /// ties it is the first one.
        /// </summary>
        public Int32 GetIndex(float[] x, float value)
        {
            Int32 nValues = x.Length;
            float[] fTmp = new float[nValues];

            for (int i = 0; i < nValues; i++)
                fTmp[i] = Math.Abs(x[i] - value);

            float[] fOut = IndexMin(fTmp);

            return (Int32)fOut[0];
        }

        //Returns the value and valueat index of a minimum in a 1D array
        public float[] IndexMin(float[] signal)
        {
            Int32 nLength = signal.Length;
            float[] output = new float[2];

            // The sentinel start means values of 1e12 or more, or NaN, are never picked; if no
            // element is picked, the index stays -1. The index comes back as a float.
            float fValue = 1000000000000f;
            Int32 nIndex = -1;

            for (int i = 0; i < nLength; i++)
                if (signal[i] < fValue)
                {
                    fValue = signal[i];
                    nIndex = i;
                }
            output[0] = nIndex;
            output[1] = fValue;
            return output;
        }

        /// <summary>
        /// Returns { row, column, mean }: the mean of all cells and the position of the cell
        /// closest to it.
        /// </summary>
        public float[] IndexMean(float[][] signal)
        {
            Int32 nRows = signal.Length;
            Int32 nColu = signal[0].Length;

            float[] output = new float[3];

            float fTmp = 0;
            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColu; j++)
                    fTmp = fTmp + signal[i][j];
            }
            fTmp = fTmp / (nRows * nColu);

            Int32[] nIndex = GetIndex(signal, fTmp);

            output[0] = nIndex[0];
            output[1] = nIndex[1];
            output[2] = fTmp;

            return output;
        }



        /// <summary>
        /// Flattens row by row, so the flat index splits into row = index / columns and column =
        /// index % columns. For example, index 7 with 3 columns is row 2, column 1.
        /// </summary>
        public Int32[] GetIndex(float[][] x, float value)
        {
            Int32 nRows = x.Length;
            Int32 nColu = x[0].Length;

            Int32[] nOut = new Int32[2];

            float[] fTmp = new float[nRows * nColu];

            Int32 nTmp = 0;
            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColu; j++)
                {
                    fTmp[nTmp] = Math.Abs(x[i][j] - value);
                    nTmp++;
                }
            }

            float[] fOut = IndexMin(fTmp);

            nTmp = (Int32)fOut[0];

            nOut[0] = nTmp / nColu;
            nOut[1] = nTmp % nColu;

            return nOut;
        }

        //Returns the values and values at index of a mean in a 1D array
        public float[] IndexMean(float[] signal)
        {
            Int32 nLength = signal.Length;
            float[] output = new float[2];

            float fValue = 0;

            foreach (float i in signal)
                fValue = fValue + i;
            fValue = fValue / nLength;

            Int32 nIndex = GetIndex(signal, fValue);

            output[0] = nIndex;
            output[1] = fValue;

            return output;
        }

    }
}
