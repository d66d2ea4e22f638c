/*
 * Plain holder that Parse.ParseQueryField fills with a field name, a one-letter literal type and
 * its value.
 */
namespace ASNA.Helpers.DataServices
{
  public class QueryFieldInfo
  {
    #region NV

    public string Name;
    public string Type;
    public object Value;

    #endregion // NV

    #region Ctor

    public QueryFieldInfo()
    {

      Instantiate();

    }

    #endregion // Ctor

    #region Privates
    private void Instantiate()
    {


    }

    #endregion // Privates
  }
}
