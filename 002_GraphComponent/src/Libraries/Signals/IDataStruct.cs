/*
 * Contract for a record with a byte size, rebuilt from or copied into byte buffers at an offset,
 * that can be marked as a discontinuity.
 */
namespace Libraries.Signals
{
    public interface IDataStruct
    {
        uint SizeOf();

        void Reinit(byte[] buffer);

        void Reinit(byte[] buffer, int offset);

        void GetAsByte(ref byte[] buffer, int offset);

        bool IsDiscontinuity { get; }

        void ClearToDiscontinuity();
    }
}
