/*
 * Renders a pager: a rows-per-page select, a "Pokazuję X - Y z Z" line, and a nav list of first,
 * previous, numbered, next and last buttons. The component keeps no page state of its own. Clicks
 * are reported through OnPageChange and selections through OnPageSizeChange, so CurrentPage only
 * changes when the parent passes a new value back in. TotalPages drives the range check in
 * OnPageChanged, the disabled state of the edge buttons and the window built by GetPageNumbers.
 * The helper render methods open their own regions, so each can number its frames from zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelvoTor.Components.Shared
{
    public class Pagination<TItem> : ComponentBase
    {
        private const string CssScope = "b-4hqfx4l4fi";

        [Parameter]
        public int TotalItems { get; set; }

        [Parameter]
        public int CurrentPage { get; set; } = 1;

        [Parameter]
        public int PageSize { get; set; } = 50;

        [Parameter]
        public EventCallback<int> OnPageChange { get; set; }

        [Parameter]
        public EventCallback<int> OnPageSizeChange { get; set; }

        /// <summary>
        /// Rounds up and never drops below one, so an empty list still shows one page: 0 items
        /// gives 1, and 101 items at 50 per page gives ceil(2.02) = 3.
        /// </summary>
        private int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalItems / PageSize));

        /// <summary>
        /// First shown item, counted from one: page 3 at 50 per page gives (3 - 1) * 50 + 1 = 101.
        /// With no items it is 0, so the text reads 0 - 0.
        /// </summary>
        private int StartIndex => TotalItems == 0 ? 0 : (CurrentPage - 1) * PageSize + 1;

        /// <summary>
        /// Last shown item, capped by TotalItems for a short final page: page 3 at 50 per page with
        /// 120 items gives min(150, 120) = 120.
        /// </summary>
        private int EndIndex => Math.Min(CurrentPage * PageSize, TotalItems);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pagination-container");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "pagination-header");
            builder.AddAttribute(5, CssScope);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "page-size-selector");
            builder.AddAttribute(8, CssScope);
            builder.AddMarkupContent(9, $"<label class=\"me-2\" {CssScope}>Wierszy na stronę:</label>\r\n            ");

            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "class", "form-select form-select-sm");
            builder.AddAttribute(12, "value", BindConverter.FormatValue(PageSize));
            // The binder parses the chosen option string into an int and stores it in PageSize. It
            // then hands the value to the parent through OnPageSizeChanged. CurrentPage is not
            // changed here.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
            {
                PageSize = value;
                await OnPageSizeChanged();
            }, PageSize));
            // Marks value as the attribute this onchange handler updates, so the renderer treats
            // the select as bound and keeps its DOM value in step with PageSize.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(14, CssScope);
            // Each helper call takes a block of sequence numbers because it opens its own region.
            // The option values are parsed as int by the binder above, so only numeric strings
            // belong here.
            RenderSizeOption(builder, 15, "25");
            builder.AddMarkupContent(19, "\r\n                ");
            RenderSizeOption(builder, 20, "50");
            builder.AddMarkupContent(24, "\r\n                ");
            RenderSizeOption(builder, 25, "100");
            builder.AddMarkupContent(29, "\r\n                ");
            RenderSizeOption(builder, 30, "200");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n        ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "pagination-info");
            builder.AddAttribute(37, CssScope);
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, CssScope);
            builder.AddMarkupContent(40, "\r\n                Pokazuję ");
            RenderStrong(builder, 41, StartIndex);
            builder.AddContent(44, " - ");
            RenderStrong(builder, 45, EndIndex);
            builder.AddContent(48, " z ");
            RenderStrong(builder, 49, TotalItems);
            builder.AddMarkupContent(52, " pozycji\r\n            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n\r\n    \r\n    ");

            builder.OpenElement(54, "nav");
            builder.AddAttribute(55, "aria-label", "Nawigacja stron");
            builder.AddAttribute(56, "class", "pagination-nav");
            builder.AddAttribute(57, CssScope);
            builder.OpenElement(58, "ul");
            builder.AddAttribute(59, "class", "pagination pagination-modern");
            builder.AddAttribute(60, CssScope);

            // First and previous are disabled on page 1, where previous would target page 0.
            // OnPageChanged would reject that target anyway.
            RenderNavItem(builder, 61, "page-link-first", 1, CurrentPage == 1, "Pierwsza strona", "«");
            builder.AddMarkupContent(71, "\r\n            ");
            RenderNavItem(builder, 72, "page-link-prev", CurrentPage - 1, CurrentPage == 1, "Poprzednia strona", "‹");

            // The lambda captures this iteration's pageNum, so each numbered button reports its
            // own page rather than the last one in the loop.
            foreach (var pageNum in GetPageNumbers())
            {
                builder.OpenElement(82, "li");
                // Only the button equal to CurrentPage gets the active class. No button is marked
                // if CurrentPage lies outside the window.
                builder.AddAttribute(83, "class", "page-item " + (pageNum == CurrentPage ? "active" : ""));
                builder.AddAttribute(84, CssScope);
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "page-link");
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPageChanged(pageNum)));
                builder.AddAttribute(88, CssScope);
                builder.AddContent(89, pageNum);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Next and last are disabled on the final page. With a single page, all four edge
            // buttons are disabled at once.
            RenderNavItem(builder, 90, "page-link-next", CurrentPage + 1, CurrentPage == TotalPages, "Następna strona", "›");
            builder.AddMarkupContent(100, "\r\n            ");
            RenderNavItem(builder, 101, "page-link-last", TotalPages, CurrentPage == TotalPages, "Ostatnia strona", "»");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private static void RenderSizeOption(RenderTreeBuilder builder, int sequence, string size)
        {
            // The region gives this helper its own sequence space, so its inner numbers 0 to 3
            // never clash with the caller's numbers.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", size);
            builder.AddAttribute(2, CssScope);
            builder.AddContent(3, size);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderStrong(RenderTreeBuilder builder, int sequence, int value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "strong");
            builder.AddAttribute(1, CssScope);
            builder.AddContent(2, value);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void RenderNavItem(RenderTreeBuilder builder, int sequence, string linkClass, int targetPage, bool disabled, string title, string symbol)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", "page-item " + (disabled ? "disabled" : ""));
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "page-link " + linkClass);
            // The disabled attribute stops clicks in the browser, and OnPageChanged still checks
            // targetPage against the page range.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPageChanged(targetPage)));
            builder.AddAttribute(6, "disabled", disabled);
            builder.AddAttribute(7, "title", title);
            builder.AddAttribute(8, CssScope);
            builder.AddMarkupContent(9, $"\r\n                    {symbol}\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Forwards a page only if it lies in 1..TotalPages and differs from CurrentPage, so clicks
        /// on the active page or past either end raise no event. CurrentPage itself is never set
        /// here.
        /// </summary>
        private async Task OnPageChanged(int page)
        {
            if (page >= 1 && page <= TotalPages && page != CurrentPage)
            {
                await OnPageChange.InvokeAsync(page);
            }
        }

        private async Task OnPageSizeChanged()
        {
            await OnPageSizeChange.InvokeAsync(PageSize);
        }

        /// <summary>
        /// Builds up to five consecutive page numbers, centred on CurrentPage where possible and
        /// shifted near either end so the window stays full.
        /// </summary>
        private List<int> GetPageNumbers()
        {
            var pages = new List<int>();
            const int maxVisiblePages = 5;
            
            if (TotalPages <= maxVisiblePages)
            {
                pages = Enumerable.Range(1, TotalPages).ToList();
            }
            else
            {
                // Starts two pages either side of CurrentPage, clamped to 1..TotalPages: with 10
                // pages and CurrentPage 6 this gives 4..8.
                var startPage = Math.Max(1, CurrentPage - 2);
                var endPage = Math.Min(TotalPages, CurrentPage + 2);
                
                // Near the start the window is padded forward: CurrentPage 2 gives start 1 and end
                // 4, then end becomes 5, so the result is 1..5.
                if (CurrentPage <= 3)
                {
                    endPage = maxVisiblePages;
                }
                else if (CurrentPage >= TotalPages - 2)
                {
                    // Near the end the window is padded backward: CurrentPage 9 of 10 gives 7..10,
                    // then start becomes 10 - 5 + 1 = 6, so the result is 6..10.
                    startPage = TotalPages - maxVisiblePages + 1;
                }
                
                // For CurrentPage within 1..TotalPages, each branch above yields exactly five
                // pages here.
                pages = Enumerable.Range(startPage, endPage - startPage + 1).ToList();
            }
            
            return pages;
        }
    }
}
