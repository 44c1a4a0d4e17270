/*
 * Derives, from one plate's per-well melt-peak features, one temperature range covering melting, a
 * pre-melt and a post-melt window beside it, and a nominal control well chosen from the wells' Tm
 * values. The constructor numbers plate positions into data rows, stores the curves, takes the
 * peak feature arrays from an HRMGenotyperDataConditioner and then runs CalculateMeltRegion, so
 * all results exist once construction ends. CalculateMeltRegion gives each qualifying well a low
 * and high bound and merges them into the widest range. It then turns that range into window
 * temperatures taken from the first curve's temperature axis.
 */
using System;
using Qualero.LineGene.Algorithms.Commons;

namespace Qualero.LineGene.Algorithms.HRM
{
    public class HRMGenotyperMeltRegionAnalyzer 
    {
        /// <summary>
        /// Per-well peak features from the conditioner; CalculateMeltRegion compares each eS value
        /// with its eP counterpart to decide whether a well's range must also cover a second peak.
        /// </summary>
        float[] eTm;
        float[] ePPeakHeight;
        float[] ePFWHM;
        float[] ePFWHMFall;
        float[] ePLeftShoulderT;
        float[] ePRightShoulderT;
        float[] ePLeftMin;
        float[] ePRightMin;
        float[] ePRightBound;
        float[] eSTm;
        float[] eSPeakHeight;
        float[] eSLeftMin;
        float[] eSRightMin;
        /// <summary>
        /// nTCThreshold is compared with a well's FWHM fall in decibels, and
        /// secondaryPeakDetectThreshold with the eS to eP peak-height ratio.
        /// </summary>
        float nTCThreshold;
        float secondaryPeakDetectThreshold;
        float peakRightEdgeLevel;
        /// <summary>
        /// nominalControl holds the data row of the chosen control well and nominalControlIndex its
        /// position in plateWells. Each setter changes one without the other.
        /// </summary>
        int nominalControl;
        int nominalControlIndex;
        /// <summary>
        /// Filled in visiting order: entry m holds a visited position's data row, and tmWells entry
        /// m holds that row's eTm.
        /// </summary>
        int[] plateWells;
        float[] tmWells;
        /// <summary>
        /// dataIndices maps each plate position to its data row, or to -1 when it holds none.
        /// </summary>
        int[][] dataPlateMask;
        int[][] dataIndices;
        float defaultXLow;
        float defaultXHigh;
        float[] preMeltInterval;
        float[] postMeltInterval;
        CommonCaculator _curculator;

       

        private int nWells;
        private int nWellRows;
        private int nWellColumns;
        private int[][] plateMask;
        private float[][] fluorescence;
        private float[][] temperature;

        /// <summary>
        /// 构造函数
        /// </summary>

        public HRMGenotyperMeltRegionAnalyzer(double[][] fluorescence, double[][] temperature,
            HRMGenotyperDataConditioner dataConditioner
            )
        {
            _curculator = new CommonCaculator();

            // The layout requested here is 8 rows by 12 columns, and nWellRows and nWellColumns
            // are read from it, not from the number of curves.
            int[][] initialMask = _curculator.InitI2(8, 12,1);
            preMeltInterval = _curculator.Zeros1(2);
            postMeltInterval = _curculator.Zeros1(2);

            nWells = temperature.Length;
            nWellRows = initialMask.Length;
            nWellColumns = initialMask[0].Length;
            plateWells = _curculator.ZerosI1( nWells);
            tmWells = _curculator.Zeros1( nWells );
            dataIndices = _curculator. ZerosI2(nWellRows, nWellColumns );
            dataIndices = _curculator.MatrixSMultAddI( dataIndices, 1, -1 );
            plateMask = _curculator.ZerosI2( nWellRows, nWellColumns );
            int k = 0;
            dataPlateMask = _curculator.InitI2( nWellRows, nWellColumns, 1 );
            // Positions with a positive dataPlateMask get consecutive data rows in row-major
            // order. With every position enabled, row 0 column 3 becomes data row 3 and row 1
            // column 0 becomes data row 12.
            for ( int i = 0; i < nWellRows; i++ )
            {
                for ( int j = 0; j < nWellColumns; j++ )
                {
                    plateMask[i][j] = initialMask[i][j];

                    if ( dataPlateMask[i][j] > 0 )
                    {
                        dataIndices[i][j] = k;
                        k++;
                    }
                    else
                    {
                        dataIndices[i][j] = -1;
                    }
                }
            }
            this.temperature = _curculator.MatrixCopy(temperature);
            this.fluorescence = _curculator.MatrixCopy( fluorescence );

            this.eTm = dataConditioner.getTm();
            this.ePPeakHeight = dataConditioner.getEPPeakHeight();
            this.ePFWHM = dataConditioner.getEPFWHM();
            this.ePFWHMFall = dataConditioner.getEPFWHMFall();
            this.ePLeftShoulderT = dataConditioner.getEPLeftShoulderT();
            this.ePLeftMin = dataConditioner.getEPLeftMin();
            this.ePRightShoulderT = dataConditioner.getEPRightShoulderT();
            this.ePRightMin = dataConditioner.getEPRightMin();
            this.ePRightBound = dataConditioner.getEPRightBound();
            this.eSTm = dataConditioner.getESTm();
            this.eSPeakHeight = dataConditioner.getESPeakHeight();
            this.eSLeftMin = dataConditioner.getESLeftMin();
            this.eSRightMin = dataConditioner.getESRightMin();
            this.defaultXLow = dataConditioner.getDefaultXLow();
            this.defaultXHigh = dataConditioner.getDefaultXHigh();
            this.nTCThreshold = dataConditioner.getNTCThreshold();
            this.secondaryPeakDetectThreshold = dataConditioner.getSecondaryPeakDetectThreshold();
            this.peakRightEdgeLevel = dataConditioner.getPeakRightEdgeLevel();
            CalculateMeltRegion();
        }

        private void CalculateMeltRegion()
        {
            float minFall = _curculator.FindMin( ePFWHMFall );
            // Shifting every fall so the smallest becomes 0.1 keeps the logarithm defined and puts
            // the smallest well at -20 dB. Falls of 2.0, 2.5 and 3.1 become 0.1, 0.6 and 1.2,
            // which give -20, about -4.4 and about 1.6 dB.
            float[] adjFWHMFall = _curculator.VSMultAdd( ePFWHMFall, 1, -minFall + 0.1f );
            float[] fwhmFallDb = new float[nWells];
            for ( int i = 0; i < nWells; i++ )
            {
                fwhmFallDb[i] = (float) (20d * Math.Log10( adjFWHMFall[i] ));
            }

            // A ratio of 0 is used when either height is not positive, so such a well counts as
            // single-peaked. Heights of 0.3 and 1.2 give 0.25.
            float[] secondaryPrimaryRatio = new float[nWells];
            for ( int i = 0; i < nWells; i++ )
            {
                if ( ePPeakHeight[i] > 0 && eSPeakHeight[i] > 0 )
                {
                    secondaryPrimaryRatio[i] = eSPeakHeight[i] / ePPeakHeight[i];
                }
                else
                {
                    secondaryPrimaryRatio[i] = 0f;
                }
            }

            float[] Xlow = new float[nWells];
            float[] Xhigh = new float[nWells];

            int well = 0;
            int k = 0;
            int m = 0;
            for (int i = 0; i < nWellRows; i++ )
            {
                for ( int j = 0; j < nWellColumns; j++ )
                {
                    // Only enabled plate positions with data are visited, up to the wells the
                    // data holds. The counter well counts those positions, while k is the well's
                    // data row, and the two can differ.
                    if ( dataIndices[i][j] > -1 && dataIndices[i][j] < nWells && plateMask[i][j] == 1 )
                    {
                        k = dataIndices[i][j];
                        this.plateWells[m] = k;
                        this.tmWells[m] = this.eTm[k];
                        m++;
                        // Wells whose fall does not exceed nTCThreshold keep bounds of 0, and the
                        // default-range search below skips them.
                        if ( fwhmFallDb[well] > this.nTCThreshold )
                        {
                            // A small ratio means one peak, so the range runs from the eP left
                            // minimum to the eP right bound.
                            if ( secondaryPrimaryRatio[well] < this.secondaryPeakDetectThreshold )
                            {
                                Xlow[well] = this.ePLeftMin[k];
                                Xhigh[well] = this.ePRightBound[k];
                            }
                            else
                            {
                                // A significant eS peak stretches the range to cover it: on the
                                // low side when its Tm is below eTm, and on the high side
                                // otherwise.
                                if ( eSTm[k] < eTm[k] )
                                {
                                    Xlow[well] = this.eSLeftMin[k];
                                    Xhigh[well] = this.ePRightBound[k];
                                }
                                else
                                {
                                    Xlow[well] = this.ePLeftMin[k];
                                    Xhigh[well] = this.eSRightMin[k];
                                }
                            }
                        }
                        well = well + 1;
                    }
                }
            }

		/*
		 * Store range for default
		 */
            defaultXLow = 100;
            defaultXHigh = 65;
            // Starting low at 100 and high at 65 lets any positive bound replace them, leaving the
            // lowest Xlow and highest Xhigh. If no well contributed, low stays above high and the
            // fallback below runs, giving 65 up to the first curve's last temperature.
            for ( int i = 0; i < nWells; i++ )
            {
                if ( Xlow[i] > 0 && Xlow[i] < defaultXLow )
                    defaultXLow = Xlow[i];
                if ( Xhigh[i] > 0 && Xhigh[i] > defaultXHigh )
                    defaultXHigh = Xhigh[i];
            }

            //超容差范围判断
            if ( defaultXLow >= defaultXHigh )
            {
                defaultXLow = 65;
                defaultXHigh = temperature[0][temperature[0].Length - 1];
            }
            //范围不能为负值
            if ( defaultXLow < 0 )
                defaultXLow = 65;

            //取开始温度
            int idxLow = _curculator.GetIndex( temperature[0], defaultXLow );
            // The pre-melt window is sampled 15 to 5 points below the start of melting, so idxLow
            // must be at least 15 to stay inside the temperature array.
            if ( idxLow < 15 )
                idxLow = 15;
            // With idxLow 40 the window spans readings 25 to 35 of the first curve. An idxLow of
            // 10 is raised to 15, which gives readings 0 and 10.
            this.preMeltInterval[0] = this.temperature[0][idxLow - 15];
            this.preMeltInterval[1] = this.temperature[0][idxLow - 5];

            //取结束温度
            int idxHigh = _curculator.GetIndex( temperature[0], defaultXHigh );
            // The post-melt window is sampled 5 to 15 points above the end of melting, so idxHigh
            // must stay at least 15 points before the end of the array.
            if ( idxHigh > this.temperature[0].Length - 16 )
                idxHigh = temperature[0].Length - 16;

            // With 200 readings idxHigh is at most 184, so the window spans at most readings 189
            // to 199, the last reading.
            this.postMeltInterval[1] = this.temperature[0][idxHigh + 15];
            this.postMeltInterval[0] = this.temperature[0][idxHigh + 5];

            //根据Tm决定标准品
            float[] meanTm = _curculator.IndexMean( tmWells );
            // The first element of IndexMean's result is truncated to an int and used as a
            // position in plateWells, so it has to lie between 0 and nWells-1.
            int nc = (int)meanTm[0];
            this.nominalControl = this.plateWells[nc];
            this.nominalControlIndex = nc;
        }

        /**
         * Gets the post-melt interval on the temperature axis within which
         * post-melt background subtraction, if indicated, should occur.
         * The first and second values are the lower and higher temperatures, 
         * respectively. 
         * 
         * @return
         */
        public float[] getPostMeltInterval()
        {
            return _curculator.VCopy( postMeltInterval );
        }

        /**
         * Gets the pre-melt interval on the temperature axis within which
         * pre-melt background subtraction, if indicated, should occur.
         * The first and second values are the lower and higher temperatures, 
         * respectively. 
         * 
         * @return
         */
        public float[] getPreMeltInterval()
        {
            return _curculator.VCopy( preMeltInterval );
        }

        /**
         * Gets the index of the nominal control genotype.
         * 
         * @return
         */
        public int getNominalControl()
        {
            return nominalControl;
        }

        /// <summary>
        /// Replaces the value computed in CalculateMeltRegion; nominalControlIndex is left as it
        /// was.
        /// </summary>
        public void setNominalControl( int nominalControl )
        {
            this.nominalControl = nominalControl;
        }
        /**
         * Gets the position of the nominal control genotype in the plate.
         * 
         * @return
         */
        public int getNominalControlIndex()
        {
            return nominalControlIndex;
        }

        /**
         * Set the position of the nominal control genotype in the plate.
         * @param nominalControlIndex
        */
        public void setNominalControlIndex( int nominalControlIndex )
        {
            this.nominalControlIndex = nominalControlIndex;
        }

    }
}
