/*
 * Runs a query against one DataGate file and passes the rows through an output adapter, a
 * DataTable builder unless another adapter is supplied. Exec validates inputs, chooses a simple
 * query when query text is present and a paged key-position read otherwise, then renders and saves
 * paging state. It catches every exception into Args.Error. Inputs, outputs and errors live in the
 * shared Args object, which NextPage rebuilds from the encoded state so the next page starts after
 * the previous page's last key.
 */
namespace ASNA.Helpers.DataServices
{
  using System.Data;
  using System.Text.RegularExpressions;
  using System.Diagnostics;
  using System.Text;

  using ASNA.VisualRPG.Runtime;
  using ASNA.DataGate.Client;
  using ASNA.DataGate.Common;
  using Newtonsoft.Json;



  public class QueryFile
  {
    #region Query File members

    private ASNA.DataGate.Client.AdgConnection DGDB;
    ASNA.DataGate.Client.FileAdapter DGFile;
    ASNA.DataGate.Client.AdgDataSet DGDS;

    private iQueryFileAdapter OutputAdapter;

    QueryFileInstanceArgs Args;

    #endregion // Query File members

    #region Construction
    public QueryFile(ASNA.DataGate.Client.AdgConnection DGDB, QueryFileInstanceArgs Args) : this(DGDB, Args, null) { }

    /// <summary>
    /// A null adapter falls back to ToDataTableAdapter, so Exec always has a target for Header,
    /// Row, Footer and Render.
    /// </summary>
    public QueryFile(ASNA.DataGate.Client.AdgConnection DGDB, QueryFileInstanceArgs Args, iQueryFileAdapter OutputAdapter)
    {

      Instantiate();

      this.DGDB = DGDB;
      this.Args = Args;
      if (OutputAdapter == null)
      {
        this.OutputAdapter = new ToDataTableAdapter();
      }
      else
      {
        this.OutputAdapter = OutputAdapter;
      }



    }

    #endregion // Construction


    /// <summary>
    /// Resets per-run outputs, opens the file and runs the chosen read; paging keys are taken
    /// inside the try because MoreRowsForward seeks on the file before the finally closes it.
    /// </summary>
    public DataTable GetQueryRows(int RecordsToRead)
    {
      Args.Outputs.ResultRowCount = 0;
      Args.Outputs.StartingKeys.Clear();
      Args.Outputs.EndingKeys.Clear();

      //Blocking Factor set in factory method
      switch (RecordsToRead)
      {
        // -1 means all rows, capped here at one million.
        case -1:
          RecordsToRead = 1000000;
          break;

        default:
          break;
      }


      DGFile = ASNA.Helpers.DataServices.DataGateAPI.OpenDGFileForRead(DGDB, Args.Inputs.Library, Args.Inputs.File);

      try
      {
        switch (Args.Inputs.QueryType)
        {
          case QueryType.Simple:
            this.ReadRowsWithSimpleQuery(RecordsToRead);
            break;

          default:

            this.ReadRowsWithPagedQuery(RecordsToRead);
            this.SetBeginningAndEndKeys(DGDS.Tables[0]);
            break;

        }

        this.SetRecordCountPhrase();
      }
      finally
      {
        DGFile.Close();
      }
      return DGDS.Tables[0];
    }

    /// <summary>
    /// Each requested field must match a column name ignoring case, otherwise an ArgumentException
    /// naming the field and file ends up in Args.Error via Exec.
    /// </summary>
    private void CheckFieldsListAgainstRecord(DataTable dt)
    {
      foreach (string FieldName in Args.Inputs.Fields)
      {
        var State = false;
        foreach (DataColumn Column in dt.Columns)
          if (HelperFunctions.CompareStrings(Column.ColumnName.ToUpper(), FieldName.ToUpper()) == 0)
            State = true;
        if (!State) throw new System.ArgumentException(string.Format(@"Field '{0}' is not in the {1} file.", FieldName, Args.Inputs.File));
      }

    }

    /// <summary>
    /// When FieldsList is *ALL, ignoring case and padding, it is replaced by the column names
    /// joined with commas; the last character is cut to drop the trailing comma, so CUSTNO,NAME,
    /// becomes CUSTNO,NAME.
    /// </summary>
    private void CheckForFetchingAllColumns(DataTable dt)
    {
      var sb = new System.Text.StringBuilder(1024);
      switch (HelperFunctions.CompareStrings(Args.Inputs.FieldsList.ToUpper().Trim(), @"*ALL") == 0)
      {
        case true:
          foreach (DataColumn Column in dt.Columns)
            sb.Append(Column.ColumnName + @",");
          string AllFields = sb.ToString();
          AllFields = AllFields.Substring(0, AllFields.Length - 1);
          Args.Inputs.FieldsList = AllFields;
          break;

        default:
          break;
      }

    }

    /// <summary>
    /// Opens the whole file, seeks to just after the key built from QueryParms, and passes up to
    /// RecordsToRead rows to the adapter, stopping early at end of file; TotalRecordCount is the
    /// file's record count, not the number read.
    /// </summary>
    private void ReadRowsWithPagedQuery(int RecordsToRead)
    {
      DGDS = null;

      DGFile.OpenNewAdgDataSet(out DGDS);



      Args.Outputs.TotalRecordCount = (int)DGFile.RecordCount;

      CheckForFetchingAllColumns(DGDS.Tables[0]);

      CheckFieldsListAgainstRecord(DGDS.Tables[0]);

      DataGateAPI.DeleteColumnsFromDataTable(DGDS.Tables[0], Args);

      Args.Outputs.ResultColCount = Args.Inputs.Fields.Length;

      bool EndOfFile;

      var KeyTable = DGDS.NewKeyTable(0);
      foreach (var X in Args.Inputs.QueryParms)
        switch (X)
        {
          case QueryField QF:
            KeyTable.Row[QF.FieldName] = QF.FieldValue;
            break;

          default:
            break;
        }
      // Seek key position
      DGFile.SeekKey(SeekMode.RecordAfter, KeyTable);
      // Header comes after the seek and before any row, Footer after the last row, so the adapter
      // sees one complete block even when no row is read.
      OutputAdapter.Header(DGDS.Tables[0]);
      for (var i = 1; i <= RecordsToRead; i++)
      {
        EndOfFile = DataGateAPI.ReadNextRecord(DGFile, DGDS);
        if (EndOfFile)
          break;

        // Populate Result DataTable
        OutputAdapter.Row(DGDS.Tables[0]);
        Args.Outputs.ResultRowCount++;
      }

      OutputAdapter.Footer(DGDS.Tables[0]);

    }

    /// <summary>
    /// Builds the query text, opens a simple query ordered by the keys from PopulateDGKeysAndUsage,
    /// then hands rows to the adapter until end of file or until RecordsToRead rows have been read.
    /// </summary>
    private void ReadRowsWithSimpleQuery(int RecordsToRead)
    {
      var QueryMask = new System.Text.StringBuilder();


      // Upper-casing comes before substitution, so placeholders match FieldName.ToUpper() while
      // parameter values keep their case.
      QueryMask.Append(CheckQueryArgs(Args.Inputs.Query).ToUpper());
      CreateQueryDefinition(QueryMask);

      string[] Keys = null;
      KeyUsages[] Usage = null;

      DataGateAPI.PopulateDGKeysAndUsage(ref Keys, ref Usage, Args);

      var QueryString = QueryMask.ToString();
      QueryString = DataGateAPI.SetCorrectAndOrInQuery(QueryString, DGDB.SourceProfile.Label);

      var RecordsRead = 0;

      // Open the Query
      DGFile.OpenSimpleQuery(ref DGDS, @"*UNIQUE", QueryString, Keys, Usage);

      Args.Outputs.TotalRecordCount = (int)DGFile.RecordCount;

      CheckForFetchingAllColumns(DGDS.Tables[0]);

      CheckFieldsListAgainstRecord(DGDS.Tables[0]);

      DataGateAPI.DeleteColumnsFromDataTable(DGDS.Tables[0], Args);

      Args.Outputs.ResultColCount = Args.Inputs.Fields.Length;

      OutputAdapter.Header(DGDS.Tables[0]);


      while (true)
      {
        if (DataGateAPI.ReadNextRecord(DGFile, DGDS))
          break;

        // Populate Result DataTable
        OutputAdapter.Row(DGDS.Tables[0]);
        Args.Outputs.ResultRowCount++;
        RecordsRead++;
        if (RecordsRead == RecordsToRead)
          break;
      }

      OutputAdapter.Footer(DGDS.Tables[0]);

    }

    /// <summary>
    /// Removes spaces inside braces, so "{ custno }" becomes "{custno}" and can match the
    /// placeholder built in CreateQueryDefinition.
    /// </summary>
    private string CheckQueryArgs(string Query)
    {
      string R;

      var PreppedQuery = Regex.Replace(Query, @"{\s*", @"{");
      PreppedQuery = Regex.Replace(PreppedQuery, @"\s*}", @"}");

      R = PreppedQuery;
      return R;
    }

    /// <summary>
    /// Replaces each {NAME} placeholder with its escaped value, so CUSTNO = '{CUSTNO}' with value
    /// O'Neil becomes CUSTNO = 'O''Neil'; a null FieldValue throws on ToString.
    /// </summary>
    private void CreateQueryDefinition(StringBuilder QueryMask)
    {
      string OldValue, NewValue;

      for (int i = 0; i <= Args.Inputs.QueryParms.Count - 1; i++)
      {
        NewValue = DataGateAPI.EscapeQueryFieldValue(Args.Inputs.QueryParms[i].FieldValue.ToString());
        OldValue = string.Format(@"{{{0}}}", Args.Inputs.QueryParms[i].FieldName.ToUpper());
        QueryMask.Replace(OldValue, NewValue);
      }

    }

    #region Paging

    /// <summary>
    /// Records the QueryParms columns of the first and last rows, trimmed to strings, as starting
    /// and ending keys; with no rows nothing is recorded and MoreRowsForward keeps its previous
    /// value.
    /// </summary>
    private void SetBeginningAndEndKeys(DataTable dt)
    {
      if (dt.Rows.Count > 0)
      {
        DataRow row;

        row = dt.Rows[0];
        foreach (var X in Args.Inputs.QueryParms)
          switch (X)
          {
            case QueryField QF:
              Args.Outputs.StartingKeys.Add(new QueryField(QF.FieldName, row[QF.FieldName].ToString().Trim()));
              break;

            default:
              break;
          }

        row = dt.Rows[dt.Rows.Count - 1];
        foreach (var X in Args.Inputs.QueryParms)
          switch (X)
          {
            case QueryField QF:
              Args.Outputs.EndingKeys.Add(new QueryField(QF.FieldName, row[QF.FieldName].ToString().Trim()));
              break;

            default:
              break;
          }
        Args.Outputs.MoreRowsForward = MoreRowsForward();
      }

    }

    /// <summary>
    /// Probes by seeking past the ending keys: success means another record follows, while end of
    /// file or no matching records means this page was the last; other DataGate errors are
    /// rethrown.
    /// </summary>
    private bool MoreRowsForward()
    {
      bool R;
      var KeyTable = DGDS.NewKeyTable(0);
      var NoMoreRows = false;
      foreach (var X in Args.Outputs.EndingKeys)
        switch (X)
        {
          case QueryField QF:
            KeyTable.Row[QF.FieldName] = QF.FieldValue;
            break;

          default:
            break;
        }
      try
      {
        DGFile.SeekKey(SeekMode.RecordAfter, KeyTable);
        NoMoreRows = false;
      }
      catch (ASNA.DataGate.Common.dgException ex)
      {
        switch (true)
        {

          case true when ex.Error == ASNA.DataGate.Common.dgErrorNumber.FileEndEncountered:
            NoMoreRows = true;
            break;

          case true when ex.Error == ASNA.DataGate.Common.dgErrorNumber.NoRecordsMatchSelectionCriteria:
            NoMoreRows = true;
            break;

          default:
            throw ex;
        }
      }
      R = !NoMoreRows;

      return R;
    }

    /// <summary>
    /// Only paged queries get state: Inputs and Outputs go to JSON, are base64-encoded and joined
    /// with ~, a character base64 never produces, so NextPage can split on it; simple queries clear
    /// the state.
    /// </summary>
    private void SetQueryState()
    {
      switch (string.IsNullOrEmpty(Args.Inputs.Query))
      {
        case true:
          string InputsJSON = JsonConvert.SerializeObject(Args.Inputs);
          string OutputsJSON = JsonConvert.SerializeObject(Args.Outputs);

          Args.Outputs.QueryState = (
              ASNA.Helpers.DataServices.DataGateAPI.Base64Encode(InputsJSON) + @"~"
            + ASNA.Helpers.DataServices.DataGateAPI.Base64Encode(OutputsJSON)
            );

          break;

        default:
          Args.Outputs.QueryState = null;
          break;

      }

    }

    /// <summary>
    /// 250 rows read of 12345 gives "250 of ~12,345", using the current culture's group separator.
    /// </summary>
    private void SetRecordCountPhrase()
    {
      Args.Outputs.RecordCountPhrase = string.Format("{0:#,##0} of ~{1:#,##0}", Args.Outputs.ResultRowCount, Args.Outputs.TotalRecordCount);
    }

    /// <summary>
    /// Restores Inputs and Outputs from the encoded state, then turns the previous page's ending
    /// keys into QueryParms so the paged seek starts after the last row shown; options and ending
    /// keys are cleared before Exec runs again.
    /// </summary>
    public object NextPage(string QueryState)
    {
      object R;

      var TildeIndex = QueryState.IndexOf("~");
      var LHS = QueryState.Substring(0, TildeIndex);
      var RHS = QueryState.Substring(TildeIndex + 1);

      string InputsJSON, OutputsJSON;

      InputsJSON = DataGateAPI.Base64Decode(LHS);
      OutputsJSON = DataGateAPI.Base64Decode(RHS);

      Args.Inputs = JsonConvert.DeserializeObject(InputsJSON, typeof(QueryFileInstanceArgs.InputArgs)) as QueryFileInstanceArgs.InputArgs;
      Args.Outputs = JsonConvert.DeserializeObject(OutputsJSON, typeof(QueryFileInstanceArgs.OutputArgs)) as QueryFileInstanceArgs.OutputArgs;

      Args.Inputs.QueryParms.Clear();
      foreach (var X in Args.Outputs.EndingKeys)
        switch (X)
        {
          case QueryField QF:
            Args.Inputs.QueryParms.Add(new QueryField(QF.FieldName, QF.FieldValue));
            break;

          default:
            break;
        }

      Args.Inputs.Options.Clear();
      Args.Outputs.EndingKeys.Clear();
      R = Exec();
      return R;
    }

    /// <summary>
    /// Uses the state stored by the last Exec on this instance, so it works only after a paged
    /// query; otherwise ArgumentException is thrown directly, outside Exec's catch.
    /// </summary>
    public object NextPage()
    {
      object R;

      switch (string.IsNullOrEmpty(Args.Outputs.QueryState))
      {
        case true:
          throw new System.ArgumentException("Persisted paging data not available... are you stateless?");

        default:
          break;

      }

      R = this.NextPage(Args.Outputs.QueryState);

      return R;
    }

    #endregion // Paging

    /// <summary>
    /// A paged query, meaning one without query text, may not set order-by columns, and Rows may
    /// not be zero; -1 passes and means all rows.
    /// </summary>
    private void ValidateInputs()
    {
      if (string.IsNullOrEmpty(Args.Inputs.Query) && Args.Inputs.OrderBy.Count > 0) throw new System.ArgumentNullException(null, @"Paged queries cannot specify 'order by' columns.");
      if (Args.Inputs.Rows == 0) throw new System.ArgumentNullException(null, @"Query rows cannot be zero.");
      if (DGDB == null) throw new System.ArgumentNullException(null, @"DB not instanced or not connected.");
    }


    #region Exec

    /// <summary>
    /// Failures from any step are stored in Args.Error rather than thrown, and OutputAdapter.Result
    /// is returned in either case.
    /// </summary>
    public object Exec()
    {
      object R;

      Stopwatch Watch;
      Watch = new Stopwatch();

      try
      {
        Watch.Start();
        ValidateInputs();
        switch (string.IsNullOrEmpty(Args.Inputs.Query))
        {
          case true:
            Args.Inputs.QueryType = QueryType.Paged;
            break;

          default:
            Args.Inputs.QueryType = QueryType.Simple;
            break;

        }
        this.GetQueryRows(Args.Inputs.Rows);
        Watch.Stop();
        // Elapsed time covers validation and reading, not rendering.
        Args.Outputs.Milliseconds = (int)Watch.ElapsedMilliseconds;
        OutputAdapter.Render(DGDS.Tables[0]);
        // State is saved after timing and paging keys are set, so the encoded Outputs carry them
        // to the next page.
        this.SetQueryState();
      }
      catch (ASNA.DataGate.Common.dgException dge)
      {
        Args.Error.ErrorMessage = dge.Message;
        Args.Error.ErrorNumber = dge.Error.ToString();
        Args.Error.SystemError = dge.SystemError.ToString();
        Args.Error.StackTrace = dge.StackTrace;
        Args.Error.ErrorException = dge;
      }
      catch (System.Exception ex)
      {
        Args.Error.ErrorMessage = ex.Message;
        Args.Error.ErrorNumber = "No error number";
        Args.Error.SystemError = "No system error";
        Args.Error.ErrorException = ex;
      }

      R = OutputAdapter.Result;
      return R;
    }

    #endregion // Exec

    #region Helpers

    private void Instantiate()
    {

    }

    #endregion // Helpers

  }

}
