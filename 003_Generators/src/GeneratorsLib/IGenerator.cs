/*
 * Root COM interface of one generator device. It offers Initialize and Uninitialize, start and
 * stop of all channels, and getters for identity, location, type, channel count and a
 * GeneratorInfo. The other getters return sub-interfaces: a channel by number, external sync,
 * trigger, frequency counter and direct control.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("97F367D3-A2C4-42DE-8708-645C52D074CF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGenerator
    {
        /// <summary>
        /// As an IUnknown interface, calls bind to vtable slots in declaration order and the DispId
        /// attributes play no part, so members must keep their order.
        /// </summary>
        [DispId(1610678272)]
        void Initialize();

        [DispId(1610678273)]
        void Uninitialize();

        [DispId(1610678274)]
        int GetHardID();

        [DispId(1610678275)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLocation();

        [DispId(1610678276)]
        void StartAll();

        [DispId(1610678277)]
        void StopAll();

        [DispId(1610678278)]
        GeneratorType GetGeneratorType();

        [DispId(1610678279)]
        uint GetChannelsCount();

        [DispId(1610678280)]
        GeneratorInfo GetGeneratorInfo();

        /// <summary>
        /// channelNumber picks the channel; GetChannelsCount reports how many channels there are.
        /// </summary>
        [DispId(1610678281)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IGeneratorChannel GetChannel([In] uint channelNumber);

        [DispId(1610678282)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IExternalSync GetExternalSync();

        [DispId(1610678283)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITrigger GetTrigger();

        [DispId(1610678284)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFreqCounter GetFreqCounter();

        [DispId(1610678285)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDirectControl GetDirectControl();

        [DispId(1610678287)]
        void DisableClockOutput();
    }
}
