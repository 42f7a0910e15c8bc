/*
 * Wraps an EPPlus package and keeps one current worksheet, Page, which nearly every read, write
 * and format method acts on. Each constructor ends in setPack, so a fresh object always has at
 * least one sheet and Page points at the first one. SetPageNow and AddPage move Page between
 * sheets, and a bad index leaves it null. Rows are read out through EachRows as string arrays or
 * CSV lines, and data goes in through single cells, arrays or CSV text. EvnovexExcelRead builds on
 * this class to enumerate one sheet's rows as raw objects, while GetXmlXls parses XML spreadsheet
 * text with regexes and does not touch the package at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace GardeTix
{
    public class EvnovexExcel : IDisposable
    {
        // PHP版本为 PHPExcel 类
        public ExcelPackage Excel;
        public ExcelWorkbook Book;
        public ExcelWorksheet Page;

        public ExcelWorksheets Pages { get => Book.Worksheets; }

        /// <summary>
        /// With a path, the package is tied to that file, which is what lets SaveFile with no
        /// argument write back to it.
        /// </summary>
        public EvnovexExcel( string excelFile = "" )
        {
            // 新建--生成excel文件
            if( string.IsNullOrEmpty( excelFile ) )
            {
                Excel = new ExcelPackage( );
            }
            else
            {
                var finfo = new FileInfo( excelFile );
                Excel = new ExcelPackage( finfo );
            }
            // This has to run after Excel is assigned, because it reads the workbook from the
            // package.
            setPack();
        }
        // 载入 ...
        public EvnovexExcel( byte[] buff)
        {
            MemoryStream stream = new MemoryStream( buff );
            Excel = new ExcelPackage( stream );
            setPack();
        }
        public EvnovexExcel( ExcelPackage pack )
        {
            Excel = pack;
            setPack();
        }
        // -------
        void setPack( )
        {
            Book = Excel.Workbook;
            // An empty workbook gets a sheet named "Page1", so Page is never null right after
            // construction.
            if ( !( Book.Worksheets.Count > 0 ) )
            {
                Book.Worksheets.Add( "Page1" );
            }
            Page = Book.Worksheets[0];
        }
        // -------
        // 新增
        public int SetPageNow( int idx )
        {
            // Indexes are zero-based. Out of range, Page becomes null and -1 is returned, so
            // callers must check for -1 before calling anything that uses Page.
            if ( idx > Pages.Count - 1 || idx < 0 )
            {
                Page = null;
                return -1;
            }
            Page = Pages[ idx ];
            return idx;

        }
        // -------
        public int AddPage( string name, int idx = -1 )
        {
            // With the default -1, a new sheet is appended at the end and becomes the current one.
            if ( idx == -1 )
            {
                Book.Worksheets.Add( name );
                idx = ( Pages.Count - 1 );
                Page = Pages[idx];
                return idx;
            }
            // With an explicit index, no sheet is inserted: the existing sheet at that index is
            // selected and renamed. For example, AddPage("Sum", 0) renames the first sheet.
            idx = SetPageNow( idx );
            if ( idx < 0 )
                return idx;
            Page.Name = name;
            return idx;
        }
        public int GetRowCount()
        {
            // An empty sheet has no Dimension, which gives 0. Otherwise the last used row is
            // returned, counted from row 1 even when the data starts lower down.
            return Page.Dimension?.End.Row ?? 0;
        }
        public int GetColCount()
        {
            return Page.Dimension?.End.Column ?? 0;
        }
        public void EachRows( Action<string[]> CallBack)
        {
            int rows = GetRowCount();
            int cols = GetColCount();
            // Reading always starts at A1, so a used range that starts elsewhere yields leading
            // empty strings. Each array has exactly GetColCount() entries, and null cells become
            // "".
            for ( int r1 = 1; r1 <= rows; r1++ )
            {
                var colArr = new string[ cols ];
                for ( int c1 = 1; c1 <= cols; c1++ )
                {
                    int c = c1 - 1;
                    var cc = Page.GetValue( r1, c1  );
                    if ( cc == null )
                        cc = "";
                    colArr[ c ] = cc.ToString();
                }
                CallBack?.Invoke( colArr );
            }
        }
        public string[][] ToArray()
        {
            List<string[]> rowArr = new List<string[]>();
            EachRows( ( cols ) =>
            {
                rowArr.Add( cols );
            });
            return rowArr.ToArray();
        }

        public List<string> ToCsvs()
        {
            List<string> ls = new List<string>();
            EachRows( ( cols ) =>
            {
                var csv = EvnovexIo.List2Csv( cols, ',', '"' );
                ls.Add( csv );
            });
            return ls;
        }
        public string PagesToCsvs()
        {
            string str = "";
            // This moves Page through every sheet and leaves it on the last one afterwards.
            for ( int i = 0; i < Pages.Count; i++ )
            {
                // 循环
                SetPageNow( i );
                var pageStr = "";
                // The prefix is added only for workbooks with more than one sheet and uses the
                // zero-based index. For two sheets, the first line of the second sheet looks like
                // "Page1,a,b\n".
                if ( Pages.Count > 1 )
                    pageStr = "Page" + i + ",";
                EachRows( ( cols ) =>
                {
                    var csv = EvnovexIo.List2Csv( cols, ',', '"' );
                    str += pageStr + csv + "\n";
                } );
            }
            return str;
        }

        // -----------------

        // 设置单元格内容
        void addRowAndCol( int x, int y)
        {
            // The missing rows are inserted after the current last row. For example, with 3 used
            // rows and x = 5, 2 rows are inserted starting at row 4.
            if ( x > GetRowCount() )
            {
                // 增加行
                Page.InsertRow( GetRowCount() + 1, x - GetRowCount() );
            }
            if ( y > GetColCount() )
            {
                // 增加列
                Page.InsertColumn( GetColCount() + 1, y - GetColCount() );
            }
        }

        // 设置单元格内容(坐标从1开始)
        public void SetValue( object val, int x, int y )
        {
            // Coordinates are row x and column y, both starting at 1.
            addRowAndCol( x, y );
            Page.Cells[ x, y ].Value = val;
        }
        // 读取单元格内容(坐标从1开始)
        public object GetValue( int x, int y )
        {
            // Cells outside the used range give null without touching the sheet.
            if ( x > GetRowCount( ) || y > GetColCount() )
                return null;
            return Page.Cells[ x, y ].Value;
        }

        // 导入数据从 x,y, data=字符串 数组--自动生成表格
        public void ImpotData( IEnumerable data, int x = 0, int y = 1 )
        {
            // 计算--x开始行
            if ( x < 1 )
                x = GetRowCount() + 1;
            // When x is below 1 (the default is 0), the data is appended one row after the current
            // last row.
            if ( y < 1 )
                y = 1;
            addRowAndCol( x, y );
            // 根据类型--写入值 (TEST OK)
            if ( data is string )
            {
                // 1. 写入一个单元格
                Page.Cells[ x, y ].Value = data;
                return;
            }
            // List<string> 转 []
            if ( data is List<string> tmp1 )
                data = tmp1.ToArray();
            // The order of the checks matters: a string[] is also an IEnumerable<string>, so this
            // row case has to come before the column case.
            if ( data is string[] )
            {
                // 2. 写入一行
                Page.Cells[ x, y ].LoadFromArrays( new string[][] { ( string[] )data } );
                return ;
            }
            if ( data is IEnumerable<string> )
            {
                // 3. 写入一个列一列的数据
                Page.Cells[ x, y ].LoadFromCollection( (IEnumerable<string>)data );
                return;
            }
            // Array covariance sends a string[][] here too, so jagged string arrays are written as
            // a two-dimensional block.
            if ( data is IEnumerable<object[]> )
            {
                // 4. 写入二维数据
                Page.Cells[ x, y ].LoadFromArrays( ( IEnumerable<object[]> )data );
                return;
            }
            // List<object> 转 []
            if( data is List<object> tmp )
                data = tmp.ToArray( );
            // Any type not matched above writes nothing, although the rows and columns added by
            // addRowAndCol stay in place.
            if ( data is object[] )
            {
                // 2. 写入一行
                Page.Cells[ x, y ].LoadFromArrays( new object[][] { ( object[] ) data } );
                return;
            }
        }

        public void ImportCsvs( string csvStr, int x = 1, int y = 1, char part = ',', char quote = '"' )
        {
            addRowAndCol( x, y );
            var opt = new ExcelTextFormat( );
            opt.TextQualifier = quote;
            opt.Delimiter = part;
            // EPPlus 4.5.3.3 读到最后一行的值要末尾有换行, 换行后的空行跳过
            opt.SkipLinesEnd = 1;
            // Bare "\n" endings are converted only when the text contains no "\r\n" at all. For
            // example, "a,b\nc,d" becomes "a,b\r\nc,d\r\n" after the next step.
            if ( !csvStr.Contains("\r\n") )
            {
                csvStr = csvStr.Replace( "\n", "\r\n" );
            }
            if ( !csvStr.EndsWith( "\n" ) )
                csvStr += "\r\n";
            // The row count taken before loading tells apart the empty row left by the loader and
            // real rows that already existed below the data.
            int rows = GetRowCount( );
            var range = Page.Cells[ x, y ].LoadFromText( csvStr, opt );
            // 跳过的空行仍留下空单元格: 在原表尾之后的去掉, 表只到文本的最后一行
            if ( range.End.Row >= rows )
                Page.Cells[ range.End.Row + 1, y, range.End.Row + 1, range.End.Column ].Clear( );
        }
        // 设置--属性(公司/用户/标题/备注)
        public void SetNote( string bm, string user, string title, string note = "" )
        {
            Book.Properties.Company = bm;
            // The user name goes into both the author and the last-modified-by fields, and the
            // title goes into both the subject and the title.
            Book.Properties.Author =
                Book.Properties.LastModifiedBy = user;
            Book.Properties.Subject =
                Book.Properties.Title = title;
            Book.Properties.Comments = note;
        }
        // 设置工作表样式
        public void SetPageStyle( int w, int h = 0, bool wp = false)
        {
            Page.DefaultColWidth = w;
            if ( h > 0 )
                Page.DefaultRowHeight = h;
            // Wrapping is set on every cell of the sheet, so false also turns off wrapping that
            // was set earlier.
            Page.Cells.Style.WrapText = wp;
        }

        // 设置表头格式
        public void SetHeadRow( int h = 22, int sz = 11)
        {
            Page.Row( 1 ).Style.Font.Name = "微软雅黑";
            Page.Row( 1 ).Style.Font.Bold = true;
            // A height or size of 0 or less leaves that part of row 1 as it was. The font and
            // alignment are always applied.
            if ( h > 0 )
                Page.Row( 1 ).Height = h;
            if ( sz > 0 )
                Page.Row( 1 ).Style.Font.Size = sz;
            Page.Row( 1 ).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            Page.Row( 1 ).Style.VerticalAlignment =  ExcelVerticalAlignment.Center;
        }

        // 设置-数据类型: 文本/数字/日期yyyy-mm-dd
        // 1列数据-文本
        public void SetTextCol( int k )
        {
            // A column beyond the used range does nothing. The loop visits every cell but changes
            // only column k.
            if ( k > GetColCount() )
                return;
            int rows = GetRowCount();
            int cols = GetColCount();
            for ( int r1 = 1; r1 <= rows; r1++ )
            {
                for ( int c1 = 1; c1 <= cols; c1++ )
                {
                    // 只设置第k列--文本
                    if ( c1 != k )
                        continue;
                    var cc = Page.GetValue( r1, c1 );
                    if ( cc == null )
                        continue;
                    // Non-null values in the column are rewritten as their text, so numbers and
                    // dates become strings.
                    Page.SetValue( r1, c1, cc.ToString() );
                }
            }
        }
        // 1列-数值
        public void SetNumericCol( int k )
        {
            if ( k > GetColCount() )
                return;
            int rows = GetRowCount();
            int cols = GetColCount();
            for ( int r1 = 1; r1 <= rows; r1++ )
            {
                for ( int c1 = 1; c1 <= cols; c1++ )
                {
                    // 只设置第k列
                    if ( c1 != k )
                        continue;
                    var cc = Page.GetValue( r1, c1 );
                    if ( cc == null )
                        continue;
                    var str = cc.ToString();
                    if ( !EvnovexPhp.is_numeric( str ) )
                        continue;
                    // Numeric text containing a dot becomes a decimal; otherwise it becomes a long
                    // if it fits. For example, "12.5" becomes 12.5m and "42" becomes 42L, while
                    // text that fails both stays unchanged.
                    if ( str.Contains( "." ) )
                        Page.SetValue( r1, c1, decimal.Parse( str ) );
                    else if ( long.TryParse( str, out long lv ) )
                        Page.SetValue( r1, c1, lv );
                }
            }
        }
        // 1列-日期 yyyy-mm-dd
        public void SetYmdCol( int k )
        {
            if ( k > GetColCount() )
                return;
            int rows = GetRowCount();
            int cols = GetColCount();
            for ( int r1 = 1; r1 <= rows; r1++ )
            {
                for ( int c1 = 1; c1 <= cols; c1++ )
                {
                    // 只设置第k列
                    if ( c1 != k )
                        continue;
                    var cc = Page.GetValue( r1, c1 );
                    if ( cc == null )
                        continue;
                    // 如果是时间
                    if ( cc.GetType() != typeof( DateTime ) )
                        continue;
                    Page.SetValue( r1, c1, ( ( DateTime )cc ).ToString( "yyyy-MM-dd" ) );
                }
            }
        }

        // 另存储为--excel文件
        public void SaveFile( string file = "" )
        {
            // 1. 直接保存
            if( string.IsNullOrEmpty( file ) )
            {
                // With no argument, the package is saved to the file it was opened with.
                Excel.Save();
                return;
            }
            // 2. 另存
            if ( string.IsNullOrEmpty( file ) )
                return;
            var finfo = new FileInfo( file );
            Excel.SaveAs( finfo );
        }
        // 释放
        public void Dispose( )
        {
            // The workbook is disposed before the package that owns it.
            Book.Dispose();
            Excel.Dispose( );
        }

        // XML格式的--字符数组
        public static string[][] GetXmlXls( string str, int colCount = -1) // >2003版本
        {
            // 1. 正则匹配行 Table
            var rowArr = EvnovexPhp.preg_match_all("/<Row[^>]*>(.+?)<\\/Row>/is", str, true);
            // 2. 正则匹配--列
            List<string[]> ret = new List<string[]>( );
            // Null comes back when EvnovexBool rejects the row match result. Index 1 below holds
            // the first capture group, which is the inner text of each Row.
            if ( !EvnovexSys.EvnovexBool(rowArr ) )
                return null;
            foreach( var row in rowArr[1] )
            {
                var cols = EvnovexPhp.preg_match_all("/<Cell[^>]*>(.+?)<\\/Cell>/is", row, true);
                if (!EvnovexSys.EvnovexBool(cols))
                {
                    continue;
                }
                List<string> tmp = new List<string>();
                // When colCount is positive, rows with fewer matched cells than that are dropped
                // rather than padded.
                if ( colCount > 0 && cols[1].Length < colCount )
                {
                    continue;
                }
                foreach( var col in cols[1])
                {
                    // Tags inside a cell, such as its Data element, are removed so that only the
                    // text is left.
                    var col1 = EvnovexPhp.preg_replace( "/<[^>]+>/", "", col);
                    if (col1 == null)
                        col1 = "";
                    tmp.Add(col1);
                }
                ret.Add( tmp.ToArray() );
            }
            return ret.ToArray();
        }
    }

    public class EvnovexExcelRead : IDisposable
    {
        public EvnovexExcel ObjEx;
        public ExcelWorksheet Page;
        /// <summary>
        /// The sheet index is zero-based. An invalid index leaves Page null, and enumeration then
        /// yields nothing.
        /// </summary>
        public EvnovexExcelRead( string file , int page = 0)
        {
            ObjEx = new EvnovexExcel( file );
            ObjEx.SetPageNow( page );
            Page = ObjEx.Page;
        }
        // Enumerable
        public System.Collections.Generic.IEnumerator<object[]> GetEnumerator()
        {
            // GetEnumerator makes the object usable in foreach. Rows start at 1 and each row is
            // read as a whole before it is yielded.
            if ( Page == null )
                yield break;
            int rows = ObjEx.GetRowCount();
            int cols = ObjEx.GetColCount();
            for( int i = 1; i <= rows; i++)
            {
                var colArr = new object[ cols ];
                for ( int j = 1; j <= cols; j++ )
                {
                    int c = j - 1;
                    var item = ObjEx.Page.GetValue( i, j );
                    // Raw cell values are kept here, so nulls and typed values are passed through,
                    // unlike EachRows.
                    colArr[c] = item;
                }
                yield return colArr;
            }
        }
        public void Dispose( )
        {
            ObjEx.Dispose();
        }
    }
}
