/*
 * Two immutable records that carry the results of service-category display and custom service
 * entries, each with a Message that defaults to empty.
 */
namespace MelreVo;

public sealed record ServiceCategoryDisplayResult(
    string Category,
    string DisplayName,
    bool Hidden,
    string Message = "");

public sealed record CustomServiceEntryResult(
    string Id,
    string ParentCategoryId,
    bool IsParent,
    string Name,
    decimal Price,
    bool PromptForCustomName,
    string Message = "",
    string IconKey = "");
