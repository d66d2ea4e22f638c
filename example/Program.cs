/*
 * Runs each kind of query on the SAMPLES/CUSTMAST file through one connection: a paged query and
 * its next page, a filtered and sorted query, that query as JSON, an Excel export, and list items.
 * NewDriver sets the library, file, field list and row count that every query shares, and
 * NewSimpleQuery adds a filter with placeholders and a sort field. Failures arrive in
 * Driver.Args.Error rather than as exceptions, so each result is printed only after PrintError
 * finds no message.
 */
namespace ASNA.Helpers.DataServices.Example
{
  using System;
  using System.Data;
  using System.IO;
  using System.Web.UI.WebControls;
  using ASNA.DataGate.Client;

  /// <summary>
  /// Runs each kind of query once on the sample database (stubs/data, or the folder given first).
  /// </summary>
  public class Program
  {
    public static void Main(string[] Arguments)
    {
      // The first argument, when given, names the database folder; otherwise stubs/data is taken
      // relative to the working directory.
      var DB = new AdgConnection(Arguments.Length > 0 ? Arguments[0] : Path.Combine("stubs", "data"));

      Console.WriteLine("Paged query, 5 rows after customer 0:");
      var Driver = NewDriver(DB, "cmcustno,cmname:name,cmstate:state", 5);
      // A paged query begins after the CMCUSTNO given here, so 0 starts at the first customer.
      Driver.Args.Inputs.QueryParms.Add(new QueryField("CMCUSTNO", 0));
      PrintRows(Driver, Driver.Exec());
      // MoreRowsForward is true when records remain past this page's ending key, and NextPage
      // continues from that key on the same driver.
      if (Driver.Args.Outputs.MoreRowsForward)
      {
        Console.WriteLine("Next page:");
        PrintRows(Driver, Driver.NextPage());
      }

      Console.WriteLine("Simple query, state TX and name containing 'ar':");
      Driver = NewSimpleQuery(DB);
      PrintRows(Driver, Driver.Exec());

      Console.WriteLine("The same query as JSON:");
      Driver = NewSimpleQuery(DB);
      // Once the adapter is swapped, Exec returns the JSON text instead of a DataTable.
      Driver.OverrideAdapter(new ToJsonAdapter(Driver.Args));
      var Json = Driver.Exec();
      if (!PrintError(Driver)) Console.WriteLine(Json);

      Driver = NewDriver(DB, "cmcustno:Number,cmname:Name,cmcity:City,cmstate:State,cmsales:Sales", 20);
      Driver.Args.Inputs.QueryParms.Add(new QueryField("CMCUSTNO", 0));
      // The adapter is kept in a variable because the workbook is saved through it after Exec,
      // whose return value is not used.
      var Excel = new ToExcelAdapter(Driver.Args);
      Driver.OverrideAdapter(Excel);
      Driver.Exec();
      if (!PrintError(Driver))
      {
        var ExcelFile = Path.Combine(Path.GetTempPath(), "CUSTMAST.xlsx");
        Excel.SaveToLocalFile(ExcelFile);
        Console.WriteLine("Excel workbook saved to {0}", ExcelFile);
      }

      Console.WriteLine("List items:");
      Driver = NewDriver(DB, "cmname:text,cmcustno:value", 4);
      Driver.Args.Inputs.QueryParms.Add(new QueryField("CMCUSTNO", 0));
      // Text and value are taken from the aliases in the field list; without them Exec returns
      // null and sets an error.
      Driver.OverrideAdapter(new ToLisItemArrayAdapter(Driver.Args));
      var Items = Driver.Exec() as ListItem[];
      if (!PrintError(Driver))
        foreach (var Item in Items)
          Console.WriteLine("  {0} = {1}", Item.Text, Item.Value);
    }

    private static QueryDriver NewDriver(AdgConnection DB, string FieldsList, int Rows)
    {
      var Driver = new QueryDriver(DB);
      Driver.Args.Inputs.Library = "samples";
      Driver.Args.Inputs.File = "custmast";
      Driver.Args.Inputs.FieldsList = FieldsList;
      Driver.Args.Inputs.Rows = Rows;
      return Driver;
    }

    private static QueryDriver NewSimpleQuery(AdgConnection DB)
    {
      // A simple query passes -1 rows and relies on Query and OrderBy instead of a starting key.
      var Driver = NewDriver(DB, "cmcustno,cmname:name,cmstate:state", -1);
      // {CMSTATE} is filled from the query parameter of the same name, and CT means "contains".
      Driver.Args.Inputs.Query = "CMSTATE = '{CMSTATE}' AND CMNAME CT 'ar'";
      Driver.Args.Inputs.QueryParms.Add(new QueryField("CMSTATE", "TX"));
      Driver.Args.Inputs.OrderBy.Add(new QueryOrderByField("CMNAME", 0));
      return Driver;
    }

    private static bool PrintError(QueryDriver Driver)
    {
      bool R;

      // A null or empty message means the last call succeeded.
      R = !string.IsNullOrEmpty(Driver.Args.Error.ErrorMessage);
      if (R) Console.WriteLine("  Error: {0}", Driver.Args.Error.ErrorMessage);
      return R;
    }

    private static void PrintRows(QueryDriver Driver, object Result)
    {
      if (PrintError(Driver)) return;
      // The cast holds only while the default adapter is in place, because it returns a DataTable.
      foreach (DataRow Row in ((DataTable)Result).Rows)
        Console.WriteLine("  " + string.Join(" | ", Row.ItemArray));
      Console.WriteLine("  {0}", Driver.Args.Outputs.RecordCountPhrase);
    }
  }
}
