/*
 * Turns a query field written as @NAME:x'value' into a QueryFieldInfo holding the name, a
 * one-letter literal type and the unquoted value. The small helpers trim the text, strip the
 * leading @ and split on the colon before the literal is checked.
 */
namespace ASNA.Helpers.DataServices
{
  using System;
  using System.Text.RegularExpressions;
  using ASNA.VisualRPG.Runtime;

  public class Parse
  {
    public static QueryFieldInfo ParseQueryField(string Input)
    {
      QueryFieldInfo R;

      string[] FieldNameAndValue;
      QueryFieldInfo FI = new QueryFieldInfo();
      Input = Input.Trim();
      switch (Input.StartsWith(@"@") && Input.Contains(@":"))
      {
        case true:
          Input = Parse.RemoveLeadingChar(Input, @"@");
          FieldNameAndValue = Parse.SplitOnDelimiter(Input, @":");
          FI.Name = FieldNameAndValue[0];
          Parse.ParseForLiteral(FI, FieldNameAndValue[1]);
          break;

        default:
          break;
      }

      R = FI;
      return R;
    }

    /// <summary>
    /// The value must be b, d, i or l followed by quoted text, otherwise ArgumentException is
    /// thrown; every quote inside is removed, so l'it''s' gives its.
    /// </summary>
    public static void ParseForLiteral(QueryFieldInfo fi, string Value)
    {
      switch (Regex.IsMatch(Value, @"^[bdil]'.*'$"))
      {

        case true:
          Value = Value.Trim();
          switch (@"'" == Value.Substring(1, 1))
          {
            case true:
              var LitType = Value.Substring(0, 1);
              var LitValue = Value.Substring(2).Replace(@"'", string.Empty);
              fi.Type = LitType;
              fi.Value = LitValue;
              break;

            default:
              break;
          }
          break;

        default:
          throw new System.ArgumentException(@"Literal must be specified in the format n'm'");

      }
    }

    /// <summary>
    /// Drops exactly one character whatever the length of LeadingChar, so it fits single-character
    /// prefixes only.
    /// </summary>
    public static string RemoveLeadingChar(string Value, string LeadingChar)
    {
      string R;

      switch (Value.StartsWith(LeadingChar))
      {
        case true:
          R = Value.Substring(1);
          break;

        default:
          R = Value;
          break;

      }

      return R;
    }

    /// <summary>
    /// Without the delimiter the value is returned twice, so callers reading index 1 still get a
    /// value.
    /// </summary>
    public static string[] SplitOnDelimiter(string Value, string Delimiter)
    {
      string[] R;

      Value = Value.Trim();
      switch (Value.Contains(Delimiter))
      {
        case true:
          R = Regex.Split(Value.Trim(), string.Format(@"\s*{0}\s*", Delimiter));
          break;

        default:
          R = new string[2];
          R[0] = Value;
          R[1] = Value;
          break;

      }

      return R;
    }

  }

}
