namespace ObbeRo.Core.Models;

/// <summary>A kitchen order as POS sends it to be printed.</summary>
public class OrderPrint
{
    public int ID { get; set; }
    public string? PrinterName { get; set; }
    public string? Date { get; set; }
    public string? PrintDate { get; set; }
    public int CopyCount { get; set; }
    public int PrintedCopies { get; set; }
    public Company? Company { get; set; }
    public string? TableName { get; set; }
    public string? StoreName { get; set; }
    public string? WaiterName { get; set; }
    public string? PrintedByUser { get; set; }
    public string? Note { get; set; }
    public string? ReceiptFooterText { get; set; }
    public List<OrderItem> OrderItems { get; set; } = new();
}

public class OrderItem
{
    public string? Name { get; set; }
    public string? Note { get; set; }

    /// <summary>Set only by the newer POS, with side dishes and the waiter's note beside it.</summary>
    public string? KitchenName { get; set; }
    public List<string>? SideDishes { get; set; }
    public string? WaiterNote { get; set; }
    public double Price { get; set; }
    public double Quantity { get; set; }
    public double LineTotal { get; set; }
}
