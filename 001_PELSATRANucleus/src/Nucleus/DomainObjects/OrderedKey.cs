/*
 * Pairs a name with a position; instances sort by Order and then Name, but as an equality comparer
 * only Name counts.
 */
using System.Diagnostics.CodeAnalysis;

public class OrderedKey : IComparable<OrderedKey>, IEqualityComparer<OrderedKey>
{
    public OrderedKey(string name, int order)
    {
        Name = name;
        Order = order;
    }

    public string Name { get; set; }

    public int Order { get; set; }

    /// <summary>
    /// Order decides first, so ("b",1) sorts before ("a",2); Name breaks ties only when Orders
    /// match.
    /// </summary>
    public int CompareTo(OrderedKey? other) =>
                Order.CompareTo(other?.Order) == 0
                    ? Name.CompareTo(other?.Name)
                    : Order.CompareTo(other?.Order);

    /// <summary>
    /// Order is ignored, so ("a",1) equals ("a",5); GetHashCode likewise uses Name alone.
    /// </summary>
    public bool Equals(OrderedKey? x, OrderedKey? y) => x.Name.Equals(y.Name);

    public int GetHashCode([DisallowNull] OrderedKey obj) => obj.Name.GetHashCode();
}
