/*
 * Record contract: reports its byte size, loads from or writes into a byte buffer at an offset,
 * and can be marked as a discontinuity.
 */
namespace GraphComponent.Signal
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
