/*
 * Contracts for a named section of string values. One interface reads values by name or position
 * and reports counts. The other builds a result from strings, other sections, DataTables or
 * name/value pairs.
 */
using System.Collections.Generic;
using System.Data;
using Garrino.Efir.Communication.Protocols;

namespace Garrino.Efir.Communication
{
	public interface IDataSectionQuery
	{
		string Name { get; }
		bool IsEmpty { get; }
		bool HasValue(string name);
		string this[string valueName] { get; }
		string this[int valueIndex] { get; }
		IEnumerable<string> DataValues { get; }
		int DataValuesCount { get; }
	}

	public interface IDataSectionResult
	{
		IEnumerable<string> Values { get; }
		string Name { get; }
		bool IsEmpty { get; }
		void AddData(string data);
		void AddData(IDataSectionResult sourceSection);
		void AddData(DataTable table);
		void AddValue(string name, string data);
		string PeekData(int index);
		int ValuesCount { get; }
		int ColumnsCount { get; set; }
	}
}
