using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Direct access to the device for calibration: the ADC readout of a channel's output, direct
    /// output voltage, external sync calibration, and the calibration store (flash or ini file).
    /// </summary>
    [ComImport]
    [Guid("09AE51D5-3526-400F-9729-9FACFFD904B1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDirectControl
    {
        double GetVoltage([In] uint channel);

        void SetVoltage([In] uint channel, [In] double voltage);

        CalibrationData GetADCCalibration([In] uint channel);

        /// <summary>
        /// Calibrates the channel's ADC at one reference point: the voltage now applied to it.
        /// </summary>
        void CalibrateADC([In] uint channel, [In] double referenceVoltage);

        void ResetADCCalibration([In] uint channel);

        CalibrationData GetExternalSyncCalibration([In] SyncMode mode);

        void CalibrateExternalSync([In] double min, [In] double max);

        void ResetExternalSyncCalibration();

        void WriteEEPROM();

        void ReadEEPROM();

        void ReadFromFile([In, MarshalAs(UnmanagedType.BStr)] string fileName);

        void WriteToFile([In, MarshalAs(UnmanagedType.BStr)] string fileName);
    }
}
