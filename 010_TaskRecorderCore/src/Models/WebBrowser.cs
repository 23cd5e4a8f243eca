/*
 * Base for browser automation backends: subclasses supply navigation, tabs, JavaScript execution
 * and element lookup, and this class adds shared logic on top of them. Two scraping paths turn
 * page content into DataTables. ScrapeTable parses an element's inner HTML with HtmlAgilityPack
 * and expands rowspan and colspan into a rectangular grid. ScrapeUnstructuredData reads a column
 * spec from XML, gathers each column's values, and pads shorter columns. GuardUrl gives subclasses
 * a way to add an http scheme to bare host names, and disposing delegates to Close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.VisualElement;
using HtmlAgilityPack;

namespace TaskRecorder.Core.Models;

public abstract class WebBrowser : IDisposable
{
    public abstract string URL { get; }

    public abstract void Navigate(string url, int timeoutMilliseconds);
    public abstract void GoBack(int timeoutMilliseconds);
    public abstract void GoForward(int timeoutMilliseconds);
    public abstract void RefreshPage(int timeoutMilliseconds);
    /// <summary>
    /// ScrapeUnstructuredData calls this before every column lookup, using the default 10000 ms
    /// timeout and passing its token.
    /// </summary>
    public abstract void WaitLoad(CancellationToken ct = default, int timeoutMilliseconds = 10000);

    public abstract void Close();

    public abstract void CloseBrowser();

    public abstract string ExecuteJSCode(string jscode, int timeoutMs);

    public abstract string GetHTML();
    /// <summary>
    /// Returns an empty array unless a subclass overrides it.
    /// </summary>
    public virtual string[] GetFramesHtml() => Array.Empty<string>();
    public abstract void CreateTab();

    public abstract WebElement FindElement(string path, ElementSearchBy searchBy, int timeoutMilliseconds,
        Action checkPauseOrCancel, CancellationToken ct = default);

    /// <summary>
    /// ScrapeUnstructuredData calls this with XPath and a 10000 ms timeout, and caches the returned
    /// list per XPath.
    /// </summary>
    public abstract List<WebElement> FindElements(string path, ElementSearchBy searchBy, int timeoutMilliseconds,
        Action checkPauseOrCancel, CancellationToken ct = default);

    public abstract void SwitchToTab(string tabTitle);

    public abstract IReadOnlyList<string> GetOpenedTabs();

    #region methods

    /// <summary>
    /// A case-insensitive match on "innertext" selects InnerText. Any other name, including "href",
    /// maps to DefaultAttr and is then read as a property or attribute of that name.
    /// </summary>
    private AttributeName GetAttributeName(string attrName)
    {
        if (attrName.Equals("innertext", StringComparison.InvariantCultureIgnoreCase))
            return AttributeName.InnerText;

        return AttributeName.DefaultAttr;
    }

    private protected string GuardUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return url;
        // Matches a leading "http:" or "https:", or "file:" anywhere in the string.
        var regex = new Regex("^http[s]?:|file:");

        if (url.IndexOf(":") > url.IndexOf(".") || regex.IsMatch(url))
        {
            return url;
        }

        return "http://" + url;
    }

    /// <summary>
    /// Fills result in two passes. A header pass derives column names, but only when result has no
    /// columns yet. A data pass then appends one DataRow per tr that has td cells, copying values
    /// into the cells covered by rowspan or colspan. Because existing columns skip the header pass,
    /// repeated calls with the same result append rows under the first call's columns.
    /// </summary>
    private void ScrapeTable(WebElement element, int maxRows, DataTable result)
    {
        var elemInnerHTML = element.GetProperty("innerHTML");
        var htmlDoc = new HtmlDocument();
        htmlDoc.LoadHtml(elemInnerHTML);
        var rootNode = htmlDoc.DocumentNode;
        // SelectNodes returns null when nothing matches, which is why tableRows is null-checked
        // before each use below.
        IEnumerable<HtmlNode> tableRows = rootNode.SelectNodes("//tr");
        List<HtmlNode> rows = new List<HtmlNode>();
        // rowSpanControl maps a column index to how many more rows that column is blocked by a
        // rowspan from above. colValues maps a column index to the header name being built for it.
        Dictionary<int, int> rowSpanControl = new Dictionary<int, int>();
        Dictionary<int, string> colValues = new Dictionary<int, string>();
        //filter rows for unrelated table if there's inner tables
        if (tableRows != null)
            tableRows = tableRows.Where(node => node.Ancestors().All(ancestor => !ancestor
                .Name.Equals("table", StringComparison.OrdinalIgnoreCase)));
        // Stays false when result already has columns, so those columns are kept with their names.
        bool noHeaderFlag = false;
        if (result.Columns.Count == 0 && tableRows != null)
        {
            var colEle = "th";
            // Every tr with th cells is a header row. With stacked header rows, a column's name
            // joins the texts above it, so "Price" over "Min" gives "Price Min".
            rows = tableRows.Where(c => c.Elements(colEle).Count() > 0).ToList();
            noHeaderFlag = rows.Count == 0;
            if (noHeaderFlag)
            {
                colEle = "td";
                // Without th rows, only the first td row is parsed, and only to count columns. Its
                // texts are later replaced by generated names, and the same row is still read
                // again as data.
                rows = tableRows.Where(c => c.Elements(colEle).Count() > 0).Take(1).ToList();
            }
            for (int j = 0; j < rows.Count; j++)
            {
                // Counters drop by one at the start of each header row, so a cell with rowspan=2
                // blocks its column for exactly the next header row.
                for (int s = 0; s < rowSpanControl.Count; s++)
                {
                    rowSpanControl[s] = rowSpanControl[s] != 0 ? rowSpanControl[s] - 1 : 0;
                }

                int colIndex = 0;
                var elements = rows[j].Elements(colEle).ToList();
                for (int k = 0; k < elements.Count(); k++)
                {
                    //Add column to dictionary if not exists
                    if (rowSpanControl.Count < colIndex + 1)
                    {
                        colValues.Add(rowSpanControl.Count, "");
                        rowSpanControl.Add(rowSpanControl.Count, 0);
                    }

                    // A column still covered from above takes no cell here: colIndex moves on, and
                    // --k retries the same cell at the next column.
                    if (rowSpanControl[colIndex] != 0)
                    {
                        colIndex++;
                        --k;
                        continue;
                    }
                    //If there was same column names, add space to make it unique
                    var prfx = colValues[colIndex] == "" ? "" : colValues[colIndex] + " ";
                    var newData = elements.ElementAt(k).InnerText.Trim();
                    colValues[colIndex] = prfx + newData;
                    string colspan = elements.ElementAt(k).Attributes["colspan"]?.Value;
                    // A numeric colspan writes the same text into the next colspan-1 columns,
                    // adding them if missing. If a positive rowspan is also present, every spanned
                    // column is blocked for the following header rows.
                    if (colspan != null && int.TryParse(colspan, out int colSpanValue))
                    {
                        string rowspan = elements.ElementAt(k).Attributes["rowspan"]?.Value;
                        if (rowspan != null && int.TryParse(rowspan, out int rowSpanValue) && rowSpanValue > 0)//if has rowspan
                        {
                            rowSpanControl[colIndex] = rowSpanValue;
                            colIndex++;
                            for (int r = 0; r < colSpanValue - 1; r++)
                            {
                                //Add column to dictionary if not exists
                                if (rowSpanControl.Count < colIndex + 1)
                                {
                                    colValues.Add(rowSpanControl.Count, "");
                                    rowSpanControl.Add(rowSpanControl.Count, 0);
                                }

                                rowSpanControl[colIndex] = rowSpanValue;
                                colValues[colIndex] = colValues[colIndex] + " " + newData;
                                colIndex++;
                            }
                        }
                        else//if has colspan
                        {
                            rowSpanControl[colIndex] = 0;
                            colIndex++;
                            for (int z = 0; z < colSpanValue - 1; z++)
                            {
                                //Add column to dictionary if not exists
                                if (rowSpanControl.Count < colIndex + 1)
                                {
                                    colValues.Add(rowSpanControl.Count, "");
                                    rowSpanControl.Add(rowSpanControl.Count, 0);
                                }

                                rowSpanControl[colIndex] = 0;
                                colValues[colIndex] = colValues[colIndex] + " " + newData;
                                colIndex++;
                            }
                        }
                    }
                    else//if doesn't have any span
                    {
                        string rowspan = elements.ElementAt(k).Attributes["rowspan"]?.Value;
                        if (rowspan != null && int.TryParse(rowspan, out int rowSpanValue) && rowSpanValue > 0)//if has rowspan
                        {
                            rowSpanControl[colIndex] = rowSpanValue;
                        }
                        else//if not
                        {
                            rowSpanControl[colIndex] = 0;
                        }
                        colIndex++;
                    }
                }
            }
        }
        // Headerless tables get Column0, Column1 and so on, one name per column that the first td
        // row spans.
        if (noHeaderFlag)
        {
            for (int j = 0; j < colValues.Count; j++)
            {
                colValues[j] = "Column" + j;
                result.Columns.Add(colValues[j]);
            }
        }
        else
        {
            for (int j = 0; j < colValues.Count; j++)
            {
                // Duplicate names get trailing spaces until they are unique, so a second "Total"
                // becomes "Total ".
                while (result.Columns.Contains(colValues[j]))
                {
                    colValues[j] = colValues[j] + " ";
                }
                result.Columns.Add(colValues[j]);
            }
        }
        // The data pass restarts with one zero counter per column of result, so header-pass spans
        // never carry into data rows.
        rowSpanControl.Clear();
        Enumerable.Range(0, result.Columns.Count).ToList()
            .ForEach(h => rowSpanControl.Add(h, 0));
        if (tableRows != null && rowSpanControl.Count > 0)
        {
            // Only td cells are read, so rows made only of th, such as header rows, are skipped
            // here.
            rows = tableRows.Where(c => c.Elements("td").Count() > 0).ToList();
            DataRow row = result.NewRow();
            int PIXcolumn = 1;
            string newColName = "";
            foreach (HtmlNode r in rows)
            {
                var newRow = r.Elements("td");
                int rowIndex = 0;

                int columnCount = 0;
                newRow.ToList().ForEach(c =>
                {
                    // A missing or non-numeric colspan counts as one, so the total is how many
                    // grid columns this row's own cells cover.
                    columnCount += int.TryParse(c.Attributes["colspan"]?.Value, out int N) ? N : 1;
                });

                // Rows wider than the current columns add EVVIVIOColumn1, EVVIVIOColumn2 and so on. The
                // number keeps counting across rows within this call, and the counters grow in
                // step.
                if (rowSpanControl.Count < columnCount)
                {
                    while (result.Columns.Count != columnCount)
                    {
                        rowSpanControl.Add(rowSpanControl.Count, 0);
                        newColName = "EVVIVIOColumn" + PIXcolumn;
                        while (result.Columns.Contains(newColName))
                        {
                            newColName = newColName + " ";
                        }
                        result.Columns.Add(newColName);
                        PIXcolumn++;
                    }
                }

                row = result.NewRow();
                for (int i = 0; i < rowSpanControl.Count; i++)//add data to row by rule
                {
                    // Here a counter holds the rows still to copy. A rowspan of 3 sets it to 2,
                    // and each of the next two rows takes the value from result's last row and
                    // decrements it.
                    if (rowSpanControl[i] != 0)
                    {
                        row[i] = result.Rows[^1][i];
                        rowSpanControl[i] = rowSpanControl[i] - 1;
                    }
                    else if (newRow.Count() <= rowIndex)
                    {
                        // Once this row's td cells run out, the remaining columns get an empty
                        // string.
                        row[i] = "";
                    }
                    else if (newRow.ElementAt(rowIndex).Attributes["colspan"]?.Value != null)
                    {
                        // A numeric colspan copies the text into the spanned columns, and i jumps
                        // past the span. With a numeric rowspan as well, each spanned counter is
                        // set to rowspan-1. A non-numeric colspan falls through to the rowspan and
                        // plain cases below.
                        if (int.TryParse(newRow.ElementAt(rowIndex).Attributes["colspan"]?.Value, out int colSpanValue))//if colspan check rowspan and colspan and continue
                        {
                            if (newRow.ElementAt(rowIndex).Attributes["rowspan"]?.Value != null)
                            {
                                if (int.TryParse(newRow.ElementAt(rowIndex).Attributes["rowspan"]?.Value, out int rowSpanValue))
                                {
                                    //if colspan and rowspan
                                    row[i] = newRow.ElementAt(rowIndex).InnerText.Trim();
                                    rowSpanControl[i] = int.Parse(newRow.ElementAt(rowIndex).Attributes["rowspan"].Value) - 1;
                                    for (int j = 0; j < int.Parse(newRow.ElementAt(rowIndex).Attributes["colspan"].Value) - 1; j++)
                                    {
                                        row[i + 1 + j] = row[i];
                                        rowSpanControl[i + 1 + j] = int.Parse(newRow.ElementAt(rowIndex).Attributes["rowspan"].Value) - 1;
                                    }
                                    i = i + int.Parse(newRow.ElementAt(rowIndex).Attributes["colspan"].Value) - 1;
                                    rowIndex++;
                                    continue;
                                }
                            }
                            //if colspan
                            row[i] = newRow.ElementAt(rowIndex).InnerText.Trim();
                            for (int j = 0; j < int.Parse(newRow.ElementAt(rowIndex).Attributes["colspan"].Value) - 1; j++)
                            {
                                row[i + 1 + j] = row[i];
                            }
                            i = i + int.Parse(newRow.ElementAt(rowIndex).Attributes["colspan"].Value) - 1;
                            rowIndex++;
                            continue;
                        }
                    }

                    // A rowspan alone fills just this column and sets its counter to rowspan-1 for
                    // the rows below.
                    if (newRow.ElementAt(rowIndex).Attributes["rowspan"]?.Value != null)//if rowspan
                    {
                        if (int.TryParse(newRow.ElementAt(rowIndex).Attributes["rowspan"]?.Value, out int rowSpanValue))
                        {
                            row[i] = newRow.ElementAt(rowIndex).InnerText.Trim();
                            rowSpanControl[i] = int.Parse(newRow.ElementAt(rowIndex).Attributes["rowspan"].Value) - 1;
                            rowIndex++;
                            continue;
                        }
                    }
                    row[i] = newRow.ElementAt(rowIndex).InnerText.Trim();
                    rowIndex++;
                }
                result.Rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Reads columns from a static HtmlAgilityPack document rather than the live page. Each xpath
    /// yields a one-column DataTable of inner texts or attribute values (null where the attribute
    /// is absent), and these tables are then joined side by side by MergeTablesByIndex.
    /// </summary>
    [Obsolete]
    private DataTable ScrapeUnstructuredData(XDocument xdoc, HtmlDocument doc)
    {
        DataTable mainTable = new DataTable();
        List<DataTable> dataList = new List<DataTable>();
        // Expects pointpath/columns/column elements carrying name, xpath and attrname attributes.
        // A missing element or attribute ends in a NullReferenceException.
        foreach (var col in xdoc.Element("pointpath").Element("columns").Elements("column"))
        {
            DataTable dt = new DataTable();
            var node = doc.DocumentNode.SelectNodes(col.Attribute("xpath").Value);
            List<string> values = new List<string>();
            var attrName = col.Attribute("attrname").Value;
            if (GetAttributeName(attrName) == AttributeName.InnerText)
            {
                values = node?.Select(c => c.InnerText).ToList() ?? new List<string>();
            }
            else
            {
                values = node?.Select(c => c.GetAttributeValue(attrName, null)).ToList() ?? new List<string>();
            }

            if (!dt.Columns.Contains(col.Attribute("name").Value))
                dt.Columns.Add(col.Attribute("name").Value);
            values.ForEach(c => dt.Rows.Add(c));
            dataList.Add(dt);
        }

        foreach (var item in dataList)
        {
            mainTable = MergeTablesByIndex(mainTable, item);
        }
        return mainTable;
    }

    /// <summary>
    /// Live version: for each column spec it finds elements on the current page, reads their text
    /// or named property, and lays the lists out as parallel columns of one DataTable.
    /// </summary>
    private DataTable ScrapeUnstructuredData(XDocument xdoc, CancellationToken ct, Action checkPauseCancel)
    {
        Dictionary<string, List<string>> dictRes = new();
        Dictionary<string, List<WebElement>> dictWe = new();
        foreach (var col in xdoc.Element("pointpath").Element("columns").Elements("column"))
        {
            // Checks for pause or cancel and waits for the page to load before each column's
            // lookup.
            checkPauseCancel.Invoke();
            WaitLoad(ct);
            var name = col.Attribute("name").Value;
            var attrName = col.Attribute("attrname").Value;
            var xpath = col.Attribute("xpath").Value;
            // Columns sharing an XPath reuse the elements found for the first one instead of
            // searching again.
            List<WebElement> elementColl = dictWe.ContainsKey(xpath) ? dictWe[xpath] : FindElements(xpath, ElementSearchBy.XPath, 10000, checkPauseCancel, ct);
            dictWe[xpath] = elementColl;
            List<string> values = new ();
            var attrN = GetAttributeName(attrName);
            switch (attrN)
            {
                case AttributeName.InnerText:
                    values = elementColl.Select(c => c.GetText()).ToList();
                    break;
                case AttributeName.DefaultAttr: values = elementColl.Select(c => c.GetProperty(attrName)).ToList();
                    break;
            }
            
            // A repeated column name overwrites the earlier values, leaving one column per
            // distinct name.
            dictRes[name] = values;
        }
        
        DataTable mainTable = new DataTable();
        var cols = dictRes.Select(x => new DataColumn(x.Key)).ToArray();
        mainTable.Columns.AddRange(cols);
        // The row count is the length of the longest column. With no column elements the
        // dictionary is empty, and Max throws InvalidOperationException.
        var maxRowCount = dictRes.Max(keyVal => keyVal.Value.Count());
        int rowIndex = 0;
        while(rowIndex < maxRowCount)
        {
            var newRow = mainTable.NewRow();
            // Shorter columns are padded with empty strings: 3 values in A and 1 in B give 3 rows,
            // with B empty in rows 2 and 3.
            dictRes.Select(x => (x.Key, rowIndex < x.Value.Count ? x.Value[rowIndex] : string.Empty)).ToList()
                .ForEach(x => newRow.SetField(x.Key, x.Item2));
            mainTable.Rows.Add(newRow);
            rowIndex++;
        }
        // Marks all added rows as unchanged.
        mainTable.AcceptChanges();
        return mainTable;

    }

    /// <summary>
    /// Joins two tables column by column, matching rows by position. addTable can be changed in
    /// place, either gaining padding rows or gaining mainTable's columns.
    /// </summary>
    [Obsolete]
    private DataTable MergeTablesByIndex(DataTable mainTable, DataTable addTable)
    {
        //Throw an Exception if we received bad data
        if (mainTable == null || addTable == null)
            throw new ArgumentNullException("t1 or t2", "Both tables must not be null");

        //If the Header Table has no columns then clearly this hasn't been built yet, 
        //and related to the intended use, we should just return the Rows Only Table 
        //Includes the case where the Header Table has rows, but no columns.
        if (mainTable.Columns.Count == 0)
            return addTable;


        DataTable combinedTable;

        //If the Header Table is empty of rows, we need to add the columns to the Rows 
        //Only Table, copy the data from the rows only table and return that instead.
        if (mainTable.Rows.Count == 0)
        {
            // With no rows in mainTable, its columns are appended after addTable's own, and
            // addTable itself is returned.
            foreach (DataColumn dc in mainTable.Columns)
            {
                addTable.Columns.Add(dc.ColumnName, dc.DataType);
            }
            return addTable;
        }

        //Now we know we have a valid Header Table, let's make a copy of it structurally,
        //which doesn't copy the data in it.
        combinedTable = mainTable.Clone();


        //Add all of the columns to our table
        foreach (DataColumn dc in addTable.Columns)
        {
            // A column name that already exists in mainTable makes Columns.Add throw
            // DuplicateNameException.
            combinedTable.Columns.Add(dc.ColumnName, dc.DataType);
        }

        //Check for the special case where the Header Table has more rows than the Rows
        //Only Table, so that the rows can be zipped together.
        if (mainTable.Rows.Count > addTable.Rows.Count)
        {
            // Padding addTable with blank rows keeps every mainTable row. Zip stops at the shorter
            // side, so when addTable is longer its extra rows do not appear.
            var extraRows = mainTable.Rows.Count - addTable.Rows.Count;
            for (int x = 0; x < extraRows; x++)
            {
                //Add an empty row for each extra row that our Header table has
                addTable.Rows.Add(addTable.NewRow());
            }
        }

        //Merge our tables together into a third table and return the result.
        var rows = mainTable.AsEnumerable()
            .Zip(addTable.AsEnumerable(), (r1, r2) => r1.ItemArray.Concat(r2.ItemArray).ToArray())
            .ToList();

        rows.ForEach(row => combinedTable.Rows.Add(row));

        return combinedTable;
    }
    #endregion

    #region IDispose
    /// <summary>
    /// Disposal only calls the abstract Close; CloseBrowser is not called here.
    /// </summary>
    public void Dispose()
    {
        Close();
    }
    #endregion

    private enum AttributeName
    {
        DefaultAttr = 0,
        InnerText = 1,
        href = 2,
    }
}
