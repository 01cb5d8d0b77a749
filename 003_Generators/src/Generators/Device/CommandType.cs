/*
 * Distinguishes the kinds of command handled in the Device namespace.
 */
namespace Generators.Device
{
    public enum CommandType
    {
        OffsetCommand,
        AmplitudeCommand,
        FrequencyCommand,
        SignalCommand,
        GraphUpdCommand,
        UpdCommand
    };
};
