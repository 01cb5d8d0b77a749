/*
 * Keeps a sliding window of the last N samples in a ring buffer, with running sums so each new
 * sample updates the window mean and a spread estimate in constant time. AddValue overwrites the
 * oldest slot, adjusts both sums and returns the current mean. GetLastResult, GetSTD and
 * GetLastVal read the sums only once the window has filled. Every member that touches the shared
 * state locks on the instance, so writers and readers may run on different threads.
 */
using System;

namespace GraphComponent.Helpers
{
    public class DelayLine
    {
        private double m_dLastVal;
        private double m_dLastDispers;
        private int m_iDelayInd;
        private double[] m_vfDelayLine;
        /// <summary>
        /// Per-slot squared deviation of each sample from the window mean as it stood when that
        /// sample was added, so their sum only approximates the variance while the mean drifts.
        /// </summary>
        private double[] m_vfDeltaLine;
        /// <summary>
        /// Becomes true after the first full pass through the ring and stays true until Reset or
        /// Resize.
        /// </summary>
        private bool m_bCorrect;

        public DelayLine(int iLevelsCnt)
        {
            m_dLastVal = 0;
            m_dLastDispers = 0;
            m_vfDelayLine = new double[iLevelsCnt];
            m_vfDeltaLine = new double[iLevelsCnt];

            m_iDelayInd = 0;
            m_bCorrect = false;
        }
        public void Resize(int iNewLevelsCnt)
        {
            lock (this)
            {
                m_dLastVal = 0;
                m_dLastDispers = 0;
                m_vfDelayLine = new double[iNewLevelsCnt];
                m_vfDeltaLine = new double[iNewLevelsCnt];

                m_iDelayInd = 0;
                m_bCorrect = false;
            }
        }
        public void Reset()
        {
            lock (this)
            {
                m_dLastVal = 0;
                m_dLastDispers = 0;
                for (int i = 0; i < m_vfDelayLine.Length; m_vfDelayLine[i++] = 0) ;
                for (int i = 0; i < m_vfDeltaLine.Length; m_vfDeltaLine[i++] = 0) ;

                m_iDelayInd = 0;
                m_bCorrect = false;
            }
        }
        public bool IsDataReady { get { return m_bCorrect; } }
        public double AddValue(double dNextVal)
        {
            lock (this)
            {
                if (m_bCorrect)
                {
                    // Once the ring is full, the slot about to be overwritten holds the sample
                    // from N calls ago, so its contributions leave both sums before the new sample
                    // enters.
                    m_dLastVal -= m_vfDelayLine[m_iDelayInd];
                    m_dLastDispers -= m_vfDeltaLine[m_iDelayInd];
                }
                m_vfDelayLine[m_iDelayInd] = dNextVal;
                m_dLastVal += dNextVal;

                // Divides by the full length even while filling: with N = 4 and a first sample of
                // 8, the returned mean is 2.
                double dMeanVal = m_dLastVal / m_vfDelayLine.Length;
                dNextVal -= dMeanVal;
                dNextVal *= dNextVal;

                m_dLastDispers += m_vfDeltaLine[m_iDelayInd] = dNextVal;
                if (++m_iDelayInd >= m_vfDelayLine.Length)
                {
                    m_bCorrect = true;
                    m_iDelayInd = 0;
                }

                return dMeanVal;
            }
        }

        /// <summary>
        /// Returns double.PositiveInfinity until all data is available
        /// </summary>
        public double GetSTD()
        {
            double dDummy, std;
            GetLastResult(out dDummy, out std);
            return std;
        }
        /// <summary>
        /// Returns NaN until all data is available
        /// </summary>
        public double GetLastVal()
        {
            double val, dDummy;
            GetLastResult(out val, out dDummy);
            return val;
        }
        /// <summary>
        /// Output: value is double.NaN and std is double.PositiveInfinity until all data is available
        /// </summary>
        public void GetLastResult(out double value, out double std)
        {
            lock (this)
            {
                if (!m_bCorrect)
                {
                    value = double.NaN;
                    std = double.PositiveInfinity;
                    return;
                }

                // When noise is zero this class can produce STD == 0
                // We restrict minimum STD by small percent of value
                double check_std = Math.Sqrt(m_dLastDispers / m_vfDeltaLine.Length);
                // Floor for the spread: with a mean of 1000 and identical samples, check_std is 0
                // but the result becomes 0.005.
                double check_mean = Math.Abs(5e-6 * m_dLastVal / m_vfDeltaLine.Length);

                std = Math.Max(check_std, check_mean);
                value = m_dLastVal / m_vfDeltaLine.Length;
            }
        }
    }
}
