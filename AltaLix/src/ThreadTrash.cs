/*
 * Records a deleted item with a 30-day retention window and computes its remaining days, which
 * JSON serialization skips.
 */
namespace AltaLix;

public sealed record DeletedItem(string Id, string Name, string Title, DateTime DeletedAt, long BoardSeen)
{
    public const int KeepDays = 30;

    /// <summary>
    /// Elapsed days are floored, so 2.9 days gone leaves 28; after 30 days the count stays at 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int DaysLeft => Math.Max(0, KeepDays - (int)Math.Floor((DateTime.UtcNow - DeletedAt).TotalDays));
}

[System.Text.Json.Serialization.JsonSerializable(typeof(List<DeletedItem>))]
internal sealed partial class DeletedItemsJson : System.Text.Json.Serialization.JsonSerializerContext { }
