// Stand-in for the DataGate client, whose database server can't be had here: only the members
// that src/ calls. A database is a folder; a file is <folder>/<LIBRARY>/<FILE>.xml, a DataSet
// written with its inline schema, whose primary key columns are the file's key fields.
namespace ASNA.DataGate.Client
{
  using System;
  using System.Data;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using ASNA.DataGate.Common;
  using ASNA.DataGate.Providers;

  public class SourceProfile
  {
    /// <summary>
    /// The platform's label; a caller may set it.
    /// </summary>
    public string Label = "Local folder";
  }

  public class AdgConnection
  {
    internal string DataBaseName;
    public SourceProfile SourceProfile = new SourceProfile();

    public AdgConnection(string DataBaseName)
    {
      this.DataBaseName = DataBaseName;
    }
  }

  public class AdgKeyTable
  {
    /// <summary>
    /// The key fields of the file, typed as in the file; a field left unset is DBNull.
    /// </summary>
    public DataRow Row;

    internal AdgKeyTable(DataTable Keys)
    {
      Row = Keys.NewRow();
    }
  }

  public class AdgDataSet
  {
    private DataSet Set = new DataSet();
    private DataTable Keys;

    public DataTableCollection Tables
    {
      get
      {
        return Set.Tables;
      }
    }

    /// <summary>
    /// The record format of the file, with no rows and no constraint, and a table of its key
    /// fields.
    /// </summary>
    internal AdgDataSet(DataTable File)
    {
      var Format = File.Clone();
      Format.PrimaryKey = null;
      Set.Tables.Add(Format);
      Keys = new DataTable(File.TableName);
      foreach (DataColumn Column in File.PrimaryKey)
        Keys.Columns.Add(Column.ColumnName, Column.DataType);
    }

    public AdgKeyTable NewKeyTable(int FormatIndex)
    {
      return new AdgKeyTable(Keys);
    }

    public AdgKeyTable NewKeyTable(string FormatName)
    {
      return NewKeyTable(Tables.IndexOf(FormatName));
    }
  }

  public class FileAdapter
  {
    public FileOpenAttr OpenAttributes = new FileOpenAttr();
    public AccessMode AccessMode;

    private AdgConnection Connection;
    private string FileName;
    private DataTable File;
    private DataRow[] Records;
    private int Position;

    /// <param name="FileName">LIBRARY/FILE</param>
    public FileAdapter(AdgConnection Connection, string FileName)
    {
      this.Connection = Connection;
      this.FileName = FileName;
    }

    public long RecordCount
    {
      get
      {
        return Records.Length;
      }
    }

    /// <summary>
    /// Opens the file with its records in key order, positioned at the first one.
    /// </summary>
    public void OpenNewAdgDataSet(out AdgDataSet DataSet)
    {
      DataSet = Open(string.Empty, null);
    }

    /// <summary>
    /// Opens the records that Selection picks, ordered by Keys with their Usages, or by the file's
    /// key when no key is given. KeyAttribute (such as *UNIQUE) is not used by the stand-in.
    /// </summary>
    public void OpenSimpleQuery(ref AdgDataSet DataSet, string KeyAttribute, string Selection, string[] Keys, KeyUsages[] Usages)
    {
      var Filter = Regex.Replace(Selection, @"\*(AND|OR)\b", "$1");
      Filter = Regex.Replace(Filter, @"\*?\bCT\s+'((?:[^']|'')*)'", "LIKE '%$1%'");
      var Order = string.Join(", ", Keys.Select((Key, i) => Key + (Usages[i] == KeyUsages.Descending ? " DESC" : " ASC")));
      DataSet = Open(Filter, Keys.Length == 0 ? null : Order);
    }

    /// <summary>
    /// Positions at the first record whose key is greater than the key table's row.
    /// </summary>
    public void SeekKey(SeekMode Mode, AdgKeyTable Key)
    {
      Position = Array.FindIndex(Records, Record => CompareKey(Record, Key.Row) > 0);
      if (Position == -1)
        throw new dgException(dgErrorNumber.FileEndEncountered, string.Format("No record follows the key in {0}.", FileName));
    }

    /// <summary>
    /// Appends the next record as a new row, filling the columns that the table still has.
    /// </summary>
    public void ReadSequential(AdgDataSet DataSet, ReadSequentialMode Mode, LockRequest Lock)
    {
      if (Position >= Records.Length)
        throw new dgException(dgErrorNumber.FileEndEncountered, string.Format("End of file {0}.", FileName));
      var Table = DataSet.Tables[0];
      var Row = Table.NewRow();
      foreach (DataColumn Column in Table.Columns)
        Row[Column] = Records[Position][Column.ColumnName];
      Table.Rows.Add(Row);
      Position++;
    }

    public string GetFormatName(int FormatIndex)
    {
      return File.DataSet.Tables[FormatIndex].TableName;
    }

    public void Close()
    {
      Records = null;
    }

    /// <summary>
    /// Reads the file and opens the records that Filter picks, sorted by Order, or in key order
    /// when Order is null.
    /// </summary>
    private AdgDataSet Open(string Filter, string Order)
    {
      var Names = FileName.Split('/');
      var Set = new DataSet();
      Set.ReadXml(Path.Combine(Connection.DataBaseName, Names[0].ToUpper(), Names[1].ToUpper() + ".xml"), XmlReadMode.ReadSchema);
      File = Set.Tables[0];
      Records = File.Select(Filter, Order ?? string.Join(", ", File.PrimaryKey.Select(Column => Column.ColumnName)));
      Position = 0;
      return new AdgDataSet(File);
    }

    /// <summary>
    /// Compares the key fields in order, as the file's sort does; an unset field counts as lowest.
    /// </summary>
    private int CompareKey(DataRow Record, DataRow Key)
    {
      foreach (DataColumn Column in Key.Table.Columns)
      {
        object Left = Record[Column.ColumnName], Right = Key[Column];
        if (Right == DBNull.Value)
          return 1;
        var R = Left is string
          ? File.Locale.CompareInfo.Compare((string)Left, (string)Right, CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth)
          : ((IComparable)Left).CompareTo(Right);
        if (R != 0)
          return R;
      }
      return 0;
    }
  }
}
