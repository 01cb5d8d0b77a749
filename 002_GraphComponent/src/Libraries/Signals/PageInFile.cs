/*
 * Holds one page's bytes loaded from a signal file with its storage index, and reads the record at
 * IndexInPage × record size. It returns the record as a copied byte array or reinitializes a
 * caller's IDataStruct over LoadedPage.
 */
using System;

namespace Libraries.Signals {
    public class PageInFile {
        public int IndexInStorage;
        public FileMapperStorage ParentStorage;
        public byte[] LoadedPage;
        public PageInFile() {
        }

        public byte[] GetPoint(uint IndexInPage, uint StructSize) {
            byte[] result = new byte[StructSize];
            uint pos = IndexInPage * StructSize;
            Array.Copy(LoadedPage, pos, result, 0, StructSize);
            return result;
        }
        public void GetPoint<_T>(uint IndexInPage, ref _T rng) 
            where _T : IDataStruct{

            uint pos = IndexInPage * rng.SizeOf();
            rng.Reinit(LoadedPage, (int)pos);
        }

    }
}
