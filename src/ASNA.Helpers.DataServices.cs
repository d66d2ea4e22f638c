/*
 * Describes a file query through a request/result object (inputs, outputs, error details) and
 * provides adapters that turn a result DataTable into a DataTable, a ClosedXML workbook, a JSON
 * string or an array of ListItem objects. Each adapter implements iQueryFileAdapter: the caller
 * passes result tables through Header, Row, Footer and Render, then reads Result.
 * Inputs.FieldsList is parsed into parallel Fields/FieldAliases arrays that the adapters use to
 * rename columns in their output. ToExcelAdapter needs Header before any Row or Render, and
 * ToJsonAdapter reads Outputs during Render, so Outputs must be filled before rendering.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using ASNA.DataGate.Common;
using Newtonsoft.Json;
using System.Data;
using ASNA.VisualRPG.Runtime;
using ClosedXML.Excel;
using System.Web.UI.WebControls;

namespace ASNA.Helpers.DataServices
{
    /// <summary>
    /// Only InputArgs.QueryType uses this, and that field is marked obsolete.
    /// </summary>
    public enum QueryType { Paged, Simple }

    /// <summary>
    /// Groups the input, output and error parts of one query; the constructor creates all three so
    /// none of them starts out null.
    /// </summary>
    public class QueryFileInstanceArgs
    {
        public QueryFileInstanceArgs()
        {
            initializeObject();

        }


        private void initializeObject()
        {


            Inputs = new InputArgs();

            Outputs = new OutputArgs();

            Error = new ErrorInfo();
        }


        /// <summary>
        /// Result values written after a query runs; ToJsonAdapter serializes the row counts,
        /// phrase, milliseconds and key lists into its JSON.
        /// </summary>
        public class OutputArgs
        {
            public OutputArgs()
            {
                initializeObject();

            }


            private void initializeObject()
            {



                // The key lists start empty rather than null, so ToJsonAdapter can loop over them
                // even when no keys were recorded.
                StartingKeys = new List<QueryField>();

                EndingKeys = new List<QueryField>();
            }


            public int ResultRowCount;

            public int ResultColCount;

            public int Milliseconds;

            public List<QueryField> StartingKeys;

            public List<QueryField> EndingKeys;

            public string Query;

            public string JsonError;

            public string QueryState;

            public bool MoreRowsForward;

            public int TotalRecordCount;

            public string RecordCountPhrase;


        }

        /// <summary>
        /// Query request: target file, field list with aliases, row count, options and ordering.
        /// </summary>
        public class InputArgs
        {
            public InputArgs()
            {
                initializeObject();

            }


            private void initializeObject()
            {


                // Defaults to Simple; the Obsolete attribute says the presence of Query is what
                // decides the type.
                this.QueryType=QueryType.Simple;




                QueryParms = new List<QueryField>();

                Options = new Dictionary<string, object>();

                OrderBy = new List<QueryOrderByField>();
            }



            /// <summary>
            /// File also appears in the default Excel heading and in the ListItem adapter's error
            /// message.
            /// </summary>
            public string Library;

            public string File;


            private string _FieldsList;
            /// <summary>
            /// Each assignment rebuilds Fields and FieldAliases. Until FieldsList is set, both
            /// arrays are null, so set it before any alias lookup.
            /// </summary>
            public string FieldsList
            {
                get
                {
                    return _FieldsList;
                }
                set
                {
                    _FieldsList = value;
                    InitializeFieldsList();

                }
            }


            public int Rows;

            public string Query;
            [Obsolete("Presence of Query property determines QueryType")]
            public QueryType QueryType;

            public List<QueryField> QueryParms;

            public string[] Fields;

            public string[] FieldAliases;


            /// <summary>
            /// Keys read in this file are "worksheet_name" and "heading" (ToExcelAdapter) and
            /// "indentJson" (ToJsonAdapter, where the value must be a bool because it is cast
            /// directly).
            /// </summary>
            public Dictionary<string, object> Options;

            public List<QueryOrderByField> OrderBy;



            #region Functions
            /// <summary>
            /// Fields and FieldAliases are parallel arrays: index i of each comes from the i-th
            /// entry of the parsed list. Token 0 is stored lower-cased as the field name, and token
            /// 1 is kept as-is as the alias. For example, tokens "CUSTNO" and "Customer" give
            /// Fields[i] = "custno" and FieldAliases[i] = "Customer".
            /// </summary>
            private void InitializeFieldsList()
            {
                string[] ReturnFields = DataGateAPI.ParseCommaDelimitedStringIntoArray(FieldsList);

                Fields = new string[ReturnFields.Length];

                FieldAliases = new string[ReturnFields.Length];

                int x = 0;
                foreach (string SingleField in ReturnFields)
                {


                    string[] tokens = DataGateAPI.GetFieldNameTokens(SingleField);

                    Fields[x] = tokens[0].ToLower();

                    FieldAliases[x] = tokens[1];

                    x = x + 1;

                }
            }

            /// <summary>
            /// The match ignores case because the argument is lower-cased before it is compared
            /// with the already lower-cased Fields. If there is no match, the argument comes back
            /// unchanged, so unaliased columns keep their own names.
            /// </summary>
            public string GetCorrespondingFieldAlias(string FieldName)
            {
                string retValue;

                int loc = Array.IndexOf(Fields, FieldName.ToLower());



                if (loc > -1)
                {
                    retValue = FieldAliases[loc];

                }
                else
                {
                    retValue = FieldName;

                }


                return retValue;
            }

            /// <summary>
            /// Reverse lookup. Unlike the alias lookup it is case-sensitive, and on a match it
            /// returns the lower-cased field name; if nothing matches, the alias is returned as
            /// given.
            /// </summary>
            public string GetCorrespondingField(string FieldNameAlias)
            {
                string retValue;

                int loc = Array.IndexOf(FieldAliases, FieldNameAlias);


                if (loc > -1)
                {
                    retValue = Fields[loc];

                }
                else
                {
                    retValue = FieldNameAlias;

                }

                return retValue;
            }
            #endregion

        }

        public class ErrorInfo
        {
            public ErrorInfo()
            {
                initializeObject();

            }


            private void initializeObject()
            {



            }



            public string ErrorMessage;

            public string ErrorNumber;

            public string SystemError;

            public string StackTrace;

            public Exception ErrorException;
        }

        public InputArgs Inputs;

        public OutputArgs Outputs;

        public ErrorInfo Error;
    }

    /// <summary>
    /// A field name with a sort-order number. The default of 0 set in initializeObject is always
    /// overwritten by the constructor argument.
    /// </summary>
    public class QueryOrderByField
    {
        private string _FieldName;
        private int _SortOrder;
        public string FieldName
        {
            get
            {
                return _FieldName;
            }
            set
            {
                _FieldName = value;
            }
        }

        public int SortOrder
        {
            get
            {
                return _SortOrder;
            }
            set
            {
                _SortOrder = value;
            }
        }





        public QueryOrderByField(string FieldName, int SortOrder)
        {
            initializeObject();

            this.FieldName = FieldName;

            this.SortOrder = SortOrder;
        }




        private void initializeObject()
        {




            _SortOrder = 0;
        }
    }

    /// <summary>
    /// Passes the result through unchanged: Header, Row and Footer do nothing, and Render stores a
    /// reference to the table it receives. Result stays null until Render is called.
    /// </summary>
    public class ToDataTableAdapter : iQueryFileAdapter
    {
        private DataTable _Result;
        public virtual Object Result
        {
            get
            {
                return _Result;
            }
        }

        public ToDataTableAdapter()
        {
            initializeObject();

        }


        private void initializeObject()
        {



        }





        public virtual void Header(DataTable dt)
        {

        }

        public virtual void Row(DataTable dt)
        {

        }

        public virtual void Footer(DataTable dt)
        {

        }

        public virtual void Render(DataTable dt)
        {
            _Result = dt;
        }

    }

    /// <summary>
    /// Builds a one-sheet Excel workbook. The stopwatch starts in the constructor and stops in
    /// Render, so the reported time runs from construction to rendering.
    /// </summary>
    public class ToExcelAdapter : iQueryFileAdapter
    {
        public virtual object Result
        {
            get
            {
                return wb;
            }
        }

        private QueryFileInstanceArgs args;
        private DataTable dt;
        private XLWorkbook wb;
        private IXLWorksheet ws;

        private Stopwatch sw;
        private int CurrentRow;
        private int[] ColWidth;


        public ToExcelAdapter(QueryFileInstanceArgs args)
        {
            initializeObject();
            this.args = args;

            sw.Start();
        }


        private void initializeObject()
        {
            wb = new XLWorkbook();

            sw = new Stopwatch();



        }


        /// <summary>
        /// Row 1 holds the heading text, row 2 is left blank, column titles go in row 3 and data
        /// starts in row 4.
        /// </summary>
        const int HEADING_ROW = 3;
        #region iQueryFileAdapter Members

        public virtual void Header(DataTable dt)
        {
            string workSheetName = "Main";
            string HeadingText = "File: " + args.Inputs.File;



            // The table and the ColWidth array are captured only on the first Header call. Column
            // widths are therefore sized from that table's column count.
            if (this.dt == null)
            {
                this.dt = dt;
                ColWidth = new int[dt.Columns.Count];
            }



            if (args.Inputs.Options.ContainsKey("worksheet_name"))
            {
                workSheetName = args.Inputs.Options["worksheet_name"].ToString();
            }

            if (args.Inputs.Options.ContainsKey("heading"))
            {
                HeadingText = args.Inputs.Options["heading"].ToString();
            }



            ws = wb.Worksheets.Add(workSheetName);

            ws.Cell(1, 1).Value = HeadingText;

            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.SetFontSize(14);



            // Column-title cells are aligned to match their data: string columns left, all other
            // types right.
            int x = 0;
            foreach (DataColumn dc in dt.Columns)
            {
                if (HelperFunctions.CompareStrings(dc.DataType.FullName, "System.String") == 0)
                {
                    ws.Cell(HEADING_ROW, x + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }
                else
                {
                    ws.Cell(HEADING_ROW, x + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }

                x = x + 1;
            }


            x = 0;
            // Titles come from FieldAliases by position, not from the DataTable's column names, so
            // the aliases must be in the same order as the table's columns.
            foreach (string sField in args.Inputs.FieldAliases)
            {

                ws.Cell(HEADING_ROW, x + 1).Style.Font.Bold = true;

                ws.Cell(HEADING_ROW, x + 1).Style.Border.TopBorder = XLBorderStyleValues.Medium;
                ws.Cell(HEADING_ROW, x + 1).Style.Border.BottomBorder = XLBorderStyleValues.Medium;

                ws.Cell(HEADING_ROW, x + 1).Value = sField;

                x = x + 1;
            }




            // The next data row is 4; Row advances it for every row it writes.
            CurrentRow = HEADING_ROW + 1;
        }

        /// <summary>
        /// Writes one batch of rows. x is the 1-based Excel column, so ColWidth is indexed at x -
        /// 1. Each column keeps the longest trimmed text length seen; for example, values "AB" and
        /// "ABCDE " leave a width of 5.
        /// </summary>
        public virtual void Row(DataTable dt)
        {
            int x = 1;
            foreach (DataRow dr in dt.Rows)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dr[dc.ColumnName].ToString().Trim().Length > ColWidth[x - 1])
                    {
                        ColWidth[x - 1] = dr[dc.ColumnName].ToString().Trim().Length;
                    }


                    if (HelperFunctions.CompareStrings(dc.DataType.FullName, "System.String") == 0)
                    {
                        ws.Cell(CurrentRow, x).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    }
                    else
                    {
                        ws.Cell(CurrentRow, x).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    }


                    if (HelperFunctions.CompareStrings(dc.DataType.FullName, "System.Decimal") == 0 && !dr.IsNull(dc))
                    {
                        // Decimal columns are parsed back from text so the cell holds a number,
                        // not a string; a null decimal is written as empty text below.
                        ws.Cell(CurrentRow, x).Value = Convert.ToDecimal(dr[dc.ColumnName].ToString());
                    }
                    else
                    {
                        // Non-decimal values, and decimal cells that are null, are written as
                        // their string form.
                        ws.Cell(CurrentRow, x).Value = dr[dc.ColumnName].ToString();
                    }


                    x = x + 1; 
                }

                x = 1; 
                CurrentRow++;
            }

            // The passed table is emptied after its rows are written, so the caller can refill the
            // same table for the next batch and the adapter keeps no rows in memory.
            dt.Clear(); 
        }

        public virtual void Footer(DataTable dt)
        {

        }

        /// <summary>
        /// The rows of the table given here are not written; Render only finishes the sheet with
        /// column widths and the timing line.
        /// </summary>
        public virtual void Render(DataTable dt)
        {
            WriteDataTableRows(ws, dt);
        }
        #endregion


        /// <summary>
        /// Call after Render so the saved file includes the column widths and the timing line.
        /// </summary>
        public void SaveToLocalFile(string FullFileName)
        {
            wb.SaveAs(FullFileName);

        }




        /// <summary>
        /// The loop runs to the column count of the table passed to Render while indexing ColWidth,
        /// which was sized on the first Header, so that table must not have more columns.
        /// </summary>
        private void WriteDataTableRows(IXLWorksheet ws, DataTable dt)
        {


            for (int x = 0; x <= dt.Columns.Count - 1; x++)
            {

                if (ColWidth[x] > 0)
                {
                    // Five characters of padding are added; columns whose longest value was empty
                    // keep the default width.
                    ws.Column(x + 1).Width = ColWidth[x] + 5;
                }
            }






            sw.Stop();


            // CurrentRow already points at the first empty row, so incrementing it leaves one
            // blank row before the timing line. With the "#,###" format, 1234 ms prints as "1,234"
            // and 0 ms prints as an empty number.
            CurrentRow++;

            ws.Cell(CurrentRow, 1).Value = string.Format("Milliseconds: {0:#,###}", sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Serializes the result rows together with the values from Outputs. Render uses Args, so only
    /// the constructor that takes Args produces an adapter that can render.
    /// </summary>
    public class ToJsonAdapter : iQueryFileAdapter
    {
        public ToJsonAdapter(QueryFileInstanceArgs Args)
        {
            initializeObject();
            this.Args = Args;
        }

        public ToJsonAdapter()
        {
            initializeObject();

        }


        private void initializeObject()
        {



        }


        private QueryFileInstanceArgs Args;


        private string _Result;
        public virtual Object Result
        {
            get
            {
                return _Result;
            }
        }





        public virtual void Header(DataTable dt)
        {

        }

        public virtual void Row(DataTable dt)
        {

        }

        public virtual void Footer(DataTable dt)
        {

        }

        public virtual void Render(DataTable dt)
        {
            _Result = GetJsonData(dt, Args);
        }





        /// <summary>
        /// Writes one JSON object with resultRowCount, totalRowCount, rowCountPhrase, milliseconds
        /// and list, followed by either an error message or the startingKey/endingKey arrays.
        /// </summary>
        private string GetJsonData(DataTable dt, QueryFileInstanceArgs Args)
        {


            StringBuilder sbJSON;
            StringWriter stringWriter;
            JsonWriter jsonWriter;

            sbJSON = new StringBuilder();
            stringWriter = new StringWriter(sbJSON);



            jsonWriter = new JsonTextWriter(stringWriter);



            // If the key is missing, the writer keeps its default setting and produces unindented
            // output.
            if (Args.Inputs.Options.ContainsKey("indentJson"))
            {
                jsonWriter.Formatting = (bool)Args.Inputs.Options["indentJson"] ? Formatting.Indented : Formatting.None;
            }

            jsonWriter.WriteStartObject();


            jsonWriter.WritePropertyName("resultRowCount");
            jsonWriter.WriteValue(Args.Outputs.ResultRowCount);

            jsonWriter.WritePropertyName("totalRowCount");
            jsonWriter.WriteValue(Args.Outputs.TotalRecordCount);


            jsonWriter.WritePropertyName("rowCountPhrase");
            jsonWriter.WriteValue(Args.Outputs.RecordCountPhrase);


            jsonWriter.WritePropertyName("milliseconds");

            // Milliseconds is written as a formatted string, not a number; for example, 1234
            // becomes "1,234" and 0 becomes "0".
            jsonWriter.WriteValue(Args.Outputs.Milliseconds.ToString("#,##0"));





            // An empty result still yields an empty list, plus an error message; the key arrays
            // are left out in this case.
            if (dt.Rows.Count == 0)
            {
                jsonWriter.WritePropertyName("list");
                jsonWriter.WriteStartArray();

                jsonWriter.WriteEndArray();


                jsonWriter.WritePropertyName("error");
                jsonWriter.WriteValue("No data found to match query");
            }
            else
            {

                jsonWriter.WritePropertyName("list");
                jsonWriter.WriteStartArray();



                foreach (DataRow dr in dt.Rows)
                {

                    jsonWriter.WriteStartObject();

                    // Properties follow the order of Inputs.Fields, are named by alias and hold
                    // trimmed string values, so every type, including numbers, is written as text.
                    foreach (string fld in Args.Inputs.Fields)
                    {
                        jsonWriter.WritePropertyName(Args.Inputs.GetCorrespondingFieldAlias(fld));

                        jsonWriter.WriteValue(dr[fld].ToString().Trim());
                    }

                    jsonWriter.WriteEndObject();
                }

                jsonWriter.WriteEndArray();





                jsonWriter.WritePropertyName("startingKey");
                jsonWriter.WriteStartArray();

                // Each key becomes its own single-property object, e.g. [{"custno": "100"}],
                // instead of one object holding all the keys.
                foreach (QueryField fld in Args.Outputs.StartingKeys)
                {


                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName(fld.FieldName);


                    jsonWriter.WriteValue(fld.FieldValue);

                    jsonWriter.WriteEndObject();
                }


                jsonWriter.WriteEndArray();


                jsonWriter.WritePropertyName("endingKey");
                jsonWriter.WriteStartArray();

                foreach (QueryField fld in Args.Outputs.EndingKeys)
                {




                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName(fld.FieldName);


                    jsonWriter.WriteValue(fld.FieldValue);

                    jsonWriter.WriteEndObject();

                }

                jsonWriter.WriteEndArray();

            }

            // Closing the writer flushes the pending output into sbJSON before it is read.
            jsonWriter.Close();

            return sbJSON.ToString();
        }
    }

    /// <summary>
    /// Turns each result row into a ListItem. The text and value come from the columns whose alias,
    /// compared case-insensitively, is "text" or "value".
    /// </summary>
    public class ToLisItemArrayAdapter : iQueryFileAdapter
    {
        private object _Result;
        public virtual Object Result
        {
            get
            {
                return _Result;
            }
        }

        public ToLisItemArrayAdapter(QueryFileInstanceArgs Args)
        {
            initializeObject();
            this.Args = Args;
        }


        private void initializeObject()
        {



        }


        private QueryFileInstanceArgs Args;



        #region iQueryFileAdapter Members

        public virtual void Header(DataTable dt)
        {

        }

        public virtual void Row(DataTable dt)
        {


        }

        public virtual void Footer(DataTable dt)
        {

        }

        public virtual void Render(DataTable dt)
        {
            GetListItemArray(dt);

        }
        #endregion


        private void GetListItemArray(DataTable dt)
        {
            // text and value carry over between columns within a row and are reset after each
            // item. That keeps one row's values from filling a missing column in the next row.
            ListItem[] Items = new ListItem[dt.Rows.Count]; string text = default(string), value = default(string), fa, f; int x = 0;

            foreach (DataRow dr in dt.Rows)
            {




                foreach (DataColumn dc in dt.Columns)
                {
                    f = dc.ColumnName;


                    fa = Args.Inputs.GetCorrespondingFieldAlias(f);

                    if (HelperFunctions.CompareStrings(fa.ToLower(), "text") == 0)
                    {
                        text = dr[f].ToString().Trim();
                    }

                    if (HelperFunctions.CompareStrings(fa.ToLower(), "value") == 0)
                    {
                        value = dr[f].ToString().Trim();
                    }

                }

                // An empty string counts as missing, so a row whose text or value column is blank
                // also throws. The exception names the file.
                if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(String.Format("'text' or 'value' alias not provided for ListItem for file '{0}'", Args.Inputs.File));
                }



                Items[x] = new ListItem(text, value);
                text = null;
                value = null;
                x++;
            }

            _Result = Items;
        }
    }

    /// <summary>
    /// Contract shared by the adapters: the caller passes tables through Header, Row, Footer and
    /// Render, then reads Result, whose type depends on the adapter.
    /// </summary>
    public interface iQueryFileAdapter
    {
        Object Result { get; }

        void Header(DataTable dt);

        void Row(DataTable dt);

        void Footer(DataTable dt);

        void Render(DataTable dt);
    }
}
