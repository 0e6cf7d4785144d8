/*
 * Holds the sort state of one table. Sort flips the direction when the same column is chosen
 * again, or switches to a new column in ascending order. ApplySort orders items by that state, and
 * the icon and CSS-class getters show it per column.
 */
namespace PelvoTor.Helpers
{
    public class SortHelper<T>
    {
        public string? SortColumn { get; private set; }
        public bool SortAscending { get; private set; } = true;

        public void Sort(string columnName)
        {
            if (SortColumn == columnName)
            {
                // Przełącz kierunek sortowania
                SortAscending = !SortAscending;
            }
            else
            {
                // Nowa kolumna - domyślnie rosnąco
                SortColumn = columnName;
                SortAscending = true;
            }
        }

        public IEnumerable<T> ApplySort(IEnumerable<T> items, Func<T, object> getProperty)
        {
            // Until Sort has been called, items come back in their original order.
            if (string.IsNullOrEmpty(SortColumn))
                return items;

            // Keys are compared as object, so every value a column yields must be comparable with
            // the others.
            return SortAscending
                ? items.OrderBy(getProperty)
                : items.OrderByDescending(getProperty);
        }

        public string GetSortIcon(string columnName)
        {
            if (SortColumn != columnName) return "↕\uFE0F";
            return SortAscending ? "↑" : "↓";
        }

        public string GetSortClass(string columnName)
        {
            if (SortColumn != columnName) return "sortable";
            return SortAscending ? "sortable sorted-asc" : "sortable sorted-desc";
        }
    }
}
