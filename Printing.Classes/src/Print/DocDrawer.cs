/*
 * Lays out a printed receipt or bill on a System.Drawing Graphics surface, top to bottom, by
 * moving one static cursor. Header draws the logo, title, business details, headings and a
 * two-column block. ItemsTable draws table rows from a given index and tells the caller through a
 * callback when the page limit is reached, so drawing can go on from a later row. Footer draws the
 * item count, warnings, summary columns, the optional tax block with QR code and logo, the notes
 * and a Code 128 barcode. Every method reads and moves CurrentPosition, and goToNewLine moves it
 * down and sets X back to pageLeftOffset. init should run first, because fonts, pens and
 * LineHeight are sized from the scaling factor when the instance is built.
 */
using Newtonsoft.Json;
using ObbeRo.includes.drawing;
using GARNOTIA.DocumentRendering.Contracts;
using System;// EXCEPTION
using System.Collections.Generic;// ARRAY
using System.Drawing;// DRAWING
using System.Drawing.Drawing2D;// DRAWING
using System.IO;// PATH
using System.Linq;
using System.Reflection;// VERSION
using ZXing;
using QRCoder;

namespace Printing.Classes.Print
{
    /// <summary>
    /// Holds the scaled pens, fonts and brushes in one instance, while the layout cursor and page
    /// limits are static and shared by every drawing call.
    /// </summary>
    internal class DocDrawer
    {
        /// <summary>
        /// Reads the static ScalingFactor at construction, so a later change to the factor only
        /// affects instances built after it. At factor 2, StrongBlackPen is 8 wide and NormalFont
        /// is 14.6 points.
        /// </summary>
        private DocDrawer()
        {
            // BlackPen is the one pen that stays 1 unit wide at every scale.
            BlackPen = new Pen(Color.Black, 1);
            StrongBlackPen = new Pen(Color.Black, ScalingFactor * 4);

            // GDI+ multiplies dash pattern entries by the pen width, so at factor 2 the dashes are
            // 12 long with gaps of 6.
            DashPen = new Pen(Color.Black, ScalingFactor * 1)
            {
                DashStyle = DashStyle.Dash,
                DashPattern = new float[] { 6, 3 }
            };

            this.NormalFont = new Font("Verdana", ScalingFactor * 7.3f, FontStyle.Regular);
            this.BoldFont = new Font("Arial", ScalingFactor * 8.5f, FontStyle.Bold);
            this.LargeHeadingFont = new Font("Arial", ScalingFactor * 14, FontStyle.Bold);
            this.BiggestFont = new Font("Arial", ScalingFactor * 9, FontStyle.Bold);
            this.ExtraSmallFont = new Font("Verdana", ScalingFactor * 5, FontStyle.Bold);
            this.LightSmallFont = new Font("Arial", ScalingFactor * 7.5f, FontStyle.Regular);
            this.MediumFont = new Font("Verdana", ScalingFactor * 6.8f, FontStyle.Regular);
            this.NumberFont = new Font("Consolas", ScalingFactor * 9f, FontStyle.Regular);

            this.BlackBrush = new SolidBrush(Color.Black);
            this.GrayBrush = new SolidBrush(Color.FromArgb(80, 80, 80));

            // Truncated to a whole pixel. Factor 1.5 gives 25.5, which becomes 25.
            LineHeight = (int)Math.Floor(17 * ScalingFactor);
        }

        /// <summary>
        /// Set only by init. Until then Instance hands out unshared instances.
        /// </summary>
        private static DocDrawer _instance = null;
        /// <summary>
        /// X at which each new line starts. goToNewLine, ResetXOffset and the page-break branch of
        /// ItemsTable put the cursor back here.
        /// </summary>
        public static int pageLeftOffset { get; private set; } = 0;
        private static float ScalingFactor { get; set; } = 1f;
        /// <summary>
        /// A struct, so assigning it to a local takes a snapshot, and changing that local leaves
        /// the shared cursor where it was.
        /// </summary>
        private static Position CurrentPosition;
        /// <summary>
        /// The compliance logo is always drawn in a 72×62 box, whatever the image's own size.
        /// </summary>
        private const int ComplianceLogoWidth = 72;
        private const int ComplianceLogoHeight = 62;
        /// <summary>
        /// The QR code is scaled into an 84×84 box. QrGap separates it from the logo beside it.
        /// </summary>
        private const int QrBoxSize = 84;
        private const int QrGap = 12;
        /// <summary>
        /// Pixels per QR module in the generated bitmap, before it is scaled into the 84-pixel box.
        /// </summary>
        private const int QrSourcePixelsPerModule = 4;
        /// <summary>
        /// Padding after the last summary row. The fiscal value is smaller because
        /// DrawTaxInformation adds its own spacing after the summary.
        /// </summary>
        private const int StandardSummaryBottomPadding = 50;
        private const int FiscalSummaryBottomPadding = 15;

        private Pen BlackPen { get; }
        private Pen DashPen { get; }
        private Pen StrongBlackPen { get; }

        // FONTS
        private Font NormalFont { get; set; }
        private Font BoldFont { get; set; }
        private Font BiggestFont { get; set; }
        private Font LargeHeadingFont { get; set; }
        private Font ExtraSmallFont { get; set; }
        private Font MediumFont { get; set; }
        private Font LightSmallFont { get; set; }
        private Brush BlackBrush { get; set; }
        private Brush GrayBrush { get; set; }
        private Font NumberFont { get; set; }

        /// <summary>
        /// The step goToNewLine takes when called with its default of -1.
        /// </summary>
        public int LineHeight { get; private set; }
        /// <summary>
        /// Limit for CurrentPosition.Y in ItemsTable, and -1 turns the check off. Set it before
        /// ItemsTable runs: at 0, every row counts as past the limit.
        /// </summary>
        static float MaxDocHeight { get; set; }// In pixels
        public static Action<float> OnYOffsetChange { get; internal set; }

        /// <summary>
        /// Stores the factor first and then builds the instance, because the constructor sizes
        /// everything from ScalingFactor. Calling it again replaces every font and pen.
        /// </summary>
        public static void init(float scalingFactor = 1f)
        {
            ScalingFactor = scalingFactor;
            _instance = new DocDrawer();
        }

        public static void SetMaxDocHeight(float height)
        {
            MaxDocHeight = height;
        }

        /// <summary>
        /// Returns the shared instance after init. Before init, each call builds a new DocDrawer
        /// from the current ScalingFactor, which defaults to 1.
        /// </summary>
        public static DocDrawer Instance()
        {
            if (_instance != null) return _instance;
            else return new DocDrawer();
        }

        /// <summary>
        /// Always starts at the top of the page and draws from there. Logo and title sit side by
        /// side, business information wraps beneath the title, then a thick rule, the optional
        /// centered headings and an optional two-column block follow.
        /// </summary>
        internal static void Header(Graphics g, Header header)
        {
            CurrentPosition.X = pageLeftOffset;
            CurrentPosition.Y = 0;
            // The ratio keeps its fraction. A 300x100 logo gives 3 and a 50x14 box (50/3 = 16,
            // minus 2). A square logo gives 1 and a 50x48 box.
            float logoSizingHeuristicFactor = (float)header.Logo.Width / header.Logo.Height;
            // A taller-than-wide logo of 100x200 gives a ratio of 0.5, and with it a 50x23 box.
            Point startPoint = CurrentPosition;
            var logoSize = new Size()
            {
                Width = 50,
                Height = (int)(logoSizingHeuristicFactor > 1 ? (50 / logoSizingHeuristicFactor) : (logoSizingHeuristicFactor * 50)) - 2,
            };

            var position = new Rectangle(startPoint, logoSize);

            // Text beside the logo starts 18 pixels past the 50-wide box, at X 68.
            int xPosRelativeToPage = position.Width + 18;
            g.DrawImage(header.Logo, position);

            CurrentPosition.X = xPosRelativeToPage;
            g.DrawString(header.Title, Instance().BoldFont, Instance().BlackBrush, CurrentPosition);

            // The default argument moves down one LineHeight minus one and resets X, so X is set
            // back to the text column on the next line.
            goToNewLine(-1);
            CurrentPosition.X = xPosRelativeToPage;
            // Measured at the same width as the drawing rectangle, so the wrapped height matches
            // the drawn text and the cursor moves by exactly that height.
            SizeF businessInfoMeasurement = g.MeasureString(header.BusinessInformation, Instance().NormalFont, Document.Width - xPosRelativeToPage);
            g.DrawString(header.BusinessInformation, Instance().NormalFont, Instance().BlackBrush, new RectangleF(CurrentPosition, new SizeF(Document.Width - xPosRelativeToPage, businessInfoMeasurement.Height)));
            goToNewLine((int)(businessInfoMeasurement.Height));
            goToNewLine(10);
            // The thick rule runs from the current X to Document.Width + pageLeftOffset, the same
            // right edge every full-width rule in this class uses.
            g.DrawLine(Instance().StrongBlackPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });

            // Each optional heading is preceded by a 10-pixel gap, centered across Document.Width,
            // and followed by its measured height.
            if (!String.IsNullOrEmpty(header.HeadingText))
            {
                goToNewLine(10);

                //Center heading text
                SizeF headerHeight = g.MeasureString(header.HeadingText, Instance().LargeHeadingFont, Document.Width);
                g.DrawString(header.HeadingText, Instance().LargeHeadingFont, Instance().BlackBrush, new Rectangle()
                {
                    Location = CurrentPosition,
                    Size = new Size()
                    {
                        Width = Document.Width,
                        Height = (int)headerHeight.Height,
                    },
                }, new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                });

                goToNewLine((int)headerHeight.Height);
            }

            if (!String.IsNullOrEmpty(header.SubHeadingText))
            {
                goToNewLine(10);
                SizeF subHeaderHeight = g.MeasureString(header.SubHeadingText, Instance().BiggestFont, Document.Width);
                g.DrawString(header.SubHeadingText, Instance().BiggestFont, Instance().BlackBrush, new Rectangle()
                {
                    Location = CurrentPosition,
                    Size = new Size()
                    {
                        Width = Document.Width,
                        Height = (int)subHeaderHeight.Height,
                    },
                }, new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                });

                goToNewLine((int)subHeaderHeight.Height);
            }

            goToNewLine(10);

            // Only an exact empty string skips the block, so a null LeftCol still draws it. The
            // right column is right-aligned, and the final padding is 5.
            if (header.HeadingContent.LeftCol != String.Empty)
            {
                DrawSideToSideCols(new TextColumn[] {
                        new TextColumn(Instance().NormalFont, header.HeadingContent.LeftCol, false, false),
                        new TextColumn(Instance().NormalFont, header.HeadingContent.RightCol, false, true)
                    }, Document.Width, g, 5);
            }

        }

        /// <summary>
        /// Lays texts out in pairs across two columns of rowWidth/2. Entries alternate left and
        /// right, and an odd count leaves the last one alone on the left. After each pair the
        /// cursor drops by the taller measured height plus 5, or plus finalRowBottomPadding after
        /// the last entry, and the sum is returned. For 4 entries with heights 30 and 40, then 20
        /// and 25, and a final padding of 50, it moves 45 and then 75, and returns 120.
        /// </summary>
        public static float DrawSideToSideCols(TextColumn[] cols, float rowWidth, Graphics g, int finalRowBottomPadding = StandardSummaryBottomPadding)
        {
            SizeF measurement;
            var colWidth = rowWidth / 2;
            float rowHeight = 0;
            var colsCount = 1;
            var interRowBottomPadding = 5;
            Rectangle destinationRect;
            float totalHeight = 0;
            // Space in pixels between a frame and its text on each side.
            var frameStroke = 7;

            foreach (var col in cols)
            {
                // Measured at the column width, so wrapping matches the column it is drawn in.
                measurement = g.MeasureString(col.Text, col.Font, (int)colWidth);
                rowHeight = measurement.Height > rowHeight ? (int)measurement.Height : rowHeight;

                destinationRect = new Rectangle(CurrentPosition, new Size((int)colWidth, (int)measurement.Height + 2));

                // A framed entry gets a 3-pixel box sized to its text, capped at the column width,
                // plus 7 on each side. The text rectangle is then rebuilt inside that box.
                if (col.InFrame)
                {
                    var targetWidth = measurement.Width < colWidth ? (int)measurement.Width : (int)colWidth;
                    // A pen of its own, so the shared BlackPen keeps its width.
                    using var framePen = new Pen(Color.Black, 3);
                    Rectangle dest = new Rectangle(CurrentPosition, new Size(targetWidth + (frameStroke * 2), (int)measurement.Height + (frameStroke * 2)));
                    if (col.AlignRight)
                    {
                        // Moves the right-aligned frame toward the column's right edge. With
                        // colWidth 100 and text width 60, X moves 33, and the frame starts 10
                        // further left, at 23, and is 74 wide, so it ends at 97.
                        CurrentPosition.X += (int)(colWidth - (targetWidth)) - frameStroke;
                        Point newPos = CurrentPosition;
                        newPos.X -= frameStroke + (int)framePen.Width;
                        dest = new Rectangle(newPos, new Size(targetWidth + (frameStroke * 2), (int)measurement.Height + (frameStroke * 2)));
                        g.DrawRectangle(framePen, dest);
                    }
                    else
                    {
                        g.DrawRectangle(framePen, dest);
                        CurrentPosition.X += frameStroke;
                    }

                    // The cursor drops 10 into the frame, and that drop stays until goToNewLine.
                    // The row's advance is therefore counted from this lower Y.
                    CurrentPosition.Y += frameStroke + (int)framePen.Width;
                    Point textPosition = new Point()
                    {
                        X = CurrentPosition.X - frameStroke + 3,
                        Y = CurrentPosition.Y - 2,
                    };
                    destinationRect = new Rectangle(textPosition, new Size()
                    {
                        Width = targetWidth + frameStroke,
                        Height = (int)measurement.Height,
                    });
                }

                // A framed entry stays Near even when AlignRight is set, because its frame and
                // text rectangle have already been moved right.
                var stringFormat = new StringFormat()
                {
                    Alignment = StringAlignment.Near
                };

                if (col.AlignRight && !col.InFrame)
                {
                    stringFormat.Alignment = StringAlignment.Far;
                }

                // X moves to the next column before drawing, but destinationRect was built from
                // the earlier position, so the text still lands in its own column.
                CurrentPosition.X += (int)colWidth;
                g.DrawString(col.Text, col.Font, Instance().BlackBrush, destinationRect, stringFormat);

                // A row ends after every second entry, or at the last entry when the count is odd.
                // rowHeight then resets for the next pair.
                if (colsCount % 2 == 0 || cols.Length == colsCount)
                {
                    var bottomPadding = cols.Length == colsCount ? finalRowBottomPadding : interRowBottomPadding;
                    goToNewLine((int)rowHeight + bottomPadding);
                    totalHeight += (int)rowHeight + bottomPadding;
                    rowHeight = 0;
                }

                colsCount += 1;
            }

            return totalHeight;
        }

        /// <summary>
        /// Draws rows from startIndex onward. Before each row it checks whether 30 more pixels
        /// would reach MaxDocHeight. If so, it moves the cursor to the top, calls the callback with
        /// true and stops. Otherwise it calls the callback with false. It returns the sum of row
        /// heights plus padding, but not the index it stopped at. With MaxDocHeight 1000 and Y at
        /// 975, 975 + 30 reaches the limit, so the loop breaks before drawing that row.
        /// </summary>
        internal static float ItemsTable(Graphics graphics, Table table, int startIndex, Action<bool> hasReachedMaxPageHeight)
        {
            float totalItemsHeight = 0;
            // Three pixels of space above and below each row's cells.
            var rowsPadding = 3;

            for (var rowIndex = startIndex; rowIndex < table.Rows.Count; rowIndex++)
            {
                if (CurrentPosition.Y + 30 >= DocDrawer.MaxDocHeight && DocDrawer.MaxDocHeight != -1)
                {
                    CurrentPosition.Y = 0;
                    CurrentPosition.X = pageLeftOffset;
                    hasReachedMaxPageHeight(true);
                    break;
                }
                else
                {
                    hasReachedMaxPageHeight(false);
                }

                var row = table.Rows[rowIndex];

                int rowHeight = 0;
                // NoClip lets text overflow its cell. A column that is not left-aligned is drawn
                // right-aligned on one line.
                var cellFormat = new StringFormat(StringFormatFlags.NoClip);

                // The top padding is applied before any heading rule, so the double rule sits 3
                // below the previous row.
                goToNewLine(rowsPadding);

                if (row.isHeading)
                {
                    // The heading rules are 1.5 × scale wide, with a pen of their own so the shared
                    // BlackPen keeps its width.
                    using Pen p = new Pen(Color.Black, 1.50f * ScalingFactor);
                    graphics.DrawLine(p, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
                    goToNewLine(3);
                    graphics.DrawLine(p, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
                    goToNewLine(5);
                }

                using Font headerFont = new Font(Instance().BoldFont.FontFamily, 7 * ScalingFactor, FontStyle.Bold);

                // Cells run left to right, each getWidth() wide. X moves along the row and
                // goToNewLine resets it afterwards.
                foreach (var col in row.Cols)
                {
                    double val;
                    double.TryParse(col.Content, out val);

                    Font bodyFont = Instance().NormalFont;
                    cellFormat = col.alignContentLeft ? new StringFormat(StringFormatFlags.NoClip) : new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Far };

                    // Measured with the same font it is drawn in, wrapped at the cell width, plus
                    // 3 padding.
                    float newCellHeight = graphics.MeasureString(col.Content, row.isHeading ? headerFont : bodyFont, (int)col.getWidth()).Height;

                    newCellHeight += rowsPadding;

                    graphics.DrawString(col.Content, row.isHeading ? headerFont : bodyFont, Instance().BlackBrush, new Rectangle(new Point() { X = CurrentPosition.X, Y = CurrentPosition.Y }, new Size((int)col.getWidth(), (int)newCellHeight)), cellFormat);

                    // The tallest cell sets the row height. Cells of 14 and 28 become 17 and 31,
                    // so the row is 31.
                    rowHeight = (newCellHeight) > rowHeight ? (int)(newCellHeight) : rowHeight;
                    CurrentPosition.X += (int)col.getWidth();
                }

                // After the cells, a body row with DrawLine gets a dashed separator. Any other
                // body row pulls the cursor up 5, so rows without a line sit 5 pixels closer
                // together.
                goToNewLine(rowHeight);
                if (!row.isHeading && row.DrawLine)
                {
                    graphics.DrawLine(Instance().DashPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
                }
                else if (!row.isHeading)
                {
                    CurrentPosition.Y -= 5;
                }

                goToNewLine(rowsPadding);
                // The reported height counts only the cells and both paddings. Heading rules and
                // the 5-pixel pull-back are left out, so it can differ from the cursor's actual
                // travel.
                totalItemsHeight += rowHeight + (rowsPadding * 2);

                // The closing double rule starts 2 pixels above the padded row bottom and leaves
                // the cursor 3 below the second line.
                if (row.isHeading)
                {
                    goToNewLine(-2);
                    using Pen p = new Pen(Color.Black, ScalingFactor * 1.50f);
                    graphics.DrawLine(p, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
                    goToNewLine(3);
                    graphics.DrawLine(p, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
                    goToNewLine(3);

                }
            }
            return totalItemsHeight;
        }

        /// <summary>
        /// Draws in a fixed order: item count, warning, summary columns with footnote, tax block
        /// when ShowVSDC is set, note, barcode when it is not, a dashed rule, the app note and a
        /// final dashed rule. isBill chooses a four-entry summary over a two-entry one.
        /// </summary>
        internal static void Footer(Graphics g, Footer footer, bool isBill = false)
        {
            goToNewLine(5);

            // The item count is right-aligned in a 30-high box, and the cursor then moves 25.
            g.DrawString($"Number of Items : {footer.SummaryContent.ItemsCount}", Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, new Size()
            {
                Height = 30,
                Width = Document.Width,
            }), new StringFormat()
            {
                Alignment = StringAlignment.Far,
            });

            goToNewLine(25);

            if (!String.IsNullOrEmpty(footer.WarningMessage))
            {
                DrawWarningMessage(g, footer.WarningMessage);
            }

            // The summary, its total font and the footnote are drawn only when Info is not exactly
            // the empty string.
            if (footer.SummaryContent.Info != String.Empty)
            {
                // Digits in Total pick the font size. "1,234,567,890.00" has 12 digits, so it is
                // drawn at 9 points, scaled. A short total gets 10.
                var totalLen = footer.SummaryContent.Total?.Count(char.IsDigit) ?? 0;

                var fontSize = totalLen > 9 ? 9 : 10;

                using Font totalFont = new Font("Consolas", fontSize * ScalingFactor, Instance().BoldFont.Style);
                // Builds the right-hand text line by line: "Total: " plus SubTotal, the discounts,
                // then the tax breakdown as given.
                var updatedTotalString = "";

                if (footer.SummaryContent.SubTotal != null)
                {
                    updatedTotalString += string.Format("Total: {0}\n", footer.SummaryContent.SubTotal);
                }

                if (!String.IsNullOrWhiteSpace(footer.SummaryContent.Discounts))
                {
                    updatedTotalString += footer.SummaryContent.Discounts + '\n';
                }

                if (footer.SummaryContent.TaxBreakdown != null)
                {
                    updatedTotalString += footer.SummaryContent.TaxBreakdown;
                }

                // An empty TotalPaid shows as "0", followed by a Currency line.
                var updatedTotalPaid = ((footer.SummaryContent.TotalPaid != String.Empty) ? footer.SummaryContent.TotalPaid : "0") + "\nCurrency: " + footer.SummaryContent.Currency;

                // A payment mode line is added only when TotalPaid is neither empty nor "0".
                // TotalPaid "0" gives "0\nCurrency: …" with no mode line.
                if (!string.IsNullOrEmpty(footer.SummaryContent.TotalPaid))
                {
                    if (footer.SummaryContent.TotalPaid != "0")
                    {
                        updatedTotalPaid += "\nP. Mode: " + footer.SummaryContent.PaymentMethods;
                    }
                }

                // Bill layout: info with totals on the right, then the paid details with the
                // framed total on the right. The other layout puts info beside the framed total
                // only. Both use the fiscal padding when ShowVSDC is set.
                if (isBill)
                {
                    DrawSideToSideCols(new TextColumn[] {
                        new TextColumn(Instance().NormalFont, footer.SummaryContent.Info, false, false),
                        new TextColumn(Instance().NormalFont, updatedTotalString, false, true),
                        new TextColumn(Instance().NormalFont, "Paid: " + updatedTotalPaid, false, false),
                        new TextColumn(totalFont, footer.SummaryContent.Total, true, true),
                    }, Document.Width, g, footer.AdditionalData.ShowVSDC ? FiscalSummaryBottomPadding : StandardSummaryBottomPadding);
                }
                else
                {
                    DrawSideToSideCols(new TextColumn[] {
                        new TextColumn(Instance().NormalFont, footer.SummaryContent.Info, false, false),
                        new TextColumn(totalFont, footer.SummaryContent.Total, true, true),
                    }, Document.Width, g, footer.AdditionalData.ShowVSDC ? FiscalSummaryBottomPadding : StandardSummaryBottomPadding);
                }

                // Drawn whenever the summary is, and the helper itself decides whether any
                // footnote text exists.
                DrawWarningFootnote(g, footer.WarningMessage);

            }

            // Takes the version of the assembly whose code called Footer.
            var appVersion = Assembly.GetCallingAssembly().GetName().Version.ToString();
            // A pipe-separated record of code, version, copy count, user, local time to the second
            // and bill ID (0 when missing). It is only encoded as the barcode in the non-fiscal
            // layout.
            var codeStr = $"GARNOTIA-{footer.SummaryContent.Code}|APPVERSION:{appVersion}|" +
                $"CPS:{footer.AdditionalData.CopyCount}|USER:{footer.AdditionalData.PrintedByUser}|" +
                $"LOCALDATETIME:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}|" +
                $"BILLID:{footer?.AdditionalData?.BillID ?? 0}";


            if (footer.AdditionalData.ShowVSDC)
            {
                DrawTaxInformation(g, footer.TaxInfo);
            }

            // The note is centered across the full width, and the cursor moves by its measured
            // height plus 10.
            SizeF noteSizing = g.MeasureString(footer.Note, Instance().MediumFont, Document.Width);
            Rectangle noteDestRect = new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width,
                Height = (int)noteSizing.Height
            });

            g.DrawString(footer.Note, Instance().MediumFont, Instance().BlackBrush, noteDestRect, new StringFormat()
            {
                Alignment = StringAlignment.Center
            });

            goToNewLine(noteDestRect.Height);
            goToNewLine(10);

            // In the fiscal layout the QR code from DrawTaxInformation takes the barcode's place.
            if (!footer.AdditionalData.ShowVSDC)
            {
                DrawBarCode(codeStr, g);
                goToNewLine(20);
            }

            g.DrawLine(Instance().DashPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });

            goToNewLine(10);

            SizeF appNoteSizing = g.MeasureString(footer.AppNote, Instance().MediumFont, Document.Width);
            Rectangle appNoteDestRect = new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width,
                Height = (int)appNoteSizing.Height
            });

            g.DrawString(footer.AppNote, Instance().MediumFont, Instance().BlackBrush, appNoteDestRect, new StringFormat()
            {
                Alignment = StringAlignment.Center
            });

            goToNewLine(appNoteDestRect.Height);
            goToNewLine(10);

            g.DrawLine(Instance().DashPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
        }

        /// <summary>
        /// Asks ReceiptPresentationLabels.CompactWarning for a short form of the warning. A null
        /// result draws nothing. Otherwise the text is centered in NormalFont with an 8-pixel gap
        /// after it.
        /// </summary>
        private static void DrawWarningFootnote(Graphics g, string warningMessage)
        {
            string footnote = ReceiptPresentationLabels.CompactWarning(warningMessage);
            if (footnote == null)
            {
                return;
            }

            SizeF measurement = g.MeasureString(footnote, Instance().NormalFont, Document.Width);
            g.DrawString(footnote, Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width,
                Height = (int)measurement.Height
            }), new StringFormat()
            {
                Alignment = StringAlignment.Center
            });

            goToNewLine((int)measurement.Height);
            goToNewLine(8);
        }

        /// <summary>
        /// Frames the warning between thin full-width rules, with 8-pixel gaps around the centered
        /// text and 15 after the lower rule.
        /// </summary>
        private static void DrawWarningMessage(Graphics g, string warningMessage)
        {
            g.DrawLine(Instance().BlackPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
            goToNewLine(8);

            SizeF warningMeasurement = g.MeasureString(warningMessage, Instance().BiggestFont, Document.Width);
            Rectangle warningDestRect = new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width,
                Height = (int)warningMeasurement.Height
            });

            g.DrawString(warningMessage, Instance().BiggestFont, Instance().BlackBrush, warningDestRect, new StringFormat()
            {
                Alignment = StringAlignment.Center
            });

            goToNewLine(warningDestRect.Height);
            goToNewLine(8);

            g.DrawLine(Instance().BlackPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });
            goToNewLine(15);
        }

        /// <summary>
        /// Encodes the content as Code 128 with a requested size of 160×32 and no margin. The
        /// matrix is copied pixel by pixel into a bitmap, then scaled into a 160×32 box centered on
        /// Document.Width. The cursor moves down 32.
        /// </summary>
        private static void DrawBarCode(string content, Graphics g)
        {
            var zoom = 5;
            var height = 32;
            var width = height * zoom;

            var barcodeWriter = new BarcodeWriterGeneric
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 0,
                },
            };

            var matrix = barcodeWriter.Encode(content);
            using (var barcodeBitmap = new Bitmap(matrix.Width, matrix.Height))
            {
                for (int x = 0; x < matrix.Width; x++)
                    for (int y = 0; y < matrix.Height; y++)
                        barcodeBitmap.SetPixel(x, y, matrix[x, y] ? Color.Black : Color.White);

                // X comes from Document.Width alone. A width of 280 gives 140 - 80 = 60.
                Point startPoint = new Position()
                {
                    Y = CurrentPosition.Y,
                    X = Document.Width / 2 - width / 2,
                };

                Rectangle destRect = new Rectangle(startPoint, new Size()
                {
                    Width = width,
                    Height = height,
                });

                g.DrawImage(barcodeBitmap, destRect);
                goToNewLine(destRect.Height);
            }
        }

        /// <summary>
        /// Builds a QR code at error correction level L, rendered as PNG at 4 pixels per module
        /// with quiet zones, and scales it into an 84×84 box at the given left edge and current Y.
        /// Y is left unchanged: it returns 84 so the caller can move the cursor.
        /// </summary>
        private static int DrawQRCode(string qrCodeDataText, Graphics g, int left)
        {
            using (var qrCodeGenerator = new QRCodeGenerator())
            using (var qrCodeData = qrCodeGenerator.CreateQrCode(qrCodeDataText, QRCodeGenerator.ECCLevel.L))
            using (var qrCode = new PngByteQRCode(qrCodeData))
            using (var qrStream = new MemoryStream(qrCode.GetGraphic(
                QrSourcePixelsPerModule,
                Color.Black,
                Color.White,
                drawQuietZones: true)))
            using (var qrBitmap = new Bitmap(qrStream))
            {
                Point startPoint = new Position()
                {
                    X = left,
                    Y = CurrentPosition.Y,
                };

                Rectangle destRect = new Rectangle(startPoint, new Size()
                {
                    Width = QrBoxSize,
                    Height = QrBoxSize,
                });

                // Nearest-neighbour scaling with no smoothing keeps module edges sharp. The
                // earlier settings are restored in finally, so the caller's Graphics state returns
                // even if DrawImage throws.
                var previousInterpolationMode = g.InterpolationMode;
                var previousSmoothingMode = g.SmoothingMode;
                var previousPixelOffsetMode = g.PixelOffsetMode;

                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                try
                {
                    g.DrawImage(qrBitmap, destRect);
                }
                finally
                {
                    g.InterpolationMode = previousInterpolationMode;
                    g.SmoothingMode = previousSmoothingMode;
                    g.PixelOffsetMode = previousPixelOffsetMode;
                }

                CurrentPosition.X = left;
                return destRect.Height;
            }
        }

        /// <summary>
        /// Loads the embedded logo on every call and draws it 72×62. xPosition is the logo's
        /// center, and without it X is Document.Width/2 - 84. yOffset lowers only the image. The
        /// cursor's Y stays put, and the returned 62 is for the caller to apply.
        /// </summary>
        internal static int DrawComplianceLogo(Graphics g, int? xPosition = null, int yOffset = 0)
        {
            var logoImage = ResourceHelper.LoadEmbeddedImage("Printing.Resources.rra-receipt-logo.png");
            var logoSize = new Size()
            {
                Width = ComplianceLogoWidth,
                Height = ComplianceLogoHeight,
            };

            CurrentPosition.X = xPosition.HasValue
                ? xPosition.Value - logoSize.Width / 2
                : (Document.Width / 2) - QrBoxSize;

            Rectangle destRect = new Rectangle(
                new Point()
                {
                    X = CurrentPosition.X,
                    Y = CurrentPosition.Y + yOffset,
                },
                logoSize);

            g.DrawImage(logoImage, destRect);
            return destRect.Height;
        }

        /// <summary>
        /// Splits the string into groups of 4 joined by dashes, and the last group may be shorter.
        /// "ABCDEFGHIJ" gives (10+3)/4 = 3 groups, "ABCD-EFGH-IJ". An empty string gives an empty
        /// result.
        /// </summary>
        private static string TaxCodeFormatting(string code)
        {
            return string.Join("-", Enumerable.Range(0, (code.Length + 3) / 4)
                .Select(i => code.Substring(i * 4, Math.Min(4, code.Length - i * 4))));
        }

        /// <summary>
        /// Draws the fiscal block: centered title, date and time, ID, receipt number with type,
        /// optional reference number and MRC. Then it draws either a QR code and logo with the
        /// formatted internal data and signature, or the logo alone. A null taxInfo draws nothing.
        /// </summary>
        internal static void DrawTaxInformation(Graphics g, Footer.TaxationInfo? taxInfo)
        {
            if (taxInfo == null)
                return;

            // Both InternalData and Signature must be non-empty for the QR layout.
            var hasSignature = !String.IsNullOrEmpty(taxInfo?.InternalData) && !String.IsNullOrEmpty(taxInfo?.Signature);
            string taxTitle = $"SDC INFORMATION";
            string receiptType = $"{taxInfo?.TransactionTypeCode}{taxInfo?.ReceiptCode}";

            // A copy turns "NS" or "NR" into "CS" or "CR". Training mode then replaces the first
            // letter with T, so a training copy of "NS" becomes "TS".
            if (taxInfo.Value.IsCopy)
            {
                if (receiptType == "NS" || receiptType == "NR")
                {
                    receiptType = receiptType.Replace("N", "C");
                }
            }

            if (taxInfo.Value.InTrainingMode)
            {
                receiptType = "T" + receiptType.Substring(1);
            }

            g.DrawLine(Instance().DashPen, CurrentPosition, new Point() { X = Document.Width + pageLeftOffset, Y = CurrentPosition.Y });

            goToNewLine(8);
            var noteSizing = g.MeasureString(taxTitle, Instance().MediumFont, Document.Width);
            Rectangle noteDestRect = new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width,
                Height = (int)noteSizing.Height
            });

            g.DrawString(taxTitle, Instance().NormalFont, Instance().BlackBrush, noteDestRect, new StringFormat()
            {
                Alignment = StringAlignment.Center
            });

            goToNewLine(noteDestRect.Height);
            goToNewLine(10);

            // Without a Date both values are empty, leaving just "DATE: " and "TIME: ".
            var DateStr = $"DATE: {taxInfo?.Date?.ToString("dd/MM/yyyy")}";
            var timeStr = $"TIME: {taxInfo?.Date?.ToString("HH:mm:ss")}";

            DrawKeyValuePair(DateStr, timeStr, g);

            goToNewLine(2);

            var SDCIDStr = $"SDC ID:";
            DrawKeyValuePair(SDCIDStr, taxInfo?.SDCID, g);

            goToNewLine(2);

            var receiptNo = $"RECEIPT NUMBER:";
            DrawKeyValuePair(receiptNo, $"{taxInfo?.ReceiptNumber} {receiptType}", g);

            goToNewLine(2);

            // The reference line appears only when OriginalReceiptNumber has non-blank text.
            if (!string.IsNullOrWhiteSpace(taxInfo?.OriginalReceiptNumber))
            {
                var origReceiptNo = $"REF. NORMAL RECEIPT#:";
                DrawKeyValuePair(origReceiptNo, taxInfo?.OriginalReceiptNumber, g);

                goToNewLine(2);
            }

            var mrc = $"MRC:";
            DrawKeyValuePair(mrc, taxInfo?.MRC, g);

            goToNewLine(5);

            if (hasSignature)
            {
                // QR payload: date ddMMyyyy, time HHmmss, ID, trimmed receipt number with its
                // type, internal data and signature, joined by '#'.
                var code = $"{taxInfo?.Date?.ToString("ddMMyyyy")}" +
                            $"#{taxInfo?.Date?.ToString("HHmmss")}" +
                            $"#{taxInfo?.SDCID}" +
                            $"#{taxInfo?.ReceiptNumber?.Trim()}{receiptType}" +
                            $"#{taxInfo?.InternalData}" +
                            $"#{taxInfo?.Signature}";

                // Logo, gap and QR code take 72 + 12 + 84 = 168 pixels, centered together. At
                // width 280 the block starts at 56, the logo is centered at 92 so it starts at 56,
                // and the QR code starts at 140. At widths of 168 or less the block starts at 0.
                const int blockWidth = QrBoxSize + QrGap + ComplianceLogoWidth;
                var sideBlockX = Document.Width > blockWidth ? (Document.Width - blockWidth) / 2 : 0;
                var logoHeight = DrawComplianceLogo(g, xPosition: sideBlockX + ComplianceLogoWidth / 2, yOffset: 11);
                var qrCodeHeight = DrawQRCode(code, g, sideBlockX + ComplianceLogoWidth + QrGap);
                // The cursor moves by the taller of the two, so 84 from the QR code rather than 62
                // from the logo.
                CurrentPosition.Y += qrCodeHeight > logoHeight ? qrCodeHeight : logoHeight;
                goToNewLine(10);

                // Label and value lines use fixed 20-high boxes. The cursor moves 12 after each
                // label and 24 after the internal data.
                var fieldNameRectBounds = new Size()
                {
                    Width = Document.Width,
                    Height = 20,
                };

                var formattedInternalData = TaxCodeFormatting(taxInfo?.InternalData);
                var formattedSignature = TaxCodeFormatting(taxInfo?.Signature);

                g.DrawString("INTERNAL DATA", Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, fieldNameRectBounds), new StringFormat()
                {
                    Alignment = StringAlignment.Center
                });
                goToNewLine(12);

                g.DrawString(formattedInternalData, Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, fieldNameRectBounds), new StringFormat()
                {
                    Alignment = StringAlignment.Center
                });
                goToNewLine(24);

                g.DrawString("RECEIPT SIGNATURE", Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, fieldNameRectBounds), new StringFormat()
                {
                    Alignment = StringAlignment.Center
                });
                goToNewLine(12);

                g.DrawString(formattedSignature, Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, fieldNameRectBounds), new StringFormat()
                {
                    Alignment = StringAlignment.Center
                });
                goToNewLine(10);
            }
            else
            {
                // Without a signature only the logo is drawn, centered on Document.Width/2, and
                // the cursor moves its 62-pixel height.
                goToNewLine(DrawComplianceLogo(g, xPosition: Document.Width / 2));
            }

            // The block ends with 10 plus the fiscal padding of 15.
            goToNewLine(10);
            goToNewLine(FiscalSummaryBottomPadding);
        }

        /// <summary>
        /// Key fills the left half and value is right-aligned in the right half. Both are measured
        /// and drawn with NormalFont. The cursor moves by the taller measurement.
        /// </summary>
        internal static void DrawKeyValuePair(string key, string value, Graphics g)
        {
            var stringKeyMeasurement = g.MeasureString(key, Instance().NormalFont, Document.Width / 2);
            var stringValueMeasurement = g.MeasureString(value, Instance().NormalFont, Document.Width / 2);

            g.DrawString($"{key}", Instance().NormalFont, Instance().BlackBrush, new Rectangle(CurrentPosition, new Size()
            {
                Width = Document.Width / 2,
                Height = (int)stringKeyMeasurement.Height
            }));

            g.DrawString(value, Instance().NormalFont, Instance().BlackBrush, new Rectangle(new Point() { X = Document.Width / 2, Y = CurrentPosition.Y }, new Size()
            {
                Width = Document.Width / 2,
                Height = (int)(stringValueMeasurement.Height)
            }), new StringFormat()
            {
                Alignment = StringAlignment.Far
            });

            goToNewLine((int)(stringValueMeasurement.Height > stringKeyMeasurement.Height ? stringValueMeasurement.Height : stringKeyMeasurement.Height));
        }

        /// <summary>
        /// Will increment the CurrentPosition y offset by as many
        /// LineHeights as the first call or, will increment by the 
        /// number provided or else
        /// </summary>
        /// <param name="lineHeight"></param>
        public static void goToNewLine(int lineHeight = -1)
        {
            // The default -1 adds LineHeight and then the -1 itself, so with LineHeight 17 the
            // cursor moves 16. Any other value, negatives included, is added as is. X always goes
            // back to pageLeftOffset.
            if (lineHeight == -1)
            {
                CurrentPosition.Y += Instance().LineHeight;
            }
            CurrentPosition.Y += lineHeight;
            CurrentPosition.X = pageLeftOffset;
        }

        public static int getCurrentYOffset() => CurrentPosition.Y;

        /// <summary>
        /// Only Y is reset here. X keeps its value until ResetXOffset or goToNewLine.
        /// </summary>
        public static void ResetYOffset() => CurrentPosition.Y = 0;
        public static void ResetXOffset() => CurrentPosition.X = pageLeftOffset;

        /// <summary>
        /// A mutable cursor type with implicit conversions to Point and PointF, so it can be passed
        /// straight to GDI+ calls. Each conversion makes a new value.
        /// </summary>
        public struct Position
        {
            public int X { get; set; }
            public int Y { get; set; }
            public static implicit operator Point(Position p) => new Point()
            {
                X = p.X,
                Y = p.Y,
            };
            public static implicit operator PointF(Position p) => new PointF()
            {
                X = p.X,
                Y = p.Y,
            };
        }

    }
}
