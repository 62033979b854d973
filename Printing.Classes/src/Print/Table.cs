/*
 * Describes the item table as rows of columns, each column holding text, an alignment flag and its
 * share of the document width. Column widths are computed on each call from the static
 * Document.Width, so they follow whichever Document was constructed last.
 */
using System.Collections.Generic;

namespace Printing.Classes.Print
{
    public class Table // List of rows.
    {
        public Table(List<Row> rows)
        {
            Rows = rows;
            // The static _instance always points at the most recently constructed table.
            _instance = this;
        }

        public List<Row> Rows { get; private set; }

        public class Row // List of columns.
        {
            public Row(List<Col> cols, bool _isHeading = false)
            {
                Cols = cols;
                isHeading = _isHeading;
            }

            public List<Col> Cols { get; private set; }
            public bool isHeading { get; private set; }
            /// <summary>
            /// Rows draw a line by default; callers turn it off per row.
            /// </summary>
            public bool DrawLine { get; set; } = true;

            public class Col // A column.
            {
                public Col(string content, float widthPercent, bool _alignContentLeft = true)
                {
                    Content = content;
                    WidthPercent = widthPercent;
                    alignContentLeft = _alignContentLeft;
                }

                public string Content { get; private set; }
                public float WidthPercent { get; private set; }
                public bool alignContentLeft { get; private set; }

                // Width of the column from its share of the document width.
                public float getWidth()
                {
                    // WidthPercent is a fraction, not a percentage: a Width of 268 with 0.25 gives
                    // 67.
                    return Document.Width * WidthPercent;
                }
            }
        }
        public static Table _instance { get; private set; }
    }
}
