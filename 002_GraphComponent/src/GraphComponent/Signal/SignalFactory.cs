/*
 * Creates or opens ISignal implementations, choosing the concrete class from the bits of a
 * SignalType value. The short CreateSignal and CreateMemoryBasedSignal overloads fill in defaults
 * and funnel into one full overload. That overload rejects forbidden flag combinations and then
 * walks nested flag tests to a single class. OpenSignal reads the type from the first file's
 * header via DetectSignalType, runs the same validation, and dispatches the same way. File-backed
 * signals are opened by their own class, while memory-based ones are created empty and then filled
 * by importing the file.
 */
using System;
using System.Text;
using System.IO;

namespace GraphComponent.Signal {
    public static class SignalFactory {
        /// <summary>
        /// These convenience overloads forward to the full CreateSignal, using NaN for unknown
        /// sensor limits and 0 for pointsCntForFirstStore.
        /// </summary>
        public static ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask) {
            return CreateSignal(type, name, group, fileNameMask, double.NaN, double.NaN, 0);
        }

        public static ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask,
                double sensorMin, double sensorMax) {
            return CreateSignal(type, name, group, fileNameMask, sensorMin, sensorMax, 0);
        }

        public static ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask,
                int pointsCntForFirstStore) {
            return CreateSignal(type, name, group, fileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        /// <summary>
        /// The memory-based variants OR the Memory flag into the requested type and pass an empty
        /// file mask. The full overload then routes them to CreateNewSignalMemoryBased, which takes
        /// no mask.
        /// </summary>
        public static ISignal CreateMemoryBasedSignal(SignalType type, string name, string group) {
            return CreateSignal(SignalType.Memory | type, name, group, "", double.NaN, double.NaN, 0);
        }

        public static ISignal CreateMemoryBasedSignal(SignalType type, string name, string group,
                double sensorMin, double sensorMax) {
            return CreateSignal(SignalType.Memory | type, name, group, "", sensorMin, sensorMax, 0);
        }

        /// <summary>
        /// Work happens in two stages. First, combinations that are never allowed are rejected;
        /// then the nested tests pick one implementation. A combination that matches no branch,
        /// such as FixedFreq with SingleValues but no ProbabilityRanges, reaches the final
        /// NotSupportedException.
        /// </summary>
        public static ISignal CreateSignal(SignalType type, string name, string group, string fileNameMask,
                double sensorMin, double sensorMax, int pointsCntForFirstStore) {
            // These checks reject any UpperIndexer bit, FreeTime together with FixedFreq, all
            // ProbabilitySamples bits together with SingleValues, and all ProbabilitySamples bits
            // without any ProbabilityRanges bit.
            if (0 != (type & SignalType.UpperIndexer))
                throw new NotSupportedException();

            if (0 != (type & SignalType.FreeTime) && 0 != (type & SignalType.FixedFreq))
                throw new NotSupportedException();

            if (0 != (type & SignalType.SingleValues) &&
                    (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            if (0 == (type & SignalType.ProbabilityRanges) &&
                    (type & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            // For free-time signals, SingleValues with ProbabilityRanges selects SignalFreeTime,
            // and SingleValues alone selects SignalFreeTimeOld. FreeTimeProbVal without
            // SingleValues selects SignalFreeTimeProbVal. In each case Memory chooses the
            // in-memory constructor; otherwise the mask and first-store count are passed on.
            if (0 != (type & SignalType.FreeTime)) {
                if (0 != (type & SignalType.SingleValues)) {
                    if (0 != (type & SignalType.ProbabilityRanges)) {
                        if (0 != (type & SignalType.Memory))
                            return SignalFreeTime.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        else
                            return SignalFreeTime.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax,
                                pointsCntForFirstStore);
                    } else {
                        if (0 != (type & SignalType.Memory))
                            return SignalFreeTimeOld.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        else
                            return SignalFreeTimeOld.CreateNewSignal(name, group, fileNameMask, sensorMin, sensorMax,
                                pointsCntForFirstStore);
                    }
                } else if (0 != (type & SignalType.FreeTimeProbVal)) {
                    if (0 != (type & SignalType.Memory))
                        return SignalFreeTimeProbVal.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                    else
                        return SignalFreeTimeProbVal.CreateNewSignal(name, group, fileNameMask, sensorMin,
                                sensorMax, pointsCntForFirstStore);
                }
            } else if (0 != (type & SignalType.FixedFreq)) {
                // Fixed-frequency signals support only SingleValues with ProbabilityRanges
                // (SignalFixedFreq) or FreeTimeProbVal (SignalFixedFreqProbVal).
                if (0 != (type & SignalType.SingleValues)) {
                    if (0 != (type & SignalType.ProbabilityRanges)) {
                        if (0 != (type & SignalType.Memory))
                            return SignalFixedFreq.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                        else
                            return SignalFixedFreq.CreateNewSignal(name, group, fileNameMask, sensorMin,
                                sensorMax, pointsCntForFirstStore);
                    }
                } else if (0 != (type & SignalType.FreeTimeProbVal)) {
                    if (0 != (type & SignalType.Memory))
                        return SignalFixedFreqProbVal.CreateNewSignalMemoryBased(name, group, sensorMin, sensorMax);
                    else
                        return SignalFixedFreqProbVal.CreateNewSignal(name, group, fileNameMask, sensorMin,
                                sensorMax, pointsCntForFirstStore);
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Opens with pointsCntForFirstStore set to 0.
        /// </summary>
        public static ISignal OpenSignal(string name, string group, string fileNameMask, bool readOnlyMode) {
            return OpenSignal(name, group, fileNameMask, readOnlyMode, 0);
        }
        /// <summary>
        /// The caller does not supply the type; it is read from the file header and then checked
        /// with the same rules as CreateSignal. File-backed classes receive the inverse of
        /// readOnlyMode as their open flag.
        /// </summary>
        public static ISignal OpenSignal(string name, string group, string fileNameMask, bool readOnlyMode,
                int pointsCntForFirstStore)
        {
            SignalType detectedType = DetectSignalType(fileNameMask);

            if (0 != (detectedType & SignalType.UpperIndexer))
                throw new NotSupportedException();

            if (0 != (detectedType & SignalType.FreeTime) && 0 != (detectedType & SignalType.FixedFreq))
                throw new NotSupportedException();

            if (0 != (detectedType & SignalType.SingleValues) &&
                    (detectedType & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            if (0 == (detectedType & SignalType.ProbabilityRanges) &&
                    (detectedType & SignalType.ProbabilitySamples) == SignalType.ProbabilitySamples)
                throw new NotSupportedException();

            // sig remains null only when no branch matched. That case is reported as
            // NotSupportedException before any import is attempted.
            ISignal sig = null;

            if (0 != (detectedType & SignalType.FreeTime)) {
                if (0 != (detectedType & SignalType.SingleValues)) {
                    if (0 != (detectedType & SignalType.ProbabilityRanges)) {
                        if (0 == (detectedType & SignalType.Memory))
                            return SignalFreeTime.OpenSignal(name, group, fileNameMask, !readOnlyMode,
                                pointsCntForFirstStore);
                        // A Memory type gets here only because the file-backed return was skipped.
                        // The new signal starts empty and is loaded from the file below.
                        sig = SignalFreeTime.CreateNewSignalMemoryBased(name, group);
                    } else {
                        if (0 == (detectedType & SignalType.Memory))
                            return SignalFreeTimeOld.OpenSignal(name, group, fileNameMask, !readOnlyMode,
                                pointsCntForFirstStore);
                        sig = SignalFreeTimeOld.CreateNewSignalMemoryBased(name, group);
                    }
                } else if (0 != (detectedType & SignalType.FreeTimeProbVal)) {
                    if (0 == (detectedType & SignalType.Memory))
                        return SignalFreeTimeProbVal.OpenSignal(name, group, fileNameMask, !readOnlyMode,
                                pointsCntForFirstStore);
                    sig = SignalFreeTimeProbVal.CreateNewSignalMemoryBased(name, group);
                }
            } else if (0 != (detectedType & SignalType.FixedFreq)) {
                if (0 != (detectedType & SignalType.SingleValues)) {
                    if (0 != (detectedType & SignalType.ProbabilityRanges)) {
                        if (0 == (detectedType & SignalType.Memory))
                            return SignalFixedFreq.OpenSignal(name, group, fileNameMask, !readOnlyMode,
                                pointsCntForFirstStore);
                        sig = SignalFixedFreq.CreateNewSignalMemoryBased(name, group);
                    }
                } else if (0 != (detectedType & SignalType.FreeTimeProbVal)) {
                    if (0 == (detectedType & SignalType.Memory))
                        return SignalFixedFreqProbVal.OpenSignal(name, group, fileNameMask, !readOnlyMode,
                                pointsCntForFirstStore);
                    sig = SignalFixedFreqProbVal.CreateNewSignalMemoryBased(name, group);
                }
            }

            if (sig == null)
                throw new NotSupportedException();

            // If the import throws, the new signal is disposed and the exception is rethrown, so
            // the caller never receives a partly loaded signal. The error message output is not
            // inspected.
            try {
                string errMsg;
                sig.ImportFromFile(fileNameMask, true, null, out errMsg);
            } catch {
                sig.Dispose();
                throw;
            }

            return sig;
        }

        /// <summary>
        /// Only the first file of the set is examined: "{0}" in the mask becomes "0", so a mask
        /// such as data_{0}.sig reads data_0.sig.
        /// </summary>
        public static SignalType DetectSignalType(string fileNameMask) {
            string fileName = fileNameMask.Replace("{0}", "0");
            FileStream fs = null;
            byte[] headerBuffer = new byte[18];
            try {
                fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                // A file shorter than the 18-byte buffer is reported as a load failure with the
                // localized message. The stream is disposed in finally whether or not the read
                // succeeds.
                if (fs.Read(headerBuffer, 0, headerBuffer.Length) != headerBuffer.Length)
                    throw new FileLoadException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
            } finally {
                if (fs != null)
                    fs.Dispose();
            }

            FileIntf.Header fh;
            // A header that FileIntf.ParseHeader rejects produces the same load failure. Otherwise
            // the parsed header's Type is returned as the detected signal type.
            if (!FileIntf.ParseHeader(headerBuffer, out fh))
                throw new FileLoadException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
            return fh.Type;
        }
    }
}
