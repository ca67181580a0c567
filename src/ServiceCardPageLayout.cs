/*
 * Immutable record describing how service cards split into columns, rows and pages.
 */
namespace MelreVo;

public sealed record ServiceCardPageLayout(
    int Columns,
    int VisibleRows,
    int PageSize,
    int TotalPages,
    bool RequiresPagination);
