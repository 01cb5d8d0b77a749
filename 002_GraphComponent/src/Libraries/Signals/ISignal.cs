/*
 * Defines signals as data sources for both table and graph views, which can be cleared, stored,
 * exported, imported or appended from files. Signals raise events on file read faults, write
 * faults, restored writes and stored pages. ISignalFreeTime adds samples one by one or as a list
 * and reads back the last one. SignalType packs the storage kind and the value kind into one flags
 * value.
 */
using System;
using System.Collections.Generic;


namespace Libraries.Signals
{
    public delegate void PageStoredDelegate(ISignal signal, double sampleTime);
    public delegate void SignalEventDelegate(ISignal signal); // enabling this signal object to be carried via delegate
    public delegate void FileWriteFaultDelegate(ISignal signal);

    internal interface IAutoSave
    {
        bool AutoSave();
    }

    public interface ISignal : IDataSource, IDataSourceTable, IDataSourceGraph, System.IDisposable
    {
        SignalType Type { get;}
        object Tag { get; set; }

        bool Clear();
        bool Clear(double sensorMin, double sensorMax);
        bool Clear(bool bSendDataChanged);
        bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged);
        
        bool Store(bool setReadonly);
        bool ExportToFile(string fileNameMask);
        /// <summary>
        /// Progress goes to the callback while reading, and a text log line comes back through the
        /// out parameter with the result.
        /// </summary>
        AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine);
        AddSamplesResult AppendFromFile(string sourcePathAndFileMask, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine);

        event SignalEventDelegate OnFileReadFault;
        event FileWriteFaultDelegate OnFileWriteFault;
        event SignalEventDelegate OnFileWriteRestored;

        bool IsFileReadFault { get; }
        bool IsWriteLocked();

        bool Flush();
        event PageStoredDelegate OnPageStored;

        TimeSpan AutoSaveInterval { get; set; }

        string Name { get; set; }
        string Group { get; set; }
        string FullName { get; } // path + name
        string FilePathMask { get; }
        bool IsMemoryBased { get; }
        System.Collections.Generic.List<string> UsedFiles { get; }        

        LinearTransform Transform { get; set; }
        
        RectD DataRect { get; }
        double SensorMin { get; }
        double SensorMax { get; }
        double XAxisAdditionalOffset { get; set; }


    }

    public interface ISignalFreeTime : ISignal, IDataSource, IDataSourceTable, IDataSourceGraph, IDisposable
    {
        AddSamplesResult AddSamples(DataSample sample);
        AddSamplesResult AddSamples(List<DataSample> samples);

        bool TryGetLastSample(out DataSample sample);
    }

    /// <summary>
    /// Members from SingleValues down mix bits of several flags, so test kinds with bit masks
    /// rather than by equality.
    /// </summary>
    [Flags]
    public enum SignalType
    {
        Invalid = 0,
        Memory = 1,
        FreeTime = 2,
        FixedFreq = 4,

        SingleValues = 8,
        ProbabilityRanges = 0x10,
        /// <summary>
        /// Sets the ProbabilityRanges bit 0x10 plus 0x20, so a test for 0x10 also matches
        /// probability samples.
        /// </summary>
        ProbabilitySamples = 0x30,
        /// <summary>
        /// 10 is FreeTime 2 plus SingleValues 8; likewise 0x32 is 2 plus 0x30, 0x1a is 2 plus 8
        /// plus 0x10, 28 is 4 plus 8 plus 0x10.
        /// </summary>
        FreeTimeSingleValue = 10,
        FreeTimeProbVal = 0x32,
        FreeTimeSingleValueWithProbRanges = 0x1a,
        FixedFreqSingleValueWithProbRanges = 28,
        FixedFreqProbVal = 0x34,
        UpperIndexer = 0x80
    }
}
