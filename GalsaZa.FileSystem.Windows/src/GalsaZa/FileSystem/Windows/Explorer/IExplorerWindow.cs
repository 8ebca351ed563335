using System.Collections.Generic;

namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Manages Windows Explorer columns and view.
    /// </summary>
    public interface IExplorerWindow : System.IDisposable
    {
        /// <summary>
        /// Physical path to the folder this explorer is showing.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Sets columns visibility and order (zero-based order from the left).
        /// If column with CloudColumnID was not found in explorer, it will be added.
        /// Hides columns that are not included in <paramref name="columns"/> collection.
        /// </summary>
        /// <param name="columns">Allowed properties. Value defines the order in explorer starting from 0 from the left.
        /// Array may contain maximum 32 columns.</param>
        ColumnOperationResult TrySetColumns(IEnumerable<ColumnListItem> columns);

        /// <summary>
        /// Adds new columns without hiding columns that were already visible in the explorer.
        /// If column with CloudColumnID was not found in explorer, it will be added.
        /// </summary>
        /// <param name="columns">Allowed properties. Value defines the order in explorer starting from 0 from the left.
        /// Array may contain maximum 32 columns.</param>
        ColumnOperationResult TryAddColumns(IEnumerable<ColumnListItem> columns);

        /// <summary>
        /// Gets visible columns in Windows Explorer.
        /// </summary>
        /// <param name="columns">Visible properties.</param>
        ColumnOperationResult TryGetColumns(out IReadOnlyCollection<ColumnListItem> columns);

        /// <summary>
        /// Sets folder view mode (Icons, Tiles, Thumbnails, Details etc.).
        /// </summary>
        /// <param name="viewMode">View mode.</param>
        ColumnOperationResult TrySetViewMode(FolderViewMode viewMode);

        /// <summary>
        /// Gets folder view mode (Icons, Tiles, Thumbnails, Details etc.).
        /// </summary>
        /// <param name="viewMode">View mode.</param>
        ColumnOperationResult TryGetViewMode(out FolderViewMode viewMode);

        /// <summary>
        /// Sets sorting order in Windows Explorer.
        /// </summary>
        /// <param name="sortBy">Column to sort by.</param>
        /// <param name="asc">True - Ascending. False - Desending.</param>
        ColumnOperationResult TrySetSort(ColumnListItem sortBy, bool asc);

        /// <summary>
        /// Gets sorting order in Windows Explorer.
        /// </summary>
        /// <param name="sortBy">Column to sort by.</param>
        /// <param name="asc">True - Ascending. False - Desending.</param>
        ColumnOperationResult TryGetSort(ColumnListItem sortBy, out bool asc);

        /// <summary>
        /// Refreshes Windows Explorer.
        /// </summary>
        /// <returns>Refresh result.</returns>
        ColumnOperationResult TryRefresh();
    }
}
