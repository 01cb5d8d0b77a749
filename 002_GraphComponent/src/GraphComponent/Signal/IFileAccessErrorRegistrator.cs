/*
 * Delegate for signal write failures, and a sink where signal layers report file exceptions.
 */
using System;

namespace GraphComponent.Signal
{
	public delegate void FileWriteFaultDelegate(ISignal signal);

	public interface IFileAccessErrorRegistrator
	{
		void RaiseFileAccessError(ISignalLayer source, Exception ex);
	}
}
