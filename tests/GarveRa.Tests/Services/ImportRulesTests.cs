/*
 * Tests the static import helpers without a service host. They cover parsing and merging
 * merged-sheet keys, building business keys, mapping Graph column JSON to column metadata, and
 * keying that metadata by field name. They also cover inferring column types from strings and
 * Excel cells, and comparing file types against target column types. Most are theories whose
 * inline rows are the worked examples; the ColumnMapper tests deserialize raw Graph JSON with
 * System.Text.Json before mapping it.
 */
using System.Text.Json;
using GarveRa.Services.Services.Import;
using Telrenor.SharePointImport.Graph;
using Telrenor.SharePointImport.Models;

namespace GarveRa.Tests.Services;

public class ImportRulesTests
{
    [Theory]
    [InlineData("002_Book.xlsx — Sheet_1", 2, "b.csv")]
    [InlineData("000_a_b.xlsx — S", 0, "a.xlsx")]
    [InlineData("Sheet1", -1, null)]
    [InlineData("007_x.xlsx — S", 7, null)]
    public void MergedSheetKey_ResolvesFileIndexAndSourcePath(string key, int expectedIndex, string? expectedPath)
    {
        // The index out-parameter is checked even when parsing fails, so a failed parse must leave
        // it at -1.
        Assert.Equal(expectedIndex >= 0, ImportSourceMergeUtilities.TryGetFileIndexZeroBasedFromMergedSheetKey(key, out var index));
        Assert.Equal(expectedIndex, index);
        Assert.Equal(expectedPath != null,
            ImportSourceMergeUtilities.TryGetSourcePathFromMergedSheetKey(key, ["a.xlsx", "", "b.csv"], out var path));
        // When lookup fails, the path out-parameter is expected to be string.Empty, not null.
        Assert.Equal(expectedPath ?? string.Empty, path);
    }

    [Fact]
    public void MergeSheetsInto_SuffixesCollidingKeys()
    {
        var target = new Dictionary<string, ListColumnsAndItemsResult>();
        // The key that the first merge would produce is already marked as used, so both merges
        // collide.
        var used = new HashSet<string> { "001_b.csv — b" };

        ImportSourceMergeUtilities.MergeSheetsInto(target, new() { ["b"] = new() }, 1, "/x/b.csv", used);
        ImportSourceMergeUtilities.MergeSheetsInto(target, new() { ["b"] = new() }, 1, "/y/b.csv", used);

        // Suffixes start at (2) and keep counting across calls because the same used set is passed
        // to both. The source directory is not part of the key, so /x/b.csv and /y/b.csv collide,
        // and the file index 1 becomes "001".
        Assert.Equal(new[] { "001_b.csv — b (2)", "001_b.csv — b (3)" }, target.Keys);
    }

    [Theory]
    [InlineData(new[] { "A", "B" }, "x|7", true)]
    [InlineData(new[] { "B", "A" }, "7|x", true)]
    [InlineData(new[] { "A", "Missing" }, "x|", false)]
    [InlineData(new[] { "A", "Empty" }, "x|", false)]
    public void CreateBusinessKey_JoinsValuesInColumnOrder(string[] columns, string expected, bool complete)
    {
        // Empty holds a real null (the ! only satisfies the object value type), so a null value is
        // tested as well as a missing key.
        var fields = new Dictionary<string, object> { ["A"] = "x", ["B"] = 7, ["Empty"] = null! };

        var key = DataProcessingUtility.CreateBusinessKey(fields, columns);

        Assert.Equal(expected, key);
        Assert.Equal(complete, DataProcessingUtility.IsBusinessKeyComplete(key));
    }

    [Theory]
    [InlineData("""{"name":"Due","type":" DateTime "}""", SharePointColumnType.DateTime)]
    [InlineData("""{"name":"Body","text":{"allowMultipleLines":true}}""", SharePointColumnType.Note)]
    [InlineData("""{"name":"Owner","type":"odd","personOrGroup":{}}""", SharePointColumnType.User)]
    [InlineData("""{"name":"Link","hyperlinkOrPicture":{"isPicture":true}}""", SharePointColumnType.Url)]
    [InlineData("""{"name":"X"}""", SharePointColumnType.Unknown)]
    public void ColumnMapper_DetectsTypeFromTypeStringThenFacets(string json, SharePointColumnType expected)
    {
        var column = JsonSerializer.Deserialize<GraphColumnDefinition>(json)!;

        Assert.Equal(expected, SharePointColumnMapper.Map(column).ColumnType);
    }

    [Fact]
    public void ColumnMapper_MapsGraphColumnPayload()
    {
        // An empty displayName is expected to fall back to the internal name and a null indexed to
        // become false. The default value object is expected to reduce to the text "5", and
        // decimalPlaces "two" to become 2.
        const string json = """
            {"id":"c1","name":"Amount","displayName":"","required":true,"indexed":null,
             "defaultValue":{"value":5},"number":{"minimum":1,"maximum":9,"decimalPlaces":"two"},
             "validation":{"formula":"=[Amount]>0","defaultLanguage":"en-US",
                           "descriptions":[{"languageTag":"en-US","displayName":"Must be positive"}]},
             "sourceContentType":{"id":"0x01","name":"Item"}}
            """;

        var meta = SharePointColumnMapper.Map(JsonSerializer.Deserialize<GraphColumnDefinition>(json)!);

        Assert.Equal(("c1", "Amount", "Amount"), (meta.Id, meta.InternalName, meta.DisplayName));
        Assert.True(meta.Required);
        Assert.False(meta.Indexed);
        Assert.Equal("5", meta.DefaultValue);
        Assert.Equal(("0x01", "Item"), (meta.SourceContentTypeId, meta.SourceContentTypeName));
        Assert.Equal("=[Amount]>0", meta.Validation.Formula);
        // The validation message is taken from the displayName of the descriptions entry.
        Assert.Equal("Must be positive", meta.Validation.Message);
        Assert.Equal("en-US", meta.Validation.DefaultLanguage);
        Assert.Equal((1d, 9d, 2), (meta.Validation.Minimum, meta.Validation.Maximum, meta.Validation.DecimalPlaces));
    }

    [Fact]
    public void MetadataByFieldKey_KeysLookupsByLookupId()
    {
        // A lookup column is keyed by its name plus "LookupId", and a column with an empty
        // internal name gets no entry.
        var columns = new[]
        {
            new SharePointColumnMetadata { InternalName = "Customer", ColumnType = SharePointColumnType.Lookup },
            new SharePointColumnMetadata { InternalName = "Title", ColumnType = SharePointColumnType.Text },
            new SharePointColumnMetadata { InternalName = "" },
        };

        var byKey = SharePointColumnMetadataByFieldKey.ToDictionary(columns);

        Assert.Equal(new[] { "CustomerLookupId", "Title" }, byKey.Keys);
        // ContainsKey("title") expects the keys to be compared case-insensitively.
        Assert.True(byKey.ContainsKey("title"));
    }

    [Theory]
    [InlineData(null, InferredFileColumnType.Empty)]
    [InlineData("  ", InferredFileColumnType.Empty)]
    [InlineData("TRUE", InferredFileColumnType.Boolean)]
    [InlineData("1", InferredFileColumnType.Number)]
    [InlineData("1,234.5", InferredFileColumnType.Number)]
    [InlineData("2024-02-29", InferredFileColumnType.DateTime)]
    [InlineData("hello", InferredFileColumnType.Text)]
    public void InferFromString_TriesBooleanNumberDateThenText(string? raw, InferredFileColumnType expected)
    {
        Assert.Equal(expected, SourceColumnTypeInference.InferFromString(raw));
    }

    [Theory]
    [InlineData(InferredFileColumnType.Number, SharePointColumnType.Currency, false, false)]
    [InlineData(InferredFileColumnType.Text, SharePointColumnType.Number, true, true)]
    [InlineData(InferredFileColumnType.Text, SharePointColumnType.DateTime, true, true)]
    [InlineData(InferredFileColumnType.Boolean, SharePointColumnType.Boolean, false, false)]
    [InlineData(InferredFileColumnType.Empty, SharePointColumnType.Number, false, true)]
    [InlineData(InferredFileColumnType.Number, SharePointColumnType.Text, false, false)]
    [InlineData(InferredFileColumnType.DateTime, SharePointColumnType.Choice, false, false)]
    public void SourceTypeCompatibility_ChecksStrictTargetsOnly(
        InferredFileColumnType inferred, SharePointColumnType target, bool mismatch, bool hasMessage)
    {
        // The inferred file type is converted to a column type first, and both checks receive that
        // converted type.
        var fileType = FileColumnInferenceMapper.InferToSharePointColumnType(inferred);

        Assert.Equal(mismatch, SharePointSourceTypeCompatibility.IsFileVersusTargetMismatch(fileType, target));
        Assert.Equal(hasMessage, SharePointSourceTypeCompatibility.GetFileVersusTargetMismatchMessage(fileType, target) != null);
    }

    [Fact]
    public void InferFromExcelCell_UsesNativeCellTypes()
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("S");
        ws.Cell(1, 1).Value = new DateTime(2024, 1, 2);
        ws.Cell(1, 2).Value = 3.5;
        ws.Cell(1, 3).Value = "abc";

        // The type comes from each cell's stored value type, not from parsing text, and a cell
        // never written gives Empty.
        Assert.Equal(InferredFileColumnType.DateTime, SourceColumnTypeInference.InferFromExcelCell(ws.Cell(1, 1)));
        Assert.Equal(InferredFileColumnType.Number, SourceColumnTypeInference.InferFromExcelCell(ws.Cell(1, 2)));
        Assert.Equal(InferredFileColumnType.Text, SourceColumnTypeInference.InferFromExcelCell(ws.Cell(1, 3)));
        Assert.Equal(InferredFileColumnType.Empty, SourceColumnTypeInference.InferFromExcelCell(ws.Cell(1, 4)));
    }
}
