/*
 * A mutable name/value pair serving as a query parameter and as the starting and ending keys kept
 * for paging. QueryFile copies these pairs into key tables and substitutes their values into query
 * placeholders.
 */
namespace ASNA.Helpers.DataServices
{
  using System;

  public class QueryField
  {
    #region NV

    private string _FieldName;
    public string FieldName
    {
      get
      {
        string R;
        R = _FieldName;
        return R;
      }
      set
      {
        _FieldName = value;
      }
    }

    private object _FieldValue;
    public Object FieldValue
    {
      get
      {
        object R;

        R = _FieldValue;
        return R;
      }

      set
      {
        _FieldValue = value;
      }
    }
    #endregion // NV

    #region Ctor
    public QueryField(string FieldName, object FieldValue)
    {

      Instantiate();

      this.FieldName = FieldName;
      this.FieldValue = FieldValue;
    }

    #endregion // Ctor

    #region Privates
    private void Instantiate()
    {


    }

    #endregion // Privates
  }
}
