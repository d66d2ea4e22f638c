// Stand-in for the DataGate client's common types and provider attributes, which can't be had
// here: only the members that src/ calls.
namespace ASNA.DataGate.Common
{
  using System;

  public enum dgErrorNumber { FileEndEncountered, NoRecordsMatchSelectionCriteria }

  public enum SeekMode { RecordAfter }

  /// <summary>
  /// QueryOrderByField.SortOrder is cast to this type: 0 sorts ascending, 1 descending.
  /// </summary>
  public enum KeyUsages { None = 0, Descending = 1 }

  public enum AccessMode { Read }

  public enum ReadSequentialMode { All }

  public enum LockRequest { NoLock }

  public class dgException : Exception
  {
    public dgErrorNumber Error { get; private set; }

    /// <summary>
    /// The host system's own error code; the stand-in has no host system, so it is 0.
    /// </summary>
    public int SystemError { get; private set; }

    public dgException(dgErrorNumber Error, string Message) : base(Message)
    {
      this.Error = Error;
    }
  }
}

namespace ASNA.DataGate.Providers
{
  public class FileOpenAttr
  {
    /// <summary>
    /// Lets the provider choose how many records to block; the stand-in reads the whole file.
    /// </summary>
    public const int OptimalBlockingFactor = 0;

    public int BlockingFactor;
  }
}
