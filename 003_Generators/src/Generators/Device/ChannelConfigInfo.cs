/*
 * Exposes one generator channel's capabilities and limits as typed properties. The constructor
 * asks the channel for its ChannelInfo once and keeps it. Capability flags pass through
 * Convert.ToBoolean, and gain, frequency, clock, delay and period limits and the supported lists
 * are returned from that stored value. Amplitude and offset limits work differently: each read
 * asks the channel for its current DAC range, then searches the stored range table for the entry
 * with that range, so these four values follow range changes on the channel.
 */
using System;
using GeneratorsLib;

namespace Generators.Device
{
    public class ChannelConfigInfo
    {
        /// <summary>
        /// Stored once by the constructor; every flag, limit and list property reads this value
        /// rather than calling GetChannelInfo again.
        /// </summary>
        private readonly ChannelInfo _channelInfo;
        /// <summary>
        /// Kept so the amplitude and offset properties can ask for the current DAC range on every
        /// read.
        /// </summary>
        private readonly IGeneratorChannel _channel;

        /// <summary>
        /// The channel must be non-null, since its GetChannelInfo is called here at once.
        /// </summary>
        public ChannelConfigInfo(IGeneratorChannel channel)
        {
            _channel = channel;
            _channelInfo = _channel.GetChannelInfo();
        }

        /// <summary>
        /// Each flag below converts one raw changeTools field with Convert.ToBoolean and stays
        /// fixed for the life of this object, since the info is never read again.
        /// </summary>
        public bool IsNumberPeriodSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isNumberPeriodSupport); }
        }

        public bool IsOnePeriodSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isOnePeriodSupport); }
        }

        public bool IsFilterSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isFilterSupport); }
        }

        /// <summary>
        /// Reads isDelayChannelSupport; the property's name differs from the field's.
        /// </summary>
        public bool IsDelayChanEnable
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isDelayChannelSupport); }
        }

        public bool IsStartSourceSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isSourceStartSupport); }
        }

        public bool IsAmplitudeSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isAmplitudeSupport); }
        }

        public bool IsFrequencySupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isFrequencySupport); }
        }

        public bool IsOffsetSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isOffsetSupport); }
        }

        public bool IsTypeSignalSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isTypeSignalSypport); }
        }

        public bool IsPhaseSupport
        {
            get {  return Convert.ToBoolean(_channelInfo.changeTools.isPhaseSupport); }
        }

        public bool IsCallibrateSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isColibrateSupport); }
        }

        public bool IsClockOutSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isClockOutputSupport); }
        }

        public bool IsLengthClockOutSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isClockOutputLengthSupport); }
        }

        public bool IsPauseSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isPauseSupport); }
        }

        public bool IsDacRangeSupport
        {
            get { return Convert.ToBoolean(_channelInfo.changeTools.isDacOutRangeSupport); }
            
        }

        /// <summary>
        /// These limits come straight from the stored info, with no conversion and no check of min
        /// against max.
        /// </summary>
        public double MaxGain { get { return _channelInfo.maxGain; } }
        public double MinGain { get { return _channelInfo.minGain; } }
        public double MinFreq { get { return _channelInfo.minFrequency; } }
        public double MaxFreq { get { return _channelInfo.maxFrequency; } }
        public double MinLengthClock { get { return _channelInfo.minClockOutputLength; } }
        public double MaxLengthClock { get { return _channelInfo.maxClockOutputLength; } }
        public double MaxStartDelay { get { return _channelInfo.maxStartDelay; } }
        public double MaxPeriods { get { return _channelInfo.maxPeriodNumber; } }

        /// <summary>
        /// The three array properties cast the stored arrays to the library's element types; the
        /// cast throws at run time if the stored object is not an array of that type.
        /// </summary>
        public StartSource[] SupportStartSource
        {
            get
            {
                return ((StartSource[])_channelInfo.SupportedStartSource);
            }
        }


        public WaveformType[] SupportWaveformTypes
        {
            get
            {
                return ((WaveformType[])_channelInfo.SupportedWaveform);
            }
        }

        public RangeParams[] RangeParams
        {
            get
            {
                return (RangeParams[])_channelInfo.RangeConfig;
            }
        }

        /// <summary>
        /// Counts the entries of the stored range table, the same table searched by the four
        /// private lookups below.
        /// </summary>
        public int GetCountDacRanges()
        {
            return RangeParams.Length;
        }

        /// <summary>
        /// Asks the channel for its DAC range on every read, so the result tracks range changes
        /// made after construction; 0 when the table has no entry for that range.
        /// </summary>
        public double MaxOffset
        {
            get
            {
                return GetMaxOffset(_channel.GetDacRange());
            }
        }

        public double MinOffset
        {
            get
            {
                return GetMinOffset(_channel.GetDacRange());
            }
        }

        public double MaxAmplitude
        {
            get
            {
                return GetMaxAmpl(_channel.GetDacRange());
            }
        }

        public double MinAmplitude
        {
            get
            {
                return GetMinAmpl(_channel.GetDacRange());
            }
        }

        /// <summary>
        /// Linear search for the first entry whose Range equals the given range. With two entries,
        /// one per range, and the channel on the second range, the second entry's MaxAmplitude is
        /// returned. The other three helpers use the same search and return a different field.
        /// </summary>
        private double GetMaxAmpl(DacRange range)
        {
            foreach (RangeParams rangeParams in RangeParams)
            {
                if (rangeParams.Range.Equals(range))
                    return rangeParams.MaxAmplitude;

            }
            // No matching entry, including an empty table, yields 0 rather than an error, so a
            // missing range cannot be told apart from a real limit of 0.
            return 0;
        }

        private double GetMinAmpl(DacRange range)
        {
            foreach (RangeParams rangeParams in RangeParams)
            {
                if (rangeParams.Range.Equals(range))
                    return rangeParams.MinAmplitude;

            }
            return 0;
        }

        private double GetMinOffset(DacRange range)
        {
            foreach (RangeParams rangeParams in RangeParams)
            {
                if (rangeParams.Range.Equals(range))
                    return rangeParams.MinOffset;

            }
            return 0;
        }

        private double GetMaxOffset(DacRange range)
        {
            foreach (RangeParams rangeParams in RangeParams)
            {
                if (rangeParams.Range.Equals(range))
                    return rangeParams.MaxOffset;

            }
            return 0;
        }
    }
}
