/*
 * Holds a named section of string values in a flat list read as rows of ColumnsCount columns,
 * optionally tagged with a window number. Values come in one at a time, as name/value pairs,
 * copied from another section, or converted from a DataTable through the protocol formatter.
 * Two-column sections can also be read by name through a sorted dictionary built lazily from the
 * pairs. Building that dictionary makes the section read-only, so values must all be added before
 * any name-based read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Garrino.Efir.Communication.Protocols;

namespace Garrino.Efir.Communication
{
	public sealed class DataSection : IDataSectionQuery, IDataSectionResult
	{
		/// <summary>
		/// Columns per row. 0 means not yet fixed, and AddParameter and the section and table
		/// AddData overloads accept only 0 or a matching count.
		/// </summary>
		int _columnsCount;
		private readonly IProtocolFormatter _protocolFormatter;

		private SortedList<string, string> _valuesAsDictionary;
		private bool _readonly;
		private bool _isValuesUpdated;
		private readonly List<string> _values = new List<string>();

		public DataSection(string name, IProtocolFormatter ipf = null) {
			Name = name;
			_protocolFormatter = ipf;
		}

		public DataSection(string name, uint windowNumber, IProtocolFormatter ipf = null) {
			Name = name;
			WindowNumber = windowNumber;
			_protocolFormatter = ipf;
		}

		public string Name { get; private set; }

		public uint WindowNumber { get; private set; }

		public bool IsEmpty {
			get { return (_values.Count == 0); }
		}

		public SortedList<string, string> GetAsDictionary() {
			if (_valuesAsDictionary == null || _isValuesUpdated) {
				_valuesAsDictionary = CreateDictionaryOverList();
				_isValuesUpdated = false;
			}

			return _valuesAsDictionary;
		}

		private void UpdateColumnsCount() {
			_columnsCount = _values.Count;
		}
		public void AddValue(string val) {
			ThrowIfReadonly();
			_values.Add(val);

			_isValuesUpdated = true;
		}

		public void AddParameter(string name, string val) {
			if (_columnsCount != 0 && _columnsCount != 2)
				throw new Exception(RS.IllegalColumnsInResult);

			AddValue(name);
			AddValue(val);
			_columnsCount = 2;
		}

		private void ThrowIfReadonly() {
			if (_readonly)
				throw new Exception(string.Format(RS.SectionIsReadonly, Name));
		}

		/// <summary>
		/// Pairs each even-indexed name with the value after it, so values [b,2,a,1] give {a:1,
		/// b:2}. An empty list yields null, and a repeated name makes SortedList.Add throw.
		/// </summary>
		private SortedList<string, string> CreateDictionaryOverList() {
			if (_values.Count <= 0)
				return null;

			if (_columnsCount != 2)
				throw new Exception(string.Format(RS.IllegfalCoumnsCount, _values.Count, Name));

			if (_values.Count % 2 != 0)
				throw new Exception(string.Format(RS.DataIsnOdd, _values.Count, Name));

			var krVals = new SortedList<string, string>(_values.Count / 2);
			for (int i = 0; i < _values.Count; i += 2) {
				krVals.Add(_values[i], _values[i + 1]);
			}

			_readonly = true;

			return krVals;
		}

		public int RowCount {
			get {
				// Row-major layout: 6 values in 2 columns give 3 rows.
				return ValuesCount / _columnsCount;
			}
		}

		public string GetData(int rowIndex, int columnIndex) {
			// With 2 columns, row 1 column 1 is element 1*2+1 = 3.
			return _values[rowIndex * ColumnsCount + columnIndex];
		}

		public bool HasValue(string name) {
			return GetAsDictionary().ContainsKey(name);
		}

		public string this[string valueName] {
			get {
				string val;
				if (!GetAsDictionary().TryGetValue(valueName, out val))
					return string.Empty;

				return val;
			}
		}

		public string this[int valueIndex] {
			get {
				// Positions follow sorted key order, not insertion order: after adding b then a,
				// index 0 is a's value.
				return GetAsDictionary().Values[valueIndex];
			}
		}

		public IEnumerable<string> DataValues {
			get { return GetAsDictionary().Values; }
		}

		public int DataValuesCount {
			get {
				return GetAsDictionary().Count;
			}
		}

		public IEnumerable<string> Values {
			get { return _values; }
		}

		public void AddData(string data) {
			AddValue(data);
			// Each plain AddData widens the single row: after three calls ColumnsCount is 3 and
			// RowCount is 1.
			UpdateColumnsCount();
		}

		public void AddData(IDataSectionResult sourceSection) {
			ThrowIfReadonly();
			if (_columnsCount != 0 && _columnsCount != sourceSection.ColumnsCount)
				throw new Exception(RS.IllegalColumnsInResult);
			// The update flag is not needed here: a built dictionary would already have made the
			// readonly check throw, and an unbuilt one is null and gets built on first read.
			_values.AddRange(sourceSection.Values);
			_columnsCount = sourceSection.ColumnsCount;
		}

		public void AddData(DataTable table) {
			if (_columnsCount != 0 && _columnsCount != table.Columns.Count)
				throw new Exception(RS.IllegalColumnsInResult);
			foreach (DataRow dr in table.Rows)
				for (int i = 0; i < table.Columns.Count; i++) {
					// Each cell goes through the formatter passed to the constructor, so this
					// overload needs one. Rows are flattened column by column.
					AddValue(_protocolFormatter.ObjectToString(dr[i]));
				}
			_columnsCount = table.Columns.Count;
		}

		public void AddValue(string name, string data) {
			AddParameter(name, data);
		}

		public string PeekData(int index) {
			return _values[index];
		}

		public int ValuesCount {
			get {
				return _values.Count;
			}
		}

		public int ColumnsCount {
			get { return _columnsCount; } set { _columnsCount = value; }
		}
	}
}
