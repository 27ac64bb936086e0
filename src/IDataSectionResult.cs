/*
 * Declares a writable named section that collects values from strings, other sections or a
 * DataTable; the binary formatter writes its Name, ColumnsCount and Values into each section of an
 * outgoing packet.
 */
using System.Collections.Generic;
using System.Data;

namespace Garrino.Efir.Communication
{
    public interface IDataSectionResult
    {
        IEnumerable<string> Values
        {
            get;
        }

        string Name
        {
            get;
        }

        bool IsEmpty
        {
            get;
        }

        void AddData(string data);

        void AddData(IDataSectionResult sourceSection);

        void AddData(DataTable table);

        void AddValue(string name, string data);

        string PeekData(int index);

        int ValuesCount
        {
            get;
        }

        int ColumnsCount
        {
            get;
            set;
        }
    } // IDataSectionResult
}
