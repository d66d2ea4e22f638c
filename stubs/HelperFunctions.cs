// Stand-in for the Visual RPG runtime, which can't be had here: only the member that src/ calls.
namespace ASNA.VisualRPG.Runtime
{
  public class HelperFunctions
  {
    /// <summary>
    /// 0 when both strings are equal, otherwise their ordinal order.
    /// </summary>
    public static int CompareStrings(string Left, string Right)
    {
      int R;

      R = string.CompareOrdinal(Left, Right);
      return R;
    }
  }
}
