/*
 * Declares the .NET view of a COM signal-generator library: enums and sequential structs that
 * cross the boundary by value, and dual interfaces imported with ComImport. A factory creates a
 * generator object, and a channel interface takes a waveform through SetSignal and exposes start,
 * timing, level, filter and clock-output settings. Trigger settings travel as one TriggerConfig
 * struct. Waveform objects share the IWaveform base, and each shape interface adds its own Copy
 * and shape parameters. No logic runs here: every call goes to the COM server, so layouts, GUIDs,
 * enum values and member order must match it.
 */
namespace GeneratorsLib
{
  using System;
  using System.Runtime;
  using System.Runtime.ConstrainedExecution;
  using System.Runtime.CompilerServices;
  using System.Runtime.Versioning;
  using System.Runtime.InteropServices;
  using Microsoft.Win32;

  /// <summary>
  /// The GUID identifies this type to COM, so it must stay equal to the server's type library entry
  /// for values to match.
  /// </summary>
  [GuidAttribute("4D4D72F5-827C-4C78-8413-4F6C206C03E7")]
  public enum InterpolateType
  {
    /// <summary>
    /// Enum values cross COM as plain integers, so the explicit numbers, not the names, carry the
    /// meaning; renumbering a member silently changes what the server receives.
    /// </summary>
    Stepped=0,
    Linear=1,
    Lagranj=2,
    PiceQuadratic=3,
    CubicSplain=4,
    AkimSplain=5,
  }

  [GuidAttribute("34D31493-1E91-4121-B802-867043CAE108")]
  public enum LogicLevel
  {
    Active_LO=0,
    Active_HI=1,
  }

  [GuidAttribute("0008B301-0601-4B1A-8B4C-2123BC9DAC27")]
  public enum LowPassFilter
  {
    LPFilterOff=0,
    LPFilterOn=1,
    LPFilterAuto=2,
  }

  /// <summary>
  /// Pack=8 with Sequential layout places each Double on an 8-byte boundary, matching the native
  /// struct; reordering or retyping fields shifts every following offset.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=8)]
  [GuidAttribute("DA35ECDE-7134-4863-B624-DB5138695460")]
  public struct RangeParams
  {
    public GeneratorsLib.DacRange Range;
    public Double MaxAmplitude;
    public Double MinAmplitude;
    public Double MaxOffset;
    public Double MinOffset;
  }

  [GuidAttribute("3BF3824F-9C1E-4F07-922C-75D453E507E9")]
  public enum SignalSlope
  {
    RisingSlope=0,
    FallingSlope=1,
  }

  [GuidAttribute("E652BBA7-AB27-4761-B443-C0C2606F75FC")]
  public enum StartSource
  {
    InternalStart=0,
    ExternalStart=1,
    SyncLine1Start=2,
    SyncLine2Start=3,
    AnotherChanStart=4,
    TriggerStart=5,
    Busy=6,
  }

  /// <summary>
  /// Each Int16 takes 2 bytes and Pack=2 adds no padding, so the sixteen fields form a 32-byte
  /// block whose field order must match the server's struct exactly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=2)]
  [GuidAttribute("1E571F76-2835-4D46-8615-3C3CDE343249")]
  public struct SupportingChangeTools
  {
    public Int16 isAmplitudeSupport;
    public Int16 isFrequencySupport;
    public Int16 isFilterSupport;
    public Int16 isOffsetSupport;
    public Int16 isTypeSignalSypport;
    public Int16 isPauseSupport;
    public Int16 isStatusSupport;
    public Int16 isColibrateSupport;
    public Int16 isDelayChannelSupport;
    public Int16 isNumberPeriodSupport;
    public Int16 isOnePeriodSupport;
    public Int16 isSourceStartSupport;
    public Int16 isPhaseSupport;
    public Int16 isClockOutputSupport;
    public Int16 isClockOutputLengthSupport;
    public Int16 isDacOutRangeSupport;
  }

  [StructLayout(LayoutKind.Sequential, Pack=8)]
  [GuidAttribute("2A203D6E-13E5-4AE7-9B51-4A851234E558")]
  public struct SyncInfo
  {
    public Double minSyncLevel;
    public Double maxSyncLevel;
  }

  [GuidAttribute("B3C00CDC-E66C-47D7-BE85-6581C352FF36")]
  public enum SyncMode
  {
    AC=0,
    DC=1,
    AC_LOPASS=2,
    DC_LOPASS=3,
  }

  /// <summary>
  /// Three Doubles with no padding make a 24-byte struct, passed by value through SetTrapezParams
  /// and returned by GetTrapezParams.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=8)]
  [GuidAttribute("DED58143-8DD0-40EF-8AC2-96DF6690CF52")]
  public struct TrapezParams
  {
    public Double raise;
    public Double fall;
    public Double length;
  }

  /// <summary>
  /// The four leading 4-byte fields (three int-based enums and a UInt32) fill offsets 0 to 15, so
  /// delay starts at 16 already aligned and the whole struct is 40 bytes; inserting a field before
  /// delay changes these offsets.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=8)]
  [GuidAttribute("2B7F0077-C238-4CA1-B695-8B9D95BBFD33")]
  public struct TriggerConfig
  {
    public GeneratorsLib.LogicLevel polarity;
    public GeneratorsLib.TriggerSource source;
    public UInt32 channel;
    public GeneratorsLib.SignalSlope slope;
    public Double delay;
    public Double length;
    public Double period;
  }

  /// <summary>
  /// Seven Doubles give a 56-byte struct returned by value, holding min and max bounds in pairs
  /// plus one extra minimum.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=8)]
  [GuidAttribute("430FADE7-2B42-466E-9825-8B2C906F4B58")]
  public struct TriggerInfo
  {
    public Double minTriggerDelay;
    public Double maxTriggerDelay;
    public Double minTriggerPulseLength;
    public Double maxTriggerPulseLength;
    public Double minTriggerPulsePeriod;
    public Double maxTriggerPulsePeriod;
    public Double minTriggerPulseDelta;
  }

  [GuidAttribute("C52A4243-E99D-406A-93C5-E0F22CEAC90F")]
  public enum TriggerSource
  {
    ExternalTriggerSource=0,
    OscTriggerSource=1,
    LagTriggerSource=2,
    ChannelTriggerSource=3,
    PulseGenTriggerSource=4,
  }

  [GuidAttribute("4C4C34D8-413D-4213-AED9-03E8502D1FA8")]
  public enum WaveformType
  {
    Meander=0,
    Sinus=1,
    Exponent=2,
    Trapezium=3,
    Formula=4,
    UserDefined=5,
    Noise=6,
    CountWaveform=7,
  }

  /// <summary>
  /// For a dual interface imported with ComImport, each method's vtable slot follows its
  /// declaration order, so members must not be reordered, removed or inserted between existing
  /// ones. The GUID is the interface ID used when a COM object is cast to this interface.
  /// </summary>
  [ComImport()]
  [GuidAttribute("AA40E40C-A675-414C-BFFC-75F71BF56A22")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface IGeneratorChannel
  {
    [DispId(1610678272)]
    UInt32 GetChannelNumber();

    [DispId(1610678273)]
    GeneratorsLib.ChannelStatus GetStatus();

    [DispId(1610678274)]
    void Start();

    [DispId(1610678275)]
    void Stop();

    [DispId(1610678276)]
    void Pause();

    [DispId(1610678277)]
    void Calibrate([In()] Double min, [In()] Double max);

    [DispId(1610678278)]
    void ResetCalibration();

    [DispId(1610678279)]
    GeneratorsLib.CalibrationData GetCalibrationData();

    [DispId(1610678280)]
    void SetEnabled([In()] Boolean bEnabled);

    [DispId(1610678282)]
    void SetStartDelay([In()] Double delay);

    [DispId(1610678283)]
    Double GetStartDelay();

    [DispId(1610678284)]
    void SetStartSource([In()] GeneratorsLib.StartSource source, [In()] GeneratorsLib.SignalSlope slope);

    /// <summary>
    /// Both results come back through out parameters in one call, mirroring the pair that
    /// SetStartSource takes.
    /// </summary>
    [DispId(1610678285)]
    void GetStartSource([Out()] out GeneratorsLib.StartSource source, [Out()] out GeneratorsLib.SignalSlope slope);

    [DispId(1610678286)]
    void SetNumberOfPeriods([In()] UInt32 periods);

    [DispId(1610678287)]
    UInt32 GetNumberOfPeriods();

    [DispId(1610678289)]
    GeneratorsLib.LowPassFilter GetLowPassFilter();

    [DispId(1610678290)]
    void SetLowPassFilter([In()] GeneratorsLib.LowPassFilter filter);

    [DispId(1610678291)]
    GeneratorsLib.ChannelConfig GetConfig();

    /// <summary>
    /// The COM array is marshalled to a System.Array whose element type is not fixed here, so
    /// callers must cast it themselves before reading elements.
    /// </summary>
    [DispId(1610678293)]
    Array GetResultSignal([In()] Boolean clip);

    [DispId(1610678294)]
    void SetGain([In()] Double gainValue);

    [DispId(1610678295)]
    void SetOffset([In()] Double zeroLevelValue);

    [DispId(1610678296)]
    void SetFrequency([In()] Double frequencyValue);

    [DispId(1610678297)]
    Double GetGain();

    [DispId(1610678298)]
    Double GetOffset();

    [DispId(1610678299)]
    Double GetFrequency();

    /// <summary>
    /// The waveform is passed as a COM interface pointer, so any object implementing one of the
    /// IWaveform interfaces below can be handed to the channel.
    /// </summary>
    [DispId(1610678300)]
    void SetSignal([In()] [MarshalAs(UnmanagedType.Interface)] GeneratorsLib.IWaveform waveform);

    /// <summary>
    /// The return is marshalled as an interface pointer, giving the caller a runtime-callable
    /// wrapper for the server's filter object.
    /// </summary>
    [DispId(1610678303)]
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IDigitalFilter GetDigitalFilter();

    [DispId(1610678304)]
    GeneratorsLib.ChannelInfo GetChannelInfo();

    [DispId(1610678305)]
    Boolean GetClockOutEnable();

    [DispId(1610678306)]
    void SetClockOutEnable([In()] Boolean isEnable);

    [DispId(1610678307)]
    void SetClokOutLength([In()] Double length);

    [DispId(1610678308)]
    Double GetClockOutLength();

    [DispId(1610678309)]
    void SetDacRange([In()] GeneratorsLib.DacRange Range);

    [DispId(1610678310)]
    GeneratorsLib.DacRange GetDacRange();
  }

  /// <summary>
  /// The only entry point in this file that produces a new object: CreateGenerator returns an
  /// IGenerator chosen by the GeneratorType argument.
  /// </summary>
  [ComImport()]
  [GuidAttribute("9BD9C1FA-A2A0-4C0A-8BBA-205711F82CB8")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface IGeneratorsFactory
  {
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IGenerator CreateGenerator([In()] GeneratorsLib.GeneratorType genType);
  }

  /// <summary>
  /// Copy returns the base IWaveform rather than IMeandrForm, so callers cast the result back to
  /// reach phase and duty.
  /// </summary>
  [ComImport()]
  [GuidAttribute("D883BBC1-73F2-4836-81CF-8B1D3633106D")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface IMeandrForm : GeneratorsLib.IWaveform
  {
    [DispId(1610678273)]
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IWaveform Copy();

    [DispId(1610678275)]
    Double GetPhase();

    [DispId(1610743808)]
    void SetPhase([In()] Double value);

    [DispId(1610743809)]
    void SetDuty([In()] Double value);

    [DispId(1610743810)]
    Double GetDuty();
  }

  /// <summary>
  /// Declares only Copy beyond the base, so noise waveforms expose no shape parameters through this
  /// interface.
  /// </summary>
  [ComImport()]
  [GuidAttribute("0D5061EF-C172-4A3E-BCCF-925E2EBCFF69")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface INoiseForm : GeneratorsLib.IWaveform
  {
    [DispId(1610678273)]
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IWaveform Copy();
  }

  [ComImport()]
  [GuidAttribute("26238E07-093D-4230-A7EA-49B501B52693")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface ISinusForm : GeneratorsLib.IWaveform
  {
    [DispId(1610678273)]
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IWaveform Copy();

    [DispId(1610678275)]
    Double GetPhase();

    [DispId(1610743808)]
    void SetPhase([In()] Double value);
  }

  /// <summary>
  /// Besides phase and inversion, the shape is set as one TrapezParams struct, so raise, fall and
  /// length change together in a single call.
  /// </summary>
  [ComImport()]
  [GuidAttribute("D43B5A71-AC34-46C1-88FD-85B745C6E32A")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface ITrapezForm : GeneratorsLib.IWaveform
  {
    [DispId(1610678273)]
    [return: MarshalAs(UnmanagedType.Interface)]
    GeneratorsLib.IWaveform Copy();

    [DispId(1610678275)]
    Double GetPhase();

    [DispId(1610743808)]
    void SetPhase([In()] Double value);

    [DispId(1610743809)]
    void SetInverted([In()] Boolean value);

    [DispId(1610743810)]
    Boolean GetInverted();

    [DispId(1610743811)]
    void SetTrapezParams([In()] GeneratorsLib.TrapezParams value);

    [DispId(1610743812)]
    GeneratorsLib.TrapezParams GetTrapezParams();
  }

  /// <summary>
  /// Like the other dual interfaces, calls bind through vtable slots in declaration order, so the
  /// four members keep this sequence.
  /// </summary>
  [ComImport()]
  [GuidAttribute("5C076EA6-2F42-4C39-95CB-244CA9720368")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface ITrigger
  {
    Boolean GetEnabled();

    void SetEnabled([In()] Boolean bEnabled);

    GeneratorsLib.TriggerConfig GetConfig();

    void SetConfig([In()] GeneratorsLib.TriggerConfig newConfig);
  }

  [ComImport()]
  [GuidAttribute("293A64CF-3991-4B2C-9ACD-81939200EDB9")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
  public interface IWaveform
  {
    /// <summary>
    /// Calling GetType through an IWaveform reference reaches this COM method and returns a
    /// WaveformType value, not the .NET runtime type of the wrapper.
    /// </summary>
    [DispId(1610678272)]
    GeneratorsLib.WaveformType GetType();
  }
}
