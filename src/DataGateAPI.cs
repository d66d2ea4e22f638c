/*
 * Static helpers used by QueryFile to open and read DataGate files and to prepare query text. They
 * build read-only file adapters and read records one at a time, turn parameters into key arrays,
 * and rewrite AND/OR/CT for DB2 and IBM i. They also escape quotes, prune columns and
 * base64-encode text. No method keeps state, so callers own the connection, adapter and dataset
 * passed in.
 */
namespace ASNA.Helpers.DataServices
{
  using System;
  using System.Data;
  using System.IO;
  using System.Collections.Generic;
  using System.Text.RegularExpressions;

  using ClosedXML.Excel;

  using ASNA.DataGate.Client;
  using ASNA.DataGate.Common;

  using System.Text;
  using ASNA.VisualRPG.Runtime;

  public class DataGateAPI
  {
    #region Construct/Dispose

    public DataGateAPI()
    {
    }

    #endregion // Construct/Dispose

    #region Publics

    public static string Base64Encode(string PlainText)
    {
      string R;

      var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(PlainText);
      R = System.Convert.ToBase64String(plainTextBytes);

      return R;
    }
    public static string Base64Decode(string base64EncodedData)
    {
      string R;

      var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
      R = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

      return R;
    }

    /// <summary>
    /// Splits on commas and drops the whitespace around them, so " a , b,c " gives a, b and c; an
    /// empty input yields one empty element.
    /// </summary>
    public static string[] ParseCommaDelimitedStringIntoArray(string FieldsString)
    {
      string[] R;

      R = System.Text.RegularExpressions.Regex.Split(FieldsString.Trim(), @"\s*,\s*");

      return R;
    }


    /// <summary>
    /// Builds the path as Library/File from trimmed parts, so "MYLIB " and " CUST" give MYLIB/CUST,
    /// and sets read-only access with the optimal blocking factor; the file is not opened here but
    /// by the caller's later open call.
    /// </summary>
    public static FileAdapter OpenDGFileForRead(AdgConnection DB, string Library, string File)
    {
      FileAdapter R;

      var DGFile = new FileAdapter(DB, string.Format(@"{0}/{1}", Library.Trim(), File.Trim()));
      DGFile.OpenAttributes.BlockingFactor = ASNA.DataGate.Providers.FileOpenAttr.OptimalBlockingFactor;
      DGFile.AccessMode = ASNA.DataGate.Common.AccessMode.Read;
      R = DGFile;

      return R;
    }

    /// <summary>
    /// Returns true at end of file and false when a record was read into the dataset; end of file
    /// arrives as a dgException and becomes the result, while any other DataGate error is rethrown.
    /// </summary>
    public static bool ReadNextRecord(ASNA.DataGate.Client.FileAdapter DGFile, ASNA.DataGate.Client.AdgDataSet DGDS)
    {
      try
      {
        DGFile.ReadSequential(DGDS, ASNA.DataGate.Common.ReadSequentialMode.All, ASNA.DataGate.Common.LockRequest.NoLock);
        return false;
      }
      catch (ASNA.DataGate.Common.dgException ex)
      {
        if (ex.Error == ASNA.DataGate.Common.dgErrorNumber.FileEndEncountered)
          return true;
        throw ex;
      }

    }

    /// <summary>
    /// With no order-by columns the query parameter names become the keys with no sort usage;
    /// otherwise the order-by names become the keys and each SortOrder is cast straight to
    /// KeyUsages.
    /// </summary>
    public static void PopulateDGKeysAndUsage(ref string[] Keys, ref KeyUsages[] Usage, QueryFileInstanceArgs QueryArgs)
    {
      switch (QueryArgs.Inputs.OrderBy.Count)
      {
        case 0:
          Keys = new string[QueryArgs.Inputs.QueryParms.Count];
          Usage = new KeyUsages[QueryArgs.Inputs.QueryParms.Count];
          for (int i = 0; i <= QueryArgs.Inputs.QueryParms.Count - 1; i++)
          {
            Keys[i] = QueryArgs.Inputs.QueryParms[i].FieldName;
            Usage[i] = KeyUsages.None;
          }
          break;
        default:
          Keys = new string[QueryArgs.Inputs.OrderBy.Count];
          Usage = new KeyUsages[QueryArgs.Inputs.OrderBy.Count];
          for (int i = 0; i <= QueryArgs.Inputs.OrderBy.Count - 1; i++)
          {
            Keys[i] = QueryArgs.Inputs.OrderBy[i].FieldName;
            Usage[i] = (KeyUsages)QueryArgs.Inputs.OrderBy[i].SortOrder;
          }
          break;

      }
    }

    /// <summary>
    /// Only when the platform label is DB2 or IBM I, ignoring case and padding, are AND, OR and CT
    /// given a leading asterisk, so "A = 1 and B = 2" becomes "A = 1 *AND B = 2"; other platforms
    /// get the query back unchanged.
    /// </summary>
    public static string SetCorrectAndOrInQuery(string Query, string PlatformIdentifier)
    {
      string R;

      var PreppedQuery = Query;

      switch (HelperFunctions.CompareStrings("DB2", PlatformIdentifier.Trim().ToUpper()) == 0 || HelperFunctions.CompareStrings("IBM I", PlatformIdentifier.Trim().ToUpper()) == 0)
      {
        case true:
          PreppedQuery = System.Text.RegularExpressions.Regex.Replace(Query, @"\sAND\b\s*", @" *AND ", RegexOptions.IgnoreCase);
          PreppedQuery = System.Text.RegularExpressions.Regex.Replace(PreppedQuery, @"\sOR\b\s*", @" *OR ", RegexOptions.IgnoreCase);
          PreppedQuery = System.Text.RegularExpressions.Regex.Replace(PreppedQuery, @"\sCT\b\s*", @" *CT ", RegexOptions.IgnoreCase);
          break;

      }


      R = PreppedQuery;
      return R;
    }

    /// <summary>
    /// Doubles each single quote so the value can sit inside a quoted literal, e.g. O'Neil becomes
    /// O''Neil.
    /// </summary>
    public static string EscapeQueryFieldValue(string FieldValue)
    {
      string R;

      string oldValue = @"'";
      string newValue = @"''";


      R = FieldValue.Replace(oldValue, newValue);
      return R;
    }
    #endregion // Publics

    #region Privates

    public static AdgKeyTable GetKeyTable(ASNA.DataGate.Client.FileAdapter DGFile, AdgDataSet DGDS)
    {
      AdgKeyTable R;

      R = DGDS.NewKeyTable(DGFile.GetFormatName(0));

      return R;
    }

    /// <summary>
    /// Keeps only columns whose lower-cased name appears exactly in Args.Inputs.Fields; names are
    /// gathered first and removed afterwards because changing the collection inside the foreach
    /// would break the enumeration.
    /// </summary>
    public static void DeleteColumnsFromDataTable(System.Data.DataTable dt, QueryFileInstanceArgs Args)
    {
      var ColumnsToRemove = new System.Collections.Specialized.StringCollection();
      foreach (DataColumn Column in dt.Columns)
        if (Array.IndexOf(Args.Inputs.Fields, Column.ColumnName.ToLower()) == -1)
          ColumnsToRemove.Add(Column.ColumnName.ToLower());

      foreach (string Column in ColumnsToRemove)
        dt.Columns.Remove(Column);

    }

    /// <summary>
    /// A name with a colon is split around it, so "CUSTNO : Customer" gives CUSTNO and Customer;
    /// without a colon the name is returned twice, so index 1 exists in both cases.
    /// </summary>
    public static string[] GetFieldNameTokens(string FieldName)
    {
      string[] R;

      switch (FieldName.Contains(":"))
      {
        case true:
          R = Regex.Split(FieldName.Trim(), @"\s*:\s*");
          break;

        default:
          R = new string[2];
          R[0] = FieldName;
          R[1] = FieldName;
          break;

      }

      return R;
    }
    #endregion // Privates

  }
}
