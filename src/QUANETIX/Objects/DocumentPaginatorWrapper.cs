/*
 * Wraps another WPF paginator so that each printed page gets a header and a footer. The header
 * holds the report title and an optional serial number; the footer holds the creation date and
 * time and a page number. GetPage asks the inner paginator for a page and layers header, original
 * content and footer into one container visual. It wraps that visual in a DocumentPageWrapper and
 * caches it by page index. Page count, size and source pass straight through to the inner
 * paginator, whose events are re-raised as this wrapper's own. PageDimensions supplies the
 * rectangles the header and footer are drawn into, and a margin that reserves room for them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Documents;

namespace QUANETIX.Objects
{
    class DocumentPaginatorWrapper : DocumentPaginator
    {
        /// <summary>
        /// Rectangles used to place the header and footer; never changed after construction.
        /// </summary>
        private PageDimensions dimensions;
        private DocumentPaginator paginator;
        private DateTime createTime;
        private string serialNumber;
        /// <summary>
        /// Built pages keyed by zero-based index; an entry is replaced when its visual is null, and
        /// entries are never removed.
        /// </summary>
        private IDictionary<Int32, DocumentPage> _PageCache = new Dictionary<Int32, DocumentPage>();

        public DocumentPaginatorWrapper(DocumentPaginator paginator, PageDimensions dimensions, DateTime createTime, string serialNumber)
        {
            this.dimensions = dimensions;
            this.paginator = paginator;
            // PageSize's setter writes to the inner paginator, so this stores the inner
            // paginator's own size back into it as a new Size.
            this.PageSize = paginator.PageSize;
            this.createTime = createTime;
            this.serialNumber = serialNumber;

            // Relays the inner paginator's async completion and page-change events so listeners on
            // the wrapper receive them.
            paginator.ComputePageCountCompleted += new AsyncCompletedEventHandler((object s, AsyncCompletedEventArgs ev) => { this.OnComputePageCountCompleted(ev); });
            paginator.GetPageCompleted += new GetPageCompletedEventHandler((object s, GetPageCompletedEventArgs ev) => { this.OnGetPageCompleted(ev); });
            paginator.PagesChanged += new PagesChangedEventHandler((object s, PagesChangedEventArgs ev) => { this.OnPagesChanged(ev); });
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            DocumentPage cachedPage;

            // A cached page is reused only if it still has a visual; otherwise a new one is built
            // and overwrites the entry.
            if (_PageCache.TryGetValue(pageNumber, out cachedPage))
            {
                if (cachedPage?.Visual != null)
                {
                    return cachedPage;
                }
            }

            var originalPage = paginator.GetPage(pageNumber);

            var pageVisual = new System.Windows.Media.ContainerVisual();

            System.Windows.Media.DrawingVisual header = drawHeader(new System.Windows.Media.DrawingVisual(), App.ResString("SPRM9Report"));
            // The page index is zero-based, so index 0 is labelled "Page 1".
            System.Windows.Media.DrawingVisual footer = drawFooter(new System.Windows.Media.DrawingVisual(), App.ResString("Page") + " " + (pageNumber + 1));
            // Children draw in the order they are added, so the original content draws over the
            // header and the footer draws last.
            pageVisual.Children.Add(header);
            pageVisual.Children.Add(originalPage.Visual);
            pageVisual.Children.Add(footer);

            // The bleed box spans the whole page from (0,0), while the content box is copied from
            // the inner page; keeping the original page means disposing the wrapper also disposes
            // it.
            cachedPage = new DocumentPageWrapper(originalPage, pageVisual, this.PageSize, new System.Windows.Rect(this.PageSize), new System.Windows.Rect(originalPage.ContentBox.X, originalPage.ContentBox.Y, originalPage.ContentBox.Width, originalPage.ContentBox.Height));

            _PageCache[pageNumber] = cachedPage;

            return cachedPage;
        }

        private System.Windows.Media.DrawingVisual drawHeader(System.Windows.Media.DrawingVisual header, string text)
        {
            using (var dc = header.RenderOpen())
            {
                System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1);

                var ft = makeText(text);
                // The title is left-aligned at the header's top-left corner.
                dc.DrawText(ft, new System.Windows.Point(dimensions.HeaderContent.Left, dimensions.HeaderContent.Top));

                if (!string.IsNullOrEmpty(serialNumber))
                {
                    var ft2 = makeText(serialNumber);
                    // The serial number is right-aligned by subtracting its measured width from
                    // the header's right edge; it is left out when null or empty.
                    dc.DrawText(ft2, new System.Windows.Point(dimensions.HeaderContent.Right - ft2.Width, dimensions.HeaderContent.Top));
                }

                // 12 matches the font size used in makeText, plus a 5-unit gap, so the rule sits
                // just below the text; a header top of 50 puts it at 67.
                double Top = dimensions.HeaderContent.Top + 12 + 5;
                dc.DrawLine(pen, new System.Windows.Point(dimensions.HeaderContent.X, Top), new System.Windows.Point(dimensions.HeaderContent.Right, Top));
            }
            return header;
        }

        private System.Windows.Media.DrawingVisual drawFooter(System.Windows.Media.DrawingVisual footer, string text)
        {
            using (var dc = footer.RenderOpen())
            {
                System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1);

                // The rule sits 5 units under the footer's top and the text another 5 below it;
                // with a footer top of 920, the line is at 925 and the text at 930.
                double Top = dimensions.FooterContent.Top + 5;
                dc.DrawLine(pen, new System.Windows.Point(dimensions.FooterContent.X, Top), new System.Windows.Point(dimensions.FooterContent.Right, Top));
                Top += 5;

                // Date and time use the current culture's short formats and sit at the left.
                dc.DrawText(makeText(createTime.ToShortDateString() + " " + createTime.ToShortTimeString()), new System.Windows.Point(dimensions.FooterContent.Left, Top));

                var ft2 = makeText(text);
                dc.DrawText(ft2, new System.Windows.Point(dimensions.FooterContent.Right - ft2.Width, Top));
            }
            return footer;
        }

        private System.Windows.Media.FormattedText makeText(string text)
        {
            System.Windows.Media.Typeface typeface = new System.Windows.Media.Typeface(Print.Font, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            // Size 12, black, left to right; the final 300 is the pixels-per-dip value.
            return new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, 12, System.Windows.Media.Brushes.Black, 300);
        }

        public override bool IsPageCountValid => paginator.IsPageCountValid;

        public override int PageCount => paginator.PageCount;

        /// <summary>
        /// Both get and set go to the inner paginator; the wrapper keeps no size of its own.
        /// </summary>
        public override System.Windows.Size PageSize
        {
            get => paginator.PageSize;
            set => paginator.PageSize = new System.Windows.Size(value.Width, value.Height);
        }

        public override IDocumentPaginatorSource Source => paginator.Source;
    }

    /// <summary>
    /// A DocumentPage whose visual is the composed page and which owns the inner page it was built
    /// from.
    /// </summary>
    class DocumentPageWrapper : DocumentPage
    {
        DocumentPage _OriginalPage;

        internal DocumentPageWrapper(DocumentPage originalPage, System.Windows.Media.Visual visual, System.Windows.Size pageSize, System.Windows.Rect bleedBox, System.Windows.Rect contentBox)
            : base(visual, pageSize, bleedBox, contentBox)

        {
            _OriginalPage = originalPage;
        }

        public override void Dispose()
        {
            // Disposes the wrapper first, then the inner page once; nulling the field makes a
            // second Dispose skip it.
            base.Dispose();
            if (_OriginalPage != null)
            {
                _OriginalPage.Dispose();
                _OriginalPage = null;
            }
        }
    }

    /// <summary>
    /// Splits a page into padded header, content and footer bands.
    /// </summary>
    class PageDimensions
    {
        public double pageWidth;
        public double pageHeight;

        /// <summary>
        /// The page content dimensions.
        /// </summary>
        public System.Windows.Rect PageContent;

        /// <summary>
        /// The header content dimensions.
        /// </summary>
        public System.Windows.Rect HeaderContent;

        /// <summary>
        /// The footer content dimensions.
        /// </summary>
        public System.Windows.Rect FooterContent;
        public System.Windows.Thickness pageContentMargin;

        public PageDimensions(double pageWidth, double pageHeight, System.Windows.Thickness pagePadding, double headerHeight, double footerHeight)
        {
            this.pageWidth = pageWidth;
            this.pageHeight = pageHeight;
            // Margin for body content: page padding plus the header height on top and the footer
            // height at the bottom.
            pageContentMargin = new System.Windows.Thickness(pagePadding.Left, pagePadding.Top + headerHeight, pagePadding.Right, pagePadding.Bottom + footerHeight);

            // Example: an 800×1000 page with padding 50 all round and a header and footer of 30
            // gives header (50,50,700,30), footer (50,920,700,30), content (50,80,700,840) and
            // margin (50,80,50,80).
            this.HeaderContent = new System.Windows.Rect(pagePadding.Left, pagePadding.Top, pageWidth - pagePadding.Left - pagePadding.Right, headerHeight);
            this.FooterContent = new System.Windows.Rect(pagePadding.Left, pageHeight - pagePadding.Bottom - footerHeight, pageWidth - pagePadding.Left - pagePadding.Right, footerHeight);
            this.PageContent = new System.Windows.Rect(pagePadding.Left, pagePadding.Top + headerHeight, pageWidth - pagePadding.Left - pagePadding.Right, pageHeight - pagePadding.Top - pagePadding.Bottom - headerHeight - footerHeight);
        }
    }
}
