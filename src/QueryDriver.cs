namespace ASNA.Helpers.DataServices
{
  using ASNA.DataGate.Client;

  /// <summary>
  /// Owns the QueryFileInstanceArgs that QueryFile shares. Callers fill Args.Inputs before Exec and
  /// read Args.Outputs and Args.Error afterwards.
  /// </summary>
  public class QueryDriver
  {
    #region QueryDriver members

    public QueryFileInstanceArgs Args;
    private ASNA.Helpers.DataServices.QueryFile Query;
    AdgConnection DB;


    #endregion // QueryDriver members

    #region Ctor

    public QueryDriver(ASNA.DataGate.Client.AdgConnection DB)
    {
      // Must run before QueryFile is built, otherwise QueryFile would hold a null Args.
      Instantiate();
      this.DB = DB;
      Query = new QueryFile(DB, Args);

    }

    #endregion // Ctor

    #region public members

    /// <summary>
    /// This method takes an object that supports the iQueryFileAdapter interface. The primary goal is to output data to something
    /// other than a DataTable.
    /// </summary>
    public void OverrideAdapter(iQueryFileAdapter Adapter)
    {
      // The replacement shares the same Args, so inputs already set are kept.
      Query = new QueryFile(DB, Args, Adapter);
    }

    public object Exec()
    {
      return Query.Exec();
    }

    public object NextPage(string EncodedArgs)
    {
      return Query.NextPage(EncodedArgs);
    }

    public object NextPage()
    {
      return Query.NextPage();
    }

    #endregion // public members

    #region Privates
    private void Instantiate()
    {
      Args = new QueryFileInstanceArgs();
    }

    #endregion // Privates

  }
}
