using System;

using System.Collections.Generic; // List<>


namespace Libraries.Signals
{
    public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);

    /// <summary>
    ///    Signal layer is a file or file set accessing data on file(s)
    ///    it delegates file access task to buffer pool or FileMapping layer or whatever
    /// </summary>
    public interface ISignalLayer : IDisposable
    {
        /// <summary>
        /// Index compression tells how many source points one indexer entry covers; callers scale
        /// point indices by it.
        /// </summary>
        uint GetIndexCompression(); // valid for all layers
        int LastPointCompression { get; } // compression factor of lowest signal layer - valid for all layers
        /// <summary>
        /// Number of subfiles (indexers) that must be opened to read the full data set.
        /// </summary>
        int GetNeededIndexersCnt(); // how much data file should be read - how many subfiles - indexers should be opened
        string FileNameMask { get; }
        List<string> UsedFiles { get; }
        /// <summary>
        /// ThisIndexerPointsCnt counts points of this layer only, FullPointsCnt the whole signal.
        /// </summary>
        long ThisIndexerPointsCnt { get; }
        long FullPointsCnt { get; }

        bool Store(bool setReadonly); // store data to file
        /// <summary>
        /// Writes a copy under a new mask; the layer's own files stay in use.
        /// </summary>
        bool ExportToFile(string fileNameMask, SignalType type); // it stores buffered data to file (makes a copy basically)
        void Clear(); // remove all data
        bool AutoStoreLastPage(); // if the FileMapperStordage supports OnPageStored event (when adding new object to buffer new page is stored to file) not all of them has to be complete while adding the page - it stores the only one is complete

        byte[] HeaderData { get; }

        event FileMapperStorage.delegOnPageStored OnPageStored;
        event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
        int ThisIndexerIndex { get; }

        /// <summary>
        /// The result can be stale under concurrent use; take the custom lock first so the check
        /// and the following write stay consistent.
        /// </summary>
        bool IsWriteLocked(); // cannot directly use WriteLocked because IFileMapperBuffer cannot define more properties - it breaks the definition of other FileMapperXY>>>This property is read only from MT viewpoint - use CustomLock before (that is marking it as work in progress) - this property could be on wrong value
    }

    /// <summary>
    /// Tells a layer how its files are opened: memory only, new file, existing for writing, or read
    /// only.
    /// </summary>
    public enum LoadReason
    {
        CreateMemoryBased = 0,
        CreateNew = 1,
        OpenWrite = 2,
        OpenRead = 3,
    
    }
}
