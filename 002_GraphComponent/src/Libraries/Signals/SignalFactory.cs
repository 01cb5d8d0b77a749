/*
 * Builds concrete signals from SignalType flags. The shorter CreateSignal overloads fill missing
 * sensor limits with NaN and the first-store threshold with 0. The full overload rejects
 * unsupported flag combinations, then picks the signal class by time base and sample kind, with
 * the Memory flag choosing a memory-only instance. OpenSignal reads the type from the first file's
 * header and applies the same checks. It then either opens file-backed signals in place or builds
 * a memory-based signal and imports the files into it.
 */
using System;
using System.IO;

namespace Libraries.Signals
{
    static public class SignalFactory
    {
        /// <summary>
        /// Delegates to the full CreateSignal with NaN sensor limits and a first-store threshold of
        /// 0.
        /// </summary>
        static public ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask)
        {
            return CreateSignal(type, name, group, fileNameMask, Double.NaN, Double.NaN, 0);
        }

        static public ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask,
            double sensorMin, double sensorMax)
        {
            return CreateSignal(type, name, group, fileNameMask, sensorMin, sensorMax, 0);
        }

        static public ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask, int pointsCntForFirstStore)
        {
            return CreateSignal(type, name, group, fileNameMask, Double.NaN, Double.NaN, pointsCntForFirstStore);
        }

        /// <summary>
        /// Adds SignalType.Memory and passes an empty mask, so the signal keeps its data only in
        /// memory.
        /// </summary>
        static public ISignal CreateMemoryBasedSignal(SignalType type, string name, string group)
        {
            return CreateSignal(type | SignalType.Memory, name, group, "", Double.NaN, Double.NaN, 0);
        }

        static public ISignal CreateMemoryBasedSignal(SignalType type, string name, string group,
            double sensorMin, double sensorMax)
        {
            return CreateSignal(type | SignalType.Memory, name, group, "", sensorMin, sensorMax, 0);
        }

        static public ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask,
            double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            // Rejected up front: upper-indexer types, both time bases together, and full
            // ProbabilitySamples either together with SingleValues or without ProbabilityRanges.
            if ((type & SignalType.UpperIndexer) != 0)
                throw new NotSupportedException();
            if ((type & SignalType.FreeTime) != 0 && (type & SignalType.FixedFreq) != 0)
                throw new NotSupportedException();
            if ((type & SignalType.SingleValues) != 0 &&
                (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();
            if ((type & SignalType.ProbabilityRanges) == 0 &&
                (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            // FreeTime with SingleValues picks SignalFreeTime when ProbabilityRanges is set and
            // SignalFreeTimeOld otherwise; FreeTime with FreeTimeProbVal picks
            // SignalFreeTimeProbVal. FixedFreq accepts SingleValues only together with
            // ProbabilityRanges, or FreeTimeProbVal. Every other combination reaches the throw at
            // the end.
            if ((type & SignalType.FreeTime) != 0)
            {
                if ((type & SignalType.SingleValues) != 0)
                {
                    if ((type & SignalType.ProbabilityRanges) != 0)
                    {
                        if ((type & SignalType.Memory) != 0)
                            return SignalFreeTime.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        return SignalFreeTime.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax, pointsCntForFirstStore);
                    }
                    else
                    {
                        if ((type & SignalType.Memory) != 0)
                            return SignalFreeTimeOld.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        return SignalFreeTimeOld.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax, pointsCntForFirstStore);
                    }
                }
                else if ((type & SignalType.FreeTimeProbVal) != 0)
                {
                    if ((type & SignalType.Memory) != 0)
                        return SignalFreeTimeProbVal.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                    return SignalFreeTimeProbVal.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax, pointsCntForFirstStore);
                }
            }
            else if ((type & SignalType.FixedFreq) != 0)
            {
                if ((type & SignalType.SingleValues) != 0)
                {
                    if ((type & SignalType.ProbabilityRanges) != 0)
                    {
                        if ((type & SignalType.Memory) != 0)
                            return SignalFixedFreq.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        return SignalFixedFreq.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax, pointsCntForFirstStore);
                    }
                }
                else
                    if ((type & SignalType.FreeTimeProbVal) != 0)
                    {
                        if ((type & SignalType.Memory) != 0)
                            return SignalFixedFreqProbVal.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        return SignalFixedFreqProbVal.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax, pointsCntForFirstStore);
                    }
            }
            throw new NotSupportedException();
        }

        static public ISignal OpenSignal(string name, string group, string fileNameMask,
            Boolean readOnlyMode, out bool signalAutomaticallyRestored)
        {
            return OpenSignal(name, group, fileNameMask, readOnlyMode, 0, out signalAutomaticallyRestored);
        }

        /// <summary>
        /// readOnlyMode is inverted into the allow-write argument of each class's OpenSignal.
        /// signalAutomaticallyRestored stays false when the result is memory-based.
        /// </summary>
        static public ISignal OpenSignal(string name, string group, string fileNameMask,
            Boolean readOnlyMode, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            signalAutomaticallyRestored = false;
            SignalType type = DetectSignalType(fileNameMask);

            // Same flag checks as CreateSignal, applied to the type stored in the file header.
            if ((type & SignalType.UpperIndexer) != 0)
                throw new NotSupportedException();
            if ((type & SignalType.FreeTime) != 0 && (type & SignalType.FixedFreq) != 0)
                throw new NotSupportedException();
            if ((type & SignalType.SingleValues) != 0 &&
                (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();
            if ((type & SignalType.ProbabilityRanges) == 0 &&
                (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            ISignal result = null;

            if ((type & SignalType.FreeTime) != 0)
            {
                if ((type & SignalType.SingleValues) != 0)
                {
                    if ((type & SignalType.ProbabilityRanges) != 0)
                    {
                        // File-backed types are opened directly over their files. Types carrying
                        // Memory fall through to a fresh memory-based signal that is filled below.
                        if ((type & SignalType.Memory) == 0)
                            return SignalFreeTime.OpenSignal(name, group, fileNameMask, !readOnlyMode, pointsCntForFirstStore,
                                out signalAutomaticallyRestored);
                        result = SignalFreeTime.CreateNewSignalMemoryBased(name, group);
                    }
                    else
                    {
                        if ((type & SignalType.Memory) == 0)
                            return SignalFreeTimeOld.OpenSignal(name, group, fileNameMask, !readOnlyMode, pointsCntForFirstStore,
                                out signalAutomaticallyRestored);
                        result = SignalFreeTimeOld.CreateNewSignalMemoryBased(name, group);
                    }
                }
                else if ((type & SignalType.FreeTimeProbVal) != 0)
                {
                    if ((type & SignalType.Memory) == 0)
                        return SignalFreeTimeProbVal.OpenSignal(name, group, fileNameMask, !readOnlyMode, pointsCntForFirstStore,
                            out signalAutomaticallyRestored);
                    result = SignalFreeTimeProbVal.CreateNewSignalMemoryBased(name, group);
                }
            }
            else if ((type & SignalType.FixedFreq) != 0)
            {
                if ((type & SignalType.SingleValues) != 0)
                {
                    if ((type & SignalType.ProbabilityRanges) != 0)
                    {
                        if ((type & SignalType.Memory) == 0)
                            return SignalFixedFreq.OpenSignal(name, group, fileNameMask, !readOnlyMode, pointsCntForFirstStore,
                                out signalAutomaticallyRestored);
                        result = SignalFixedFreq.CreateNewSignalMemoryBased(name, group);
                    }
                }
                else if ((type & SignalType.FreeTimeProbVal) != 0)
                {
                    if ((type & SignalType.Memory) == 0)
                        return SignalFixedFreqProbVal.OpenSignal(name, group, fileNameMask, !readOnlyMode, pointsCntForFirstStore,
                            out signalAutomaticallyRestored);
                    result = SignalFixedFreqProbVal.CreateNewSignalMemoryBased(name, group);
                }
            }
            if (result == null)
                throw new NotSupportedException();

            // only import here
            string logMsg;
            // The memory-based signal gets the file contents by import: empty files are allowed,
            // there is no progress callback, and the log line is discarded. On failure the
            // half-built signal is disposed before the exception propagates.
            try
            {
                result.ImportFromFile(fileNameMask, true, null, out logMsg);
            }
            catch
            {
                result.Dispose();
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads the type from the first file of the set, found by replacing {0} in the mask with
        /// 0; for example, "run_{0}.dat" becomes "run_0.dat".
        /// </summary>
        static public SignalType DetectSignalType(string fileNameMask)
        {
            // Only the leading 18 bytes are read and handed to FileIntf.ParseHeader. A shorter
            // read or an unparsable header throws FileLoadException.
            const int approxHeaderSize = 2 + 16;
            string firstFileName = fileNameMask.Replace("{0}", "0");
            FileStream fs = null;
            byte[] header = new byte[approxHeaderSize];

            try
            {
                fs = new FileStream(firstFileName, FileMode.Open, FileAccess.Read);
                if (fs.Read(header, 0, header.Length) != header.Length)
                    throw new FileLoadException(String.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), firstFileName));
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }

            FileIntf.Header parsedHeader;
            if (!FileIntf.ParseHeader(header, out parsedHeader))
                throw new FileLoadException(String.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), firstFileName));

            return parsedHeader.Type;
        }
    }
}
