/*
 * Contract for a recorded signal that joins graph and table data access with its lifecycle:
 * clearing, optionally with a new sensor range and with or without a change notification, storing,
 * exporting to files, importing with a progress callback and a log line, and flushing. It raises
 * events for file read and write failures, restored writing and stored pages, and exposes its
 * name, group, files, transform and ranges. ISignalFreeTime adds appending one sample or a list of
 * them and reading the last sample.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Signal
{
	public interface ISignal : IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable, IDisposable
	{
		SignalType Type { get; }

		object Tag { get; set; }

		bool Clear();
		bool Clear(double sensorMin, double sensorMax);

		/// <summary>
		/// Reinits signal
		/// </summary>
		///<param name="bSendDataChanged">If set to true OnDataChabged event will be sent</param>
		bool Clear(bool bSendDataChanged);
		bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged);

		bool Store(bool setReadonly);

		bool ExportToFile(string fileNameMask);
		void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile,
			OnRestoreProgressUpdate RestoreProgressUpdate,
			out string logLine);

		event SignalEventDelegate OnFileReadFault;

		event FileWriteFaultDelegate OnFileWriteFault;

		event SignalEventDelegate OnFileWriteRestored;

		bool IsFileReadFault { get; }

		bool IsWriteLocked();

		bool Flush();

		event PageStoredDelegate OnPageStored;

		TimeSpan AutoSaveInterval { get; set; }

		string Name { get; set; }
		string Group { get; set; }
		string FullName { get; }
		string FilePathMask { get; }

		bool IsMemoryBased { get; }

		List<string> UsedFiles { get; }

		LinearTransform Transform { get; set; }
		RectD DataRect { get; }
		double SensorMin { get; }
		double SensorMax { get; }
		double XAxisAdditionalOffset { get; set; }
	}

	public interface ISignalFreeTime : ISignal,
		IDataSource,
		IDataSourceGraph, IDataSourceSimple, IDataSourceTable,
		IDisposable
	{
		uint AddSamples(DataSample sample);
		uint AddSamples(List<DataSample> samples);

		bool TryGetLastSample(out DataSample sample);
	}
}
