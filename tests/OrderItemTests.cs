/*
 * Tests that an order item becomes complete only once its scan count reaches its quantity, and
 * that scanning raises a change notice for completion.
 */
using System.Collections.Generic;
using RenmeRex;
using Xunit;

public class OrderItemTests
{
    [Fact]
    public void ItemIsCompleteOnceScannedAsOftenAsItsQuantity()
    {
        var item = new OrderItem { ProductCode = "A1", Qty = 2 };
        var changed = new List<string>();
        item.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        item.Scanned += 1;
        Assert.False(item.IsComplete);
        // The completion notice is expected even though the value is still false after one of two
        // scans.
        Assert.Contains(nameof(OrderItem.IsComplete), changed);

        item.Scanned += 1;
        Assert.True(item.IsComplete);
    }
}
