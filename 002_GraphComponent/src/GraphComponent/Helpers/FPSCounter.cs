/*
 * Measures an event rate from the timestamps of the last N calls to Action, held in a ring buffer
 * whose pointer is advanced before each write.
 */
using System;

namespace GraphComponent.Helpers
{
    class FPSCounter
    {
        DateTime[] m_vTimes;
        uint m_nCurIzmerPointer;

        public FPSCounter(uint nAveragingCount)
        {
            m_nCurIzmerPointer = 0;
            m_vTimes = new DateTime[nAveragingCount];
            for (int i = 0; i < m_vTimes.Length; ++i)
                m_vTimes[i] = DateTime.MinValue;
        }

        public void Action()
        {
            if (++m_nCurIzmerPointer == m_vTimes.Length)
                m_nCurIzmerPointer = 0;
            m_vTimes[m_nCurIzmerPointer] = DateTime.Now;
        }

        public double GetLastFPS()
        {
            uint nOldPointer = m_nCurIzmerPointer + 1;
            if (nOldPointer == m_vTimes.Length)
                nOldPointer = 0;

            // The slot after the newest is the oldest; it still holds MinValue until N calls have
            // been made, and until then the rate is NaN.
            if (m_vTimes[nOldPointer] == DateTime.MinValue)
                return double.NaN;

            double dTotalTimeMS = (m_vTimes[m_nCurIzmerPointer] - m_vTimes[nOldPointer]).TotalMilliseconds;
            // N timestamps span N - 1 intervals: with N = 5 and calls 100 ms apart, the span is
            // 400 ms and the result is 1000 * 4 / 400 = 10.
            return 1000 * (m_vTimes.Length - 1) / dTotalTimeMS;
        }

        public void Reset()
        {
            m_nCurIzmerPointer = 0;
            for (int i = 0; i < m_vTimes.Length; ++i)
                m_vTimes[i] = DateTime.MinValue;
        }
    }
}
