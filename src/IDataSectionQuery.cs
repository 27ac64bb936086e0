/*
 * Declares a read-only view of a named data section whose values can be looked up by name or
 * position, enumerated, counted or checked for emptiness.
 */
using System.Collections.Generic;

namespace Garrino.Efir.Communication
{
    public interface IDataSectionQuery
    {
        string Name
        {
            get;
        }

        bool IsEmpty
        {
            get;
        }

        bool HasValue(string name);

        string this[string valueName]
        {
            get;
        }

        string this[int valueIndex]
        {
            get;
        }

        IEnumerable<string> DataValues
        {
            get;
        }

        int DataValuesCount
        {
            get;
        }
    } // IDataSectionQuery
}
