/*
 * Unit tests that pin down how DataSection keeps values in rows and columns, reads a two-column
 * section as a name-value map sorted by name, fills a table from a DataTable and from other
 * sections, and which messages it throws when the shapes do not match. Each test builds its own
 * sections, so the tests share no state. Inside a test the order of calls matters, because after
 * the section has been read as a map, later writes are refused.
 */
using System;
using System.Data;
using System.Linq;
using Garrino.Efir.Communication;
using Garrino.Efir.Communication.Protocols;
using Xunit;

public class DataSectionTests
{
	[Fact]
	public void Parameters_ReadAsSortedMap_ThenSectionIsReadonly()
	{
		var ds = new DataSection("Params");
		// "b" goes in before "a" so that the sorted order of the reads below can be seen.
		ds.AddParameter("b", "2");
		ds.AddValue("a", "1");

		// The keys come back as a, b even though b was added first, so the map is sorted by name
		// and not by insertion order.
		Assert.Equal(new[] { "a", "b" }, ds.GetAsDictionary().Keys);
		Assert.Equal("1", ds["a"]);
		// A name that is not present gives an empty string instead of throwing.
		Assert.Equal("", ds["missing"]);
		Assert.Equal("2", ds[1]);
		Assert.True(ds.HasValue("b"));
		// The values come back as 1, 2 and not 2, 1, which is the order of the names a and b.
		Assert.Equal(new[] { "1", "2" }, ds.DataValues);
		Assert.Equal(2, ds.DataValuesCount);

		// Once the section has been read, any write is refused, and the message names the section.
		var e = Assert.Throws<Exception>(() => ds.AddParameter("c", "3"));
		Assert.Equal("Секция Params запрошена только на чтение и в нее нельзя записывать дополнительные данные.", e.Message);
		Assert.Throws<Exception>(() => ds.AddData(new DataSection("Other")));
	}

	[Fact]
	public void Table_IsFilledFromValuesSectionsAndDataTables()
	{
		// Three AddData calls on a new section make one row of three columns.
		var row = new DataSection("Row");
		row.AddData("x");
		row.AddData("y");
		row.AddData("z");
		Assert.Equal(3, row.ColumnsCount);
		Assert.Equal(1, row.RowCount);

		var table = new DataTable();
		table.Columns.Add("Name", typeof(string));
		table.Columns.Add("Price", typeof(decimal));
		table.Columns.Add("Note", typeof(string));
		table.Rows.Add("a", 1.5m, DBNull.Value);
		table.Rows.Add("b", 2m, "n");

		// With this formatter, the decimal 1.5m becomes "1.5" and DBNull becomes an empty string.
		var ds = new DataSection("T", new BinV5ProtocolFormatter());
		ds.AddData(table);
		// The three-cell row section comes after the two table rows, so it adds a third row:
		// RowCount is 3 and ValuesCount is 3 × 3 = 9.
		ds.AddData(row);

		Assert.Equal(3, ds.ColumnsCount);
		Assert.Equal(3, ds.RowCount);
		// GetData takes the row first and then the column, so row 0, column 1 is the Price 1.5m.
		Assert.Equal("1.5", ds.GetData(0, 1));
		Assert.Equal("", ds.GetData(0, 2));
		Assert.Equal("n", ds.GetData(1, 2));
		Assert.Equal("z", ds.GetData(2, 2));
		// PeekData takes a flat index. The cells run a, 1.5, "", b, so index 3 is the first cell
		// of the second row.
		Assert.Equal("b", ds.PeekData(3));
		Assert.Equal(9, ds.ValuesCount);
	}

	[Fact]
	public void WrongShapes_ThrowTheResourceMessages()
	{
		var wide = new DataSection("Wide");
		wide.AddData("x");
		wide.AddData("y");
		wide.AddData("z");

		const string illegalColumns = "Добавляемые данные содержат другое количество колонок. Не подходит для секции результирующих данных с несколькими раздами между колонками.";
		// A three-column section cannot take a name-value pair, which is two cells wide.
		Assert.Equal(illegalColumns, Assert.Throws<Exception>(() => wide.AddParameter("n", "v")).Message);
		var pair = new DataSection("Pair");
		pair.AddParameter("n", "v");
		// The reverse fails as well: a two-column section refuses a three-column section, and even
		// an empty DataTable, whose column count is not two.
		Assert.Equal(illegalColumns, Assert.Throws<Exception>(() => pair.AddData(wide)).Message);
		Assert.Equal(illegalColumns, Assert.Throws<Exception>(() => pair.AddData(new DataTable())).Message);

		// A lookup by name needs one or two columns. With three, it throws and the message gives
		// the count.
		Assert.Equal("Нефильное количество колонок в данных 3. Поддерживается только два или один параметры в колонке, когда секция Wide представляет собой таблицу типа имя-значение.",
			Assert.Throws<Exception>(() => wide["x"]).Message);

		// Forcing ColumnsCount to 2 and adding one value leaves an odd cell count of 1, which
		// HasValue rejects.
		var odd = new DataSection("Odd") { ColumnsCount = 2 };
		odd.AddValue("n");
		Assert.StartsWith("Данных в секции оказалось 1, что является нечетным числом.", Assert.Throws<Exception>(() => odd.HasValue("n")).Message);

		// An empty section answers every lookup without throwing: false, an empty string and zero.
		var empty = new DataSection("Empty");
		Assert.False(empty.HasValue("n"));
		Assert.Equal("", empty["n"]);
		Assert.Equal(0, empty.DataValuesCount);
	}
}
