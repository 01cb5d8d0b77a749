using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Coclass of the waveform factory: <c>new WaveFormFactory()</c> creates the COM class
    /// CE4DE4EC-43FD-4975-9A4D-B6401C83C24C. The IID of its default interface is not part of this
    /// library, so the interface is reached through IDispatch, by name.
    /// </summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(WaveFormFactoryClass))]
    public interface WaveFormFactory
    {
        /// <summary>
        /// Creates a waveform of the given type: IMeandrForm, ISinusForm, IExponentForm,
        /// ITrapezForm, IFormulaForm, IArrayForm (UserDefined) or INoiseForm.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IWaveform Create([In] WaveformType type);
    }

    [ComImport]
    [Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WaveFormFactoryClass
    {
    }

    /// <summary>
    /// Coclass of the generators factory. Its CLSID is not part of this library, so it is created
    /// through the type library's ProgID.
    /// </summary>
    public static class GeneratorsFactory
    {
        public const string ProgId = "GeneratorsLib.GeneratorsFactory";

        public static IGeneratorsFactory Create()
        {
            return (IGeneratorsFactory)Activator.CreateInstance(Type.GetTypeFromProgID(ProgId, true));
        }
    }
}
