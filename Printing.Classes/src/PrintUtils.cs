/*
 * Prints kitchen order tickets and customer bills, each building its output inside Task.Run so the
 * work runs on the thread pool and any exception shows up in the returned Task rather than at the
 * call. PrintOrder lays out an item table, a header and a footer, wraps them in a Document and
 * hands the result to PrintDispatcher. PrintBill first resolves a receipt template. The thermal
 * fiscal V1 template and any A4-class template go to dedicated writers, either as a PDF file or
 * direct to a printer, and stop there. Every other bill takes the legacy thermal layout. That
 * layout mutates the caller's BillPrint in place when the bill is refunded, and it adds a tax
 * section and a tax column only when matching tax metadata is found.
 */
using Newtonsoft.Json;
using GARNOTIA.DocumentRendering;
using GARNOTIA.DocumentRendering.Contracts;
using ObbeRo.Core.Models;
using Printing.Classes.Print;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using static Printing.Classes.Print.Header;

namespace Printing.Classes {
    public class PrintUtils {

        /// <summary>Receipt templates from the document-rendering module.</summary>
        private static readonly ReceiptTemplateRegistry ReceiptTemplates = new ReceiptTemplateRegistry();

        /// <summary>
        /// The returned task completes after the document is handed to PrintDispatcher; awaiting it
        /// is the only way to observe a failure.
        /// </summary>
        public static Task PrintOrder(OrderPrint orderPrint) {

            return Task.Run(() => {

                var img = Print.AppLogo.getLogo();

                List<Table.Row> rows = new List<Table.Row>();
                // The column widths are fractions of the row and sum to 1.0 (0.5 + 0.2 + 0.1 +
                // 0.2), so the note row below can span the full width by adding them.
                var col = new {
                    item = 0.5f,
                    price = 0.2f,
                    qty = 0.1f,
                    total = 0.2f
                };

                // The first row uses the column titles and is the only one built with true as its
                // second argument; item rows pass false.
                rows.Add(
                    new Table.Row(
                        new List<Table.Row.Col>() {
                            new Table.Row.Col("ITEM", col.item, true) ,
                            new Table.Row.Col("U.P", col.price, false) ,
                            new Table.Row.Col("QTY", col.qty, false) ,
                            new Table.Row.Col("L.TOTAL", col.total, true)
                        },
                        true
                    )
                );

                // Each item adds one row, plus a second row when it carries a note.
                foreach (var oi in orderPrint.OrderItems) {
                    var tr = new Table.Row(
                        new List<Table.Row.Col>() {
                            new Table.Row.Col(oi.Name, col.item, true) ,
                            new Table.Row.Col(oi.Price.ToString("#,##0"), col.price, false) ,
                            new Table.Row.Col(oi.Quantity.ToString(), col.qty, false) ,
                            new Table.Row.Col(oi.LineTotal.ToString("#,##0"), col.total, false)
                        },
                        false
                    );
                    rows.Add(tr);

                    // A null or empty note adds no row, but a note of only spaces still produces
                    // one.
                    if (oi.Note != null && oi.Note != string.Empty) {
                        // DrawLine is turned off only on items that are followed by a note row.
                        tr.DrawLine = false;
                        // The note row is a single column whose width is the sum of all four
                        // widths (1.0); for example, a note "no ice" prints as "--> [no ice]".
                        rows.Add(
                            new Table.Row(
                                new List<Table.Row.Col>() {
                                    new Table.Row.Col(
                                        "--> [" + oi.Note + "]",
                                        col.item + col.price + col.qty + col.total ,
                                        true)
                                },
                                false)
                            );
                    }

                }

                var table = new Table(rows);

                // The Document is always built for one copy; orderPrint.PrintedCopies only reaches
                // the footer's CopyCount.
                short copyCount = 1;
                var now = DateTime.Now;
                var print_timestamp = now.ToString("yyyyMMddHHmmss");
                // The code is "0", then the 14-digit local print time, then "-", then the ID
                // padded with zeros to 8 digits (ID 42 gives "-00000042"). PadLeft never
                // truncates, so longer IDs keep all their digits. Bills use the prefix "1"
                // instead.
                var order_id_code = $"0{print_timestamp}-{orderPrint.ID.ToString().PadLeft(8, '0')}";

                Header header = new Header(
                                    orderPrint.Company.Name,
                                    img,
                                    $"{orderPrint.Company.Address}\n{orderPrint.Company.Email}",
                                    new Heading {
                                        LeftCol = $"KOT # {orderPrint.ID}\n{orderPrint.TableName}",
                                        RightCol = $"B.D : {orderPrint.Date}\n----------------\n P.D {orderPrint.PrintDate}"
                                    },
                                    "");


                // Order tickets show no subtotal and a fixed "T. : N/A" total; only the item count
                // comes from the data.
                Footer.Summary summary = new Footer.Summary {
                    Info = $"Outlet : {orderPrint.StoreName}\nWaiter : {orderPrint.WaiterName}",
                    SubTotal = "",
                    Code = order_id_code,
                    Total = $"T. : N/A",
                    ItemsCount = orderPrint.OrderItems.Count
                };

                // Passing null for taxation info and setting ShowVSDC to false leaves no fiscal
                // data on order tickets.
                Footer footer = new Footer(summary, orderPrint.Note, orderPrint.ReceiptFooterText, null, "",
                    new Footer.AdditionalInfo {
                        BillID = orderPrint.ID,
                        CopyCount = orderPrint.PrintedCopies,
                        PrintedByUser = orderPrint.PrintedByUser,
                        ShowVSDC = false,
                    });

                var doc = new Document(header, table, footer, orderPrint.PrinterName, copyCount);

                // The same printer name is given both to the Document and to the dispatcher.
                PrintDispatcher.Print(doc.GetPrintDoc(), orderPrint.PrinterName);

            });
        }

        public static Task PrintBill(BillPrint billPrint) {

            return Task.Run(() => {

                // A bill whose ID is zero or negative prints nothing, and the task still completes
                // successfully.
                if (billPrint.ID < 1) return;

                // ── Template path (thermal fiscal or A4) ──────────
                // The template registry maps template-id → IReceiptTemplate. We check the
                // resolved template's id, version and class to decide which path to take.
                {
                    var resolvedRef = ResolveTemplate(billPrint);
                    var resolvedTemplate = ReceiptTemplates.Resolve(resolvedRef);

                    // The template must match ThermalFiscalV1 on Id, ignoring case, and on exact
                    // Version. The same Id with another version falls through to the A4 check and
                    // then to the legacy layout.
                    if (string.Equals(resolvedTemplate.Id, ReceiptTemplateReference.ThermalFiscalV1.Id, StringComparison.OrdinalIgnoreCase) &&
                        resolvedTemplate.Version == ReceiptTemplateReference.ThermalFiscalV1.Version) {
                        // DestinationIsAFile decides between writing a PDF and printing directly.
                        // Both branches receive the unmodified billPrint, because the refund
                        // negation below only happens on the legacy path.
                        if (DestinationIsAFile(billPrint.PrinterName)) {
                            ThermalFiscalReceiptPdfWriter.Save(billPrint);
                        } else {
                            ThermalFiscalReceiptPrinter.Print(billPrint);
                        }
                        return;
                    }

                    // Templates are chosen here by class alone, so an A4 template with any id or
                    // version takes this path.
                    if (resolvedTemplate.TemplateClass == ReceiptTemplateClass.A4) {
                        if (DestinationIsAFile(billPrint.PrinterName)) {
                            A4ReceiptPdfWriter.Save(billPrint);
                        } else {
                            A4ReceiptDirectPrinter.Print(billPrint);
                        }
                        return;
                    }
                }
                // ── Legacy thermal path ─────────────────────────────────

                var img = Print.AppLogo.getLogo();

                // These three stay null unless a tax metadata entry is selected below. A null
                // taxInfo also removes the Tx column and the footer's taxation block.
                Footer.TaxationInfo? taxInfo = null;

                string? taxation_to_print = null;

                BillTaxMeta? bill_tax_meta = null;

                // Refund amounts are negated in place on the caller's object, so a second call
                // with the same refunded object would flip them back to positive.
                if (billPrint.IsRefunded) {

                    billPrint.AmoundPaid = billPrint.AmoundPaid * -1;
                    billPrint.Total = billPrint.Total * -1;
                    billPrint.TotalDiscount = billPrint.TotalDiscount * -1;
                    billPrint.Taxes = billPrint.Taxes * -1;
                    billPrint.SubTotal = billPrint.SubTotal * -1;

                    // Quantity is left positive, so price times quantity still matches the negated
                    // line total; for example, a price of 500 and a quantity of 2 print as -500, 2
                    // and -1,000.
                    foreach (var bi in billPrint.BillItems) {
                        bi.Price = bi.Price * -1;
                        bi.LineTotal = bi.LineTotal * -1;
                        bi.TaxableAmount = bi.TaxableAmount * -1;
                    }

                }

                if (billPrint.MetaData.Count > 0) {

                    // Only entries with MetaKey 1 are considered, and each one is deserialized
                    // here. Malformed JSON makes JsonConvert throw, which faults the task.
                    var tax_data = billPrint.MetaData.Where(p => p.MetaKey == 1)
                        .Select(p => new { Data = p, Receipt = JsonConvert.DeserializeObject<BillTaxMeta>(p.MetaValue) })
                    .ToList();

                    // A normal bill uses the last key-1 entry. A refund uses the last entry whose
                    // ReceiptTypeCode is "R", and if none exists it gets no tax section.
                    var receipt_item = (!billPrint.IsRefunded) ? tax_data.LastOrDefault() : tax_data.LastOrDefault(p => p.Receipt?.ReceiptTypeCode == "R");
                    var receipt = receipt_item?.Data;

                    if (receipt != null) {

                        // Deserializing again gives an object separate from those in tax_data, and
                        // the refund negation below acts only on this copy.
                        bill_tax_meta = JsonConvert.DeserializeObject<BillTaxMeta>(receipt.MetaValue);

                        if (billPrint.IsRefunded) {
                            bill_tax_meta.TotalTaxA *= -1;
                            bill_tax_meta.TotalTaxB *= -1;
                            bill_tax_meta.TotalTaxC *= -1;
                            bill_tax_meta.TotalTaxD *= -1;
                        }

                        // ParseExact requires the publish date as exactly yyyyMMddHHmmss, and any
                        // other text throws FormatException. ReceiptNumber is printed as
                        // "number/total", so 15 and 230 give "15/230".
                        taxInfo = new Footer.TaxationInfo {
                            Date = DateTime.ParseExact(bill_tax_meta.VsdcReceiptPublishDate, "yyyyMMddHHmmss", null),
                            InternalData = bill_tax_meta.InternalData,
                            MRC = bill_tax_meta.MrcNumber,
                            ReceiptCode = bill_tax_meta.ReceiptTypeCode,
                            TransactionTypeCode = bill_tax_meta.TransactionTypeCode,
                            ReceiptNumber = $"{bill_tax_meta.ReceiptNumber}/{bill_tax_meta.TotalReceiptNumber}",
                            OriginalReceiptNumber = billPrint.OriginalReceiptNumber,
                            SdcReceiptNumber = bill_tax_meta.ReceiptNumber.ToString(),
                            SDCID = bill_tax_meta.SdcId,
                            Signature = bill_tax_meta.ReceiptSignature,
                            IsCopy = billPrint.IsCopy,
                            InTrainingMode = billPrint.InTrainingMode
                        };

                        // The total of all four tax buckets, printed as Total Taxes.
                        var totalTaxes = bill_tax_meta.TotalTaxA + bill_tax_meta.TotalTaxB + bill_tax_meta.TotalTaxC + bill_tax_meta.TotalTaxD;
                        // Tax codes are compared in lower case, so "A" and "a" match alike. The A,
                        // C and D lines print sums of the items' taxable amounts, while the B line
                        // prints the tax amount taken from the metadata.
                        var taxAexItems = billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "a").ToList();
                        var taxAexSum = billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "a").Sum(p => p.TaxableAmount);
                        var taxBSum = billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "b").Sum(p => p.TaxableAmount);
                        var taxB = bill_tax_meta.TotalTaxB;
                        var taxCSum = billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "c").Sum(p => p.TaxableAmount);
                        var taxDSum = billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "d").Sum(p => p.TaxableAmount);

                        // Each code line appears only if at least one item has that code, and the
                        // Total Taxes line is always added. The format "#,###0.##" renders 1234.5
                        // as "1,234.5". With only B items the text is "\nTax B-18%: …\nTotal
                        // Taxes: …\n\n".
                        taxation_to_print = "\n";
                        taxation_to_print += taxAexItems.Count == 0 ? "" : $"Total A-EX: {taxAexSum.ToString("#,###0.##")}\n";
                        taxation_to_print += billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "b").Count() == 0 ? "" : $"Tax B-18%: {taxB.ToString("#,###0.##")}\n";
                        taxation_to_print += billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "c").Count() == 0 ? "" : $"Total C: {taxCSum.ToString("#,###0.##")}\n";
                        taxation_to_print += billPrint.BillItems.Where(p => p.TaxTypeCode.ToLower() == "d").Count() == 0 ? "" : $"Total D: {taxDSum.ToString("#,###0.##")}\n";
                        taxation_to_print += $"Total Taxes: {totalTaxes.ToString("#,###0.##")}\n\n";

                    }

                }

                List<Table.Row> rows = new List<Table.Row>();
                var showTaxCol = taxInfo != null;
                // Both layouts sum to 1.0: with the tax column, 0.32 + 0.24 + 0.12 + 0.24 + 0.08;
                // without it, the item column widens to 0.40 to absorb the missing 0.08.
                var col = new {
                    item = showTaxCol ? 0.32f : 0.40f,
                    price = 0.24f,
                    qty = 0.12f,
                    total = 0.24f,
                    taxTypeCode = 0.08f
                };

                var header_cols = new List<Table.Row.Col>() {
                    new Table.Row.Col("ITEM", col.item, true) ,
                    new Table.Row.Col("U.P", col.price, false) ,
                    new Table.Row.Col("QTY", col.qty, false) ,
                    new Table.Row.Col("L.TOTAL", col.total, true)
                };

                // The header and every item row add the Tx column under the same condition, so all
                // rows keep the same column count.
                if (showTaxCol) {
                    header_cols.Add(new Table.Row.Col("Tx", col.taxTypeCode, true));
                }

                rows.Add(
                    new Table.Row(
                        header_cols,
                        true
                    )
                );

                int count = 0;

                foreach (var bi in billPrint.BillItems) {
                    count++;
                    var cols = new List<Table.Row.Col>() {
                            new Table.Row.Col(bi.Name, col.item, true) ,
                            new Table.Row.Col(bi.Price.ToString("#,##0"), col.price, false) ,
                            new Table.Row.Col(bi.Quantity.ToString(),col.qty, false) ,
                            new Table.Row.Col(bi.LineTotal.ToString("#,##0"), col.total, false)
                        };

                    if (showTaxCol) {
                        cols.Add(new Table.Row.Col(bi.TaxTypeCode.ToString(), col.taxTypeCode, true));
                    }

                    var tr = new Table.Row(cols, false);

                    rows.Add(tr);

                }

                var table = new Table(rows);

                short copyCount = 1;

                // The two checks below cover every case, so the "0" default is always replaced,
                // either by the formatted total or by "COMP." for complementary bills.
                string total = "0";

                if (!billPrint.IsComplementary) {
                    total = billPrint.Total.ToString("#,##0");
                }

                if (billPrint.IsComplementary) {
                    total = "COMP.";
                }

                var now = DateTime.Now;
                var print_timestamp = now.ToString("yyyyMMddHHmmss");
                // The bill code has the same shape as the order code but starts with "1", for
                // example "1" + timestamp + "-00000042".
                var order_id_code = $"1{print_timestamp}-{billPrint.ID.ToString().PadLeft(8, '0')}";

                var issuer_detail_lines = ReceiptPresentationLabels.IssuerDetailLines(
                    billPrint.Company.Address,
                    billPrint.Company.TIN,
                    billPrint.Company.Phone);

                Header header = new Header(
                                    billPrint.Company.Name,
                                    img,
                                    issuer_detail_lines,
                                    new Heading {
                                        LeftCol = ReceiptPresentationLabels.HeaderLeftColumn(billPrint.ID.ToString(), billPrint.CustomerName, billPrint.CustomerPhone, billPrint.CustomerTIN, billPrint.PurchaseCode),
                                        RightCol = $"B.D: {billPrint.Date}\n----------------\n P.D: {billPrint.PrintDate}"
                                    },
                                    billPrint.HeadingText,
                                    billPrint.SubHeadingText);

		// Known classifications get short labels and any other value uses its enum name. Labels
		// are joined by "|", so DigitalWallet then CreditSale gives "Wallet|Credit", and a null
		// list leaves the string empty.
		var payMethodsStr = "";
		    if (billPrint.PaymentMethodClasses != null) {
		    foreach (var pm in billPrint.PaymentMethodClasses) {
		        switch (pm) {
		            case PaymentMethodClassification.DigitalWallet: payMethodsStr += "Wallet"; break;
		            case PaymentMethodClassification.CreditSale:    payMethodsStr += "Credit";  break;
		            case PaymentMethodClassification.MobilePayment: payMethodsStr += "Momo";    break;
		            case PaymentMethodClassification.BankTransfer:  payMethodsStr += "Bank";    break;
		            default:                                        payMethodsStr += pm.ToString(); break;
		        }
		        payMethodsStr += "|";
		    }
		    // Every label is followed by "|", and trimming removes only the trailing one.
		    payMethodsStr = payMethodsStr.TrimEnd('|');
		}

		// The receipt number line appears only when tax metadata was found, and a null cashier
		// name prints as "N/A".
		var caissierStr = "";
		if (bill_tax_meta != null) {
		    caissierStr += $"Receipt #: {bill_tax_meta.InvoiceNumber}\n";
		}
		caissierStr += $"Cashier : {billPrint.CashierName ?? "N/A"}\n";
		caissierStr += $"Served By : {billPrint.WaiterName}\n";
		caissierStr += $"WS: {AppSettings.workStation}";

		// SubTotal is null when Taxes is exactly zero; otherwise it is rounded to 2 decimals and
		// formatted with thousands separators, for example 1234.5 becomes "1,234.50".
		Footer.Summary summary = new Footer.Summary {
		    Info = caissierStr,

                    SubTotal = billPrint.Taxes == 0 ? null : Math.Round(billPrint.SubTotal, 2).ToString("N2"),
                    TaxBreakdown = taxation_to_print,
                    Discounts = ReceiptPresentationLabels.DiscountBreakdownLine((decimal)billPrint.TotalDiscount, (decimal)billPrint.DiscountRate),
                    TotalPaid = billPrint.AmoundPaid.ToString("#,##0"),
                    Total = total,
                    Currency = billPrint.CurrencyCode,
                    Code = order_id_code,
                    ItemsCount = billPrint.BillItems.Count,
		    PaymentMethods = payMethodsStr,
		};

		Footer footer = new Footer(summary, billPrint.Note, billPrint.ReceiptFooterText, taxInfo, billPrint.WarningMessage,
                    new Footer.AdditionalInfo {
                        BillID = billPrint.ID,
                        CopyCount = billPrint.CopyCount,
                        PrintedByUser = billPrint.PrintedByUser,
                        ShowVSDC = billPrint.ShowVSDC,
                    });

                // As with orders, the Document always prints one copy, and billPrint.CopyCount
                // reaches only the footer.
                var doc = new Document(header, table, footer, billPrint.PrinterName, copyCount, true, null);

                PrintDispatcher.Print(doc.GetPrintDoc(), billPrint.PrinterName);

            });
        }

        /// <summary>True when full-page output goes to a file and the destination is a virtual writer.</summary>
        private static bool DestinationIsAFile(string printerName) {
            // This returns false whenever the full-page-to-PDF preference is off, whatever the
            // printer.
            if (!PrintPreferences.FullPageToPdfFile)
                return false;

            var p = printerName;
            // A blank printer name is replaced by the system default printer's name. If
            // PrinterSettings throws while reading it, the destination counts as not a file.
            if (string.IsNullOrWhiteSpace(p)) {
                try {
                    p = new PrinterSettings().PrinterName;
                } catch {
                    return false;
                }
            }

            return Printing.Classes.Print.Network.WindowsPrinterPorts.IsVirtualWriter(p, preferVirtualWriterHostView: false);
        }

        /// <summary>
        /// An explicit template id wins, and a missing version defaults to 1. A blank or
        /// whitespace-only id falls back to ThermalV1.
        /// </summary>
        private static ReceiptTemplateReference ResolveTemplate(BillPrint billPrint) {
            if (!string.IsNullOrWhiteSpace(billPrint.ReceiptTemplateId)) {
                return new ReceiptTemplateReference {
                    Id = billPrint.ReceiptTemplateId,
                    Version = billPrint.ReceiptTemplateVersion ?? 1
                };
            }

            return ReceiptTemplateReference.ThermalV1;
        }
    }

}
