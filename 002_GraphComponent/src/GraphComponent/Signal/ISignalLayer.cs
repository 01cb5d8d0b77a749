/*
 * One storage layer of a signal, tied to files matching a name mask: it reports its index
 * compression, how many indexers it needs, its own and full point counts and its header bytes, and
 * can store, export, clear and autostore its last page while raising page-stored and header-info
 * events.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Signal
{
	public interface ISignalLayer : IDisposable
	{
		uint GetIndexCompression();
		int GetNeededIndexersCnt();

		string FileNameMask { get; }
		List<string> UsedFiles { get; }
		long ThisIndexerPointsCnt { get; }
		long FullPointsCnt { get; }

		bool Store(bool setReadonly);
		bool ExportToFile(string fileNameMask, SignalType type);

		void Clear();

		bool AutoStoreLastPage();

		byte[] HeaderData { get;  }
		event FileMapperStorage.delegOnPageStored OnPageStored;
		event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
		int ThisIndexerIndex { get; }
		bool IsWriteLocked();
	}
}
