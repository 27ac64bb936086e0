/*
 * Holds a named section of string values in one flat, row-major list. The list can be read as a
 * table of ColumnsCount columns per row or, when it has two columns, as a name/value map. Values
 * arrive through AddValue, AddParameter or the AddData overloads, and these check that the column
 * count stays consistent. The first map read with values present builds a SortedList over the
 * pairs and marks the section read-only, so any later addition through AddValue throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Garrino.Efir.Communication.Protocols;

namespace Garrino.Efir.Communication
{
	public sealed class DataSection : IDataSectionQuery, IDataSectionResult
	{
		#region Fields
		int _columnsCount;

		readonly List<string> _values = new List<string>();

		readonly IProtocolFormatter _protocolFormatter;

		/// <summary>
		/// Cached map built by CreateDictionaryOverList; it stays null until the first read and
		/// while the section is empty.
		/// </summary>
		SortedList<string, string> _valuesAsDictionary;

		bool _readonly;

		/// <summary>
		/// Set by AddValue so that GetAsDictionary knows the cached map is stale.
		/// </summary>
		bool _isValuesUpdated;

		#endregion

		public DataSection(string name, IProtocolFormatter ipf = null)
		{
			Name = name;
			_protocolFormatter = ipf;
		}

		public DataSection(string name, uint windowNumber, IProtocolFormatter ipf = null)
		{
			Name = name;
			WindowNumber = windowNumber;
			_protocolFormatter = ipf;
		}

		#region auxilary methods


		public SortedList<string, string> GetAsDictionary()
		{
			if (_valuesAsDictionary == null || _isValuesUpdated)
			{
				_valuesAsDictionary = CreateDictionaryOverList();
				_isValuesUpdated    = false;
			}

			return _valuesAsDictionary ?? new SortedList<string, string>();
		}

		#endregion

		private void UpdateColumnsCount()
		{
			_columnsCount = _values.Count;
		}

		public void AddValue(string val)
		{
			ThrowIfReadonly();
			_values.Add(val);
			_isValuesUpdated = true;
		}

		/// <summary>
		/// Appends name, then value, as one two-column row, and refuses a section that already
		/// holds a different column count.
		/// </summary>
		public void AddParameter(string name, string val)
		{
			if (_columnsCount != 0 && _columnsCount != 2)
			{
				throw new Exception(RS.IllegalColumnsInResult);
			}

			AddValue(name);
			AddValue(val);

			_columnsCount = 2;
		}

		void ThrowIfReadonly()
		{
			if (_readonly)
				throw new Exception(string.Format(RS.SectionIsReadonly, Name));
		}

		/// <summary>
		/// Pairs each even position with the odd position after it: values [b, 2, a, 1] give the
		/// map a=1, b=2, ordered by key with the default string comparer rather than by insertion
		/// order. A repeated name makes SortedList.Add throw.
		/// </summary>
		SortedList<string, string> CreateDictionaryOverList()
		{
			if (_values.Count == 0)
			{
				return null;
			}
			if (_columnsCount != 2)
			{
				throw new Exception(string.Format(RS.IllegfalCoumnsCount, _values.Count, Name));
			}
			if (_values.Count % 2 != 0)
			{
				throw new Exception(string.Format(RS.DataIsnOdd, _values.Count, Name));
			}
			
			var sortedList = new SortedList<string, string>(_values.Count / 2);
			for (var i = 0; i < _values.Count; i += 2)
			{
				sortedList.Add(_values[i], _values[i + 1]);
			}

			// после заполнения возвращаемого результата, считать его коллекцию значений доступной только на чтение
			_readonly = true;
			
			return sortedList;
		}

		#region IDataSectionQuery Members

		public string Name { get; private set; }

		public uint WindowNumber { get; private set; }

		public bool IsEmpty
		{
			get { return _values.Count == 0; }
		}

		/// <summary>
		/// Количество строк
		/// </summary>
		public int RowCount
		{
			// Derived from the flat list: 6 values in 2 columns give 3 rows.
			get { return _columnsCount == 0 ? 0 : ValuesCount / _columnsCount; }
		}

		public string GetData(int rowIndex, int columnIndex)
		{
			// Row-major lookup: with 3 columns, row 1 column 2 is list index 1*3+2 = 5.
			return _values[rowIndex * ColumnsCount + columnIndex];
		}

		/// <summary>
		/// Есть ли в запросе параметр с заданным именем?
		/// </summary>
		public bool HasValue(string name)
		{
			return GetAsDictionary().ContainsKey(name);
		}


		/// <summary>
		/// Вернуть значение параметра. Если параметра нет, вернуть пустую строку.
		/// </summary>
		public string this[string valueName]
		{
			get
			{
				string value;
				return GetAsDictionary().TryGetValue(valueName, out value) ? value : string.Empty;
			}
		}

		/// <summary>
		/// Вернуть значение параметра по его индексу.
		/// </summary>
		public string this[int valueIndex]
		{
			// Indexes the key-sorted values, so position 0 is the value of the smallest name, not
			// of the first name added.
			get { return GetAsDictionary().Values[valueIndex]; }
		}

		/// <summary>
		/// Перечисление всех значений параметров
		/// </summary>
		public IEnumerable<string> DataValues
		{
			get { return GetAsDictionary().Values; }
		}

		/// <summary>
		/// Количество параметров в запросе
		/// </summary>
		public int DataValuesCount
		{
			get { return GetAsDictionary().Count; }
		}
		#endregion

		#region IDataSectionResult Members

		public IEnumerable<string> Values
		{
			get { return _values; }
		}

		/// <summary>
		/// Добавить данные в секцию
		/// </summary>
		/// <param name="data">Данные</param>
		public void AddData(string data)
		{
			// Each single value widens the one row: after three AddData(string) calls the section
			// has 3 columns and a RowCount of 1.
			AddValue(data);
			UpdateColumnsCount();
		}

		/// <summary>
		/// Добавить данные в секцию
		/// </summary>
		/// <param name="sourceSection">Секция входных данных</param>
		public void AddData(IDataSectionResult sourceSection)
		{
			ThrowIfReadonly();

			// Copies the source's values and column count; a non-empty section must already have
			// the same width.
			if (_columnsCount != 0 && _columnsCount != sourceSection.ColumnsCount)
			{
				throw new Exception(RS.IllegalColumnsInResult);
			}

			_values.AddRange(sourceSection.Values);
			_columnsCount = sourceSection.ColumnsCount;
		}

		/// <summary>
		/// Добавить данные в секцию
		/// </summary>
		/// <param name="table">Результат запроса к базе</param>
		public void AddData(DataTable table)
		{
			if (_columnsCount != 0 && _columnsCount != table.Columns.Count)
			{
				throw new Exception(RS.IllegalColumnsInResult);
			}

			// Flattens the table row by row and converts every cell with the formatter given to
			// the constructor, so this overload needs one.
			foreach (DataRow row in table.Rows)
			{
				for (var i = 0; i < table.Columns.Count; i++)
				{
					AddValue(_protocolFormatter.ObjectToString(row[i]));
				}
			}
			_columnsCount = table.Columns.Count;
		}

		public void AddValue(string name, string data)
		{
			AddParameter(name, data);
		}

		/// <summary>
		/// Examine certain element without removing it
		/// </summary>
		/// <param name="index">Index of interesting element in the list</param>
		/// <returns>Whatever is behind the index</returns>
		public string PeekData(int index)
		{
			return _values[index];
		}
		/// <summary>
		/// Number of elements in the set
		/// </summary>
		public int ValuesCount
		{
			get { return _values.Count; }
		}

		/// <summary>
		/// Количество колонок в этом наборе значений
		/// </summary>
		public int ColumnsCount
		{
			get { return _columnsCount; }
			set { _columnsCount = value; }
		}

		#endregion
	}
}
