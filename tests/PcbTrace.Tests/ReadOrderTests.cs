using System.ComponentModel;

namespace PcbTrace.Tests;

public class ReadOrderTests
{
    sealed record Row(string Name, int Pins);

    static List<string> Sorted(IEnumerable<Row> rows, string member, ListSortDirection direction)
    {
        var list = rows.ToList();
        var order = new ReadOrder(member, direction);
        list.Sort(order.Compare);
        return list.Select(r => r.Name).ToList();
    }

    [Fact]
    public void Names_TheNaturalWay_EmptyLastBothWays()
    {
        Row[] rows = [new("R10", 0), new("", 0), new("r2", 0), new("R2A", 0), new("C1", 0)];

        // "r2" sorts before "R10" by number, ignoring case. The empty name is last in both
        // directions.
        Assert.Equal(["C1", "r2", "R2A", "R10", ""], Sorted(rows, "Name", ListSortDirection.Ascending));
        Assert.Equal(["R10", "R2A", "r2", "C1", ""], Sorted(rows, "Name", ListSortDirection.Descending));
    }

    [Fact]
    public void Numbers_ByValue()
    {
        Row[] rows = [new("a", 10), new("b", 9), new("c", 100)];

        // Compared as text, "100" would come before "9".
        Assert.Equal(["b", "a", "c"], Sorted(rows, "Pins", ListSortDirection.Ascending));
        Assert.Equal(["c", "a", "b"], Sorted(rows, "Pins", ListSortDirection.Descending));
    }
}
