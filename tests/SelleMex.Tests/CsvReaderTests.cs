/*
 * Loads one semicolon-separated text with a quoted separator, CRLF line ends and a blank line,
 * then checks the data rows it yields and their lookups by header name.
 */
using System.Linq;
using ESM;
using Xunit;

public class CsvReaderTests
{
    [Fact]
    public void QuotedFieldKeepsTheSeparatorAndRowsAreReadByColumnName()
    {
        var reader = new CsvReader();
        reader.Load('\n', ';', '"', "Id;Item;Amount\r\na;\"Bow; long\";3\r\n\r\nb;Arrow;\n");

        var rows = reader.EnumDataRows().ToList();

        Assert.Equal(2, rows.Count);
        Assert.Equal("Bow; long", rows[0].GetString("Item"));
        Assert.Equal(3, rows[0].GetInt("Amount"));
        Assert.True(rows[0].HasColumn("Amount"));
        Assert.False(rows[1].HasColumn("Amount"));
        // Row b's empty last field counts as no Amount column, so GetFloat falls back to the given
        // default of 7.
        Assert.Equal(7f, rows[1].GetFloat("Amount", 7f));
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => rows[1].GetString("Weight"));
    }
}
