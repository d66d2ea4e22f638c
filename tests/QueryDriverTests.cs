/*
 * Tests QueryDriver end to end on the twelve-record customer file: paged and simple queries, the
 * JSON, Excel and list item adapters, and the errors they report. The helpers build each driver
 * the same way, and a simple query reuses the paged query's single parameter slot for its
 * placeholder value. The remaining tests check parsing rules on their own: query fields, field
 * aliases, and the starred operators used on DB2 platforms.
 */
namespace ASNA.Helpers.DataServices.Tests
{
  using System;
  using System.Data;
  using System.IO;
  using System.Linq;
  using System.Web.UI.WebControls;
  using ASNA.DataGate.Client;
  using ClosedXML.Excel;
  using Newtonsoft.Json.Linq;
  using Xunit;

  /// <summary>
  /// Runs QueryDriver on the sample database under stubs/data (SAMPLES/CUSTMAST, keyed by
  /// CMCUSTNO 1 to 12).
  /// </summary>
  public class QueryDriverTests
  {
    #region Helpers

    private static AdgConnection Connection()
    {
      return new AdgConnection(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
    }

    private static QueryDriver NewPagedQuery(string FieldsList, int Rows, decimal StartAfter, AdgConnection Database = null)
    {
      var Driver = new QueryDriver(Database ?? Connection());
      Driver.Args.Inputs.Library = "samples";
      Driver.Args.Inputs.File = "custmast";
      Driver.Args.Inputs.FieldsList = FieldsList;
      Driver.Args.Inputs.Rows = Rows;
      // StartAfter is the key that the page begins after; for example, 2 with 5 rows reads 3
      // through 7.
      Driver.Args.Inputs.QueryParms.Add(new QueryField("CMCUSTNO", StartAfter));
      return Driver;
    }

    private static QueryDriver NewSimpleQuery(string Query, string ParmName, string ParmValue, AdgConnection Database = null)
    {
      var Driver = NewPagedQuery("cmcustno,cmname:name", -1, 0, Database);
      Driver.Args.Inputs.Query = Query;
      // The placeholder parameter replaces the starting key at index 0, so the query has only one
      // parameter.
      Driver.Args.Inputs.QueryParms[0] = new QueryField(ParmName, ParmValue);
      return Driver;
    }

    private static decimal[] Numbers(object Table)
    {
      // CMCUSTNO is unboxed as decimal because that is the key column's type in the file.
      return ((DataTable)Table).Rows.Cast<DataRow>().Select(Row => (decimal)Row["CMCUSTNO"]).ToArray();
    }

    #endregion // Helpers

    #region Jobs

    [Fact]
    public void PagedQueryReadsTheListedFieldsAfterTheKeyInKeyOrder()
    {
      var Driver = NewPagedQuery("cmcustno,cmname:name", 5, 2);
      var Table = (DataTable)Driver.Exec();
      var Outputs = Driver.Args.Outputs;

      Assert.Null(Driver.Args.Error.ErrorMessage);
      Assert.Equal(new[] { "CMCUSTNO", "CMNAME" }, Table.Columns.Cast<DataColumn>().Select(Column => Column.ColumnName));
      Assert.Equal(new[] { 3m, 4m, 5m, 6m, 7m }, Numbers(Table));
      Assert.Equal(5, Outputs.ResultRowCount);
      Assert.Equal(2, Outputs.ResultColCount);
      // With all 12 records counted, the phrase reads "5 of ~12", and MoreRowsForward is true
      // because 8 through 12 remain.
      Assert.Equal(12, Outputs.TotalRecordCount);
      Assert.Equal("5 of ~12", Outputs.RecordCountPhrase);
      Assert.Equal("3", Outputs.StartingKeys.Single().FieldValue);
      Assert.Equal("7", Outputs.EndingKeys.Single().FieldValue);
      Assert.True(Outputs.MoreRowsForward);
    }

    [Fact]
    public void NextPageGoesOnFromTheEndingKeysWithOrWithoutTheDriversState()
    {
      var Driver = NewPagedQuery("cmcustno,cmname:name", 5, 2);
      Driver.Exec();
      // QueryState is captured after Exec so that a new driver on a new connection can go on from
      // the same ending key.
      var State = Driver.Args.Outputs.QueryState;

      Assert.Equal(new[] { 8m, 9m, 10m, 11m, 12m }, Numbers(Driver.NextPage()));
      // The page 8 to 12 ends at the last record, so no rows remain forward.
      Assert.False(Driver.Args.Outputs.MoreRowsForward);

      var Stateless = new QueryDriver(Connection());
      Assert.Equal(new[] { 8m, 9m, 10m, 11m, 12m }, Numbers(Stateless.NextPage(State)));
      Assert.Equal("5 of ~12", Stateless.Args.Outputs.RecordCountPhrase);

      var Simple = NewSimpleQuery("CMSTATE = '{CMSTATE}'", "CMSTATE", "TX");
      Simple.Exec();
      // Without paging data, NextPage throws an ArgumentException instead of writing Args.Error.
      Assert.StartsWith("Persisted paging data not available", Assert.Throws<ArgumentException>(() => Simple.NextPage()).Message);
    }

    [Fact]
    public void SimpleQueryFillsPlaceholdersAndSortsByOrderByFields()
    {
      var Database = Connection();
      // Setting the label to a DB2 platform makes the query's AND and CT take their starred forms
      // before the file is opened.
      Database.SourceProfile.Label = "IBM I";
      // The placeholder's spaces and lower case still match the parameter name.
      var Driver = NewSimpleQuery("CMSTATE = '{ cmstate }' AND CMNAME CT 'ar'", "cmstate", "TX", Database);
      // A sort order of 1 sorts by name in descending order.
      Driver.Args.Inputs.OrderBy.Add(new QueryOrderByField("CMNAME", 1));

      Assert.Equal(new[] { 1m, 3m, 7m }, Numbers(Driver.Exec()));
      Assert.Null(Driver.Args.Error.ErrorMessage);
      Assert.Equal("3 of ~3", Driver.Args.Outputs.RecordCountPhrase);
    }

    [Fact]
    public void JsonAdapterWritesCountsAliasesAndKeys()
    {
      var Driver = NewPagedQuery("cmcustno:id,cmname:name", 2, 0);
      Driver.OverrideAdapter(new ToJsonAdapter(Driver.Args));
      var Json = JObject.Parse((string)Driver.Exec());

      Assert.Equal(2, (int)Json["resultRowCount"]);
      Assert.Equal(12, (int)Json["totalRowCount"]);
      Assert.Equal("2 of ~12", (string)Json["rowCountPhrase"]);
      Assert.Equal(new[] { "id", "name" }, ((JObject)Json["list"][0]).Properties().Select(Property => Property.Name));
      Assert.Equal("Parker Tools", (string)Json["list"][0]["name"]);
      Assert.Equal("2", (string)Json["list"][1]["id"]);
      Assert.Equal("1", (string)Json["startingKey"][0]["CMCUSTNO"]);
      Assert.Equal("2", (string)Json["endingKey"][0]["CMCUSTNO"]);

      // No customer is in state ZZ, so the list is empty and an error message is set in the JSON.
      var Empty = NewSimpleQuery("CMSTATE = '{CMSTATE}'", "CMSTATE", "ZZ");
      // indentJson produces multi-line output, which the check for a newline confirms.
      Empty.Args.Inputs.Options["indentJson"] = true;
      Empty.OverrideAdapter(new ToJsonAdapter(Empty.Args));
      var Text = (string)Empty.Exec();
      Json = JObject.Parse(Text);

      Assert.Contains("\n", Text);
      Assert.Empty(Json["list"]);
      Assert.Equal("No data found to match query", (string)Json["error"]);
    }

    [Fact]
    public void ExcelAdapterSavesAWorkbookThatOpensAgain()
    {
      var Driver = NewPagedQuery("cmcustno:Number,cmname:Name,cmsales:Sales", 3, 0);
      Driver.Args.Inputs.Options["worksheet_name"] = "Customers";
      var Adapter = new ToExcelAdapter(Driver.Args);
      Driver.OverrideAdapter(Adapter);
      Driver.Exec();
      var FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
      Adapter.SaveToLocalFile(FileName);

      Assert.Null(Driver.Args.Error.ErrorMessage);
      using (var Workbook = new XLWorkbook(FileName))
      {
        var Sheet = Workbook.Worksheet("Customers");
        // Row 1 holds the title, row 3 the aliases as headers, and data starts at row 4; after
        // three records, row 8 holds the timing line.
        Assert.Equal("File: custmast", Sheet.Cell(1, 1).GetString());
        Assert.Equal(new[] { "Number", "Name", "Sales" }, Enumerable.Range(1, 3).Select(Column => Sheet.Cell(3, Column).GetString()));
        Assert.Equal(1m, Sheet.Cell(4, 1).GetValue<decimal>());
        Assert.Equal("Parker Tools", Sheet.Cell(4, 2).GetString());
        Assert.Equal(1520.5m, Sheet.Cell(4, 3).GetValue<decimal>());
        Assert.Equal("", Sheet.Cell(5, 3).GetString());
        Assert.Equal(22, Sheet.Column(2).Width);
        Assert.StartsWith("Milliseconds:", Sheet.Cell(8, 1).GetString());
      }
      File.Delete(FileName);
    }

    [Fact]
    public void ListItemAdapterTakesTextAndValueFromTheirAliases()
    {
      var Driver = NewPagedQuery("cmname:text,cmcustno:value", 2, 0);
      Driver.OverrideAdapter(new ToLisItemArrayAdapter(Driver.Args));
      var Items = (ListItem[])Driver.Exec();

      Assert.Equal(new[] { "Parker Tools", "Bayside Books" }, Items.Select(Item => Item.Text));
      Assert.Equal(new[] { "1", "2" }, Items.Select(Item => Item.Value));

      var NoAliases = NewPagedQuery("cmname,cmcustno", 2, 0);
      NoAliases.OverrideAdapter(new ToLisItemArrayAdapter(NoAliases.Args));

      // Without 'text' and 'value' aliases, Exec returns null and reports the file name.
      Assert.Null(NoAliases.Exec());
      Assert.Equal("'text' or 'value' alias not provided for ListItem for file 'custmast'", NoAliases.Args.Error.ErrorMessage);
    }

    [Fact]
    public void ErrorsLandInArgsError()
    {
      var MissingField = NewPagedQuery("cmcustno,cmzip", 5, 0);
      var NoRows = NewPagedQuery("cmcustno", 0, 0);
      var PagedOrderBy = NewPagedQuery("cmcustno", 5, 0);
      PagedOrderBy.Args.Inputs.OrderBy.Add(new QueryOrderByField("CMNAME", 0));
      // The key 12 is the last one, so no record follows it and the seek ends the file.
      var PastTheEnd = NewPagedQuery("cmcustno", 5, 12);

      Assert.Null(MissingField.Exec());
      Assert.Equal("Field 'cmzip' is not in the custmast file.", MissingField.Args.Error.ErrorMessage);
      // Errors that do not come from the data layer report "No error number".
      Assert.Equal("No error number", MissingField.Args.Error.ErrorNumber);
      Assert.Null(NoRows.Exec());
      Assert.Equal("Query rows cannot be zero.", NoRows.Args.Error.ErrorMessage);
      Assert.Null(PagedOrderBy.Exec());
      Assert.Equal("Paged queries cannot specify 'order by' columns.", PagedOrderBy.Args.Error.ErrorMessage);
      Assert.Null(PastTheEnd.Exec());
      Assert.Equal("FileEndEncountered", PastTheEnd.Args.Error.ErrorNumber);
      // SystemError comes back as the text of the exception's SystemError, which is 0 here.
      Assert.Equal("0", PastTheEnd.Args.Error.SystemError);
    }

    [Fact]
    public void ParseQueryFieldReadsNameTypeAndValue()
    {
      // The form is @name:type'value', with spaces around the parts trimmed; a value without
      // quotes throws, and a field without @ gives a null Name.
      var Field = Parse.ParseQueryField(" @state : b'TX' ");

      Assert.Equal("state", Field.Name);
      Assert.Equal("b", Field.Type);
      Assert.Equal("TX", Field.Value);
      Assert.Throws<ArgumentException>(() => Parse.ParseQueryField("@state:TX"));
      Assert.Null(Parse.ParseQueryField("state").Name);
    }

    #endregion // Jobs

    #region Rules

    [Fact]
    public void FieldsListGivesLowercasedFieldsAndTheirAliases()
    {
      var Inputs = new QueryFileInstanceArgs().Inputs;
      Inputs.FieldsList = "CMCUSTNO : Number, cmname";

      // Fields are trimmed and lowercased, and a field without an alias takes its own name as its
      // alias.
      Assert.Equal(new[] { "cmcustno", "cmname" }, Inputs.Fields);
      Assert.Equal(new[] { "Number", "cmname" }, Inputs.FieldAliases);
      Assert.Equal("Number", Inputs.GetCorrespondingFieldAlias("CmCustNo"));
      Assert.Equal("cmcity", Inputs.GetCorrespondingFieldAlias("cmcity"));
      Assert.Equal("cmcustno", Inputs.GetCorrespondingField("Number"));
      // Field lookup ignores case, but alias lookup does not: "number" matches no alias and comes
      // back unchanged.
      Assert.Equal("number", Inputs.GetCorrespondingField("number"));
    }

    [Fact]
    public void SetCorrectAndOrInQueryStarsOperatorsForDb2PlatformsOnly()
    {
      // The platform name is trimmed and compared without regard to case, and CT is starred along
      // with AND and OR.
      Assert.Equal("A = 1 *AND B *CT 'X' *OR C = 2", DataGateAPI.SetCorrectAndOrInQuery("A = 1 AND B CT 'X' OR C = 2", " ibm i "));
      Assert.Equal("A = 1 *AND B = 2", DataGateAPI.SetCorrectAndOrInQuery("A = 1 AND B = 2", "DB2"));
      // Only whole words change, so ORDERNO, CTYPE and ANDES keep their letters.
      Assert.Equal("ORDERNO = 1 *AND CTYPE = 'ANDES'", DataGateAPI.SetCorrectAndOrInQuery("ORDERNO = 1 AND CTYPE = 'ANDES'", "DB2"));
      Assert.Equal("A = 1 AND B CT 'X'", DataGateAPI.SetCorrectAndOrInQuery("A = 1 AND B CT 'X'", "Local folder"));
    }

    [Fact]
    public void SimpleQueryDoublesQuotesAndSortsByParameterFieldsWithoutOrderBy()
    {
      // The quote inside O'Neil is doubled in the filter, so the value matches customer 4.
      var Quoted = NewSimpleQuery("CMNAME = '{CMNAME}'", "CMNAME", "O'Neil Supply");
      var ByCity = NewSimpleQuery("CMCITY > '{CMCITY}'", "CMCITY", "R");

      Assert.Equal(new[] { 4m }, Numbers(Quoted.Exec()));
      // Without OrderBy, rows are sorted by the parameter's field, here CMCITY in ascending order.
      Assert.Equal(new[] { 11m, 12m, 10m }, Numbers(ByCity.Exec()));
    }

    #endregion // Rules
  }
}
