/*
 * Hosts the viewer. It opens a PDF through the native engine, draws each page as a bitmap on its
 * own canvas, and routes mouse, keyboard and search input to the TextSelectionManager, which keeps
 * per-page canvases, sizes and glyphs. _docHandle holds the single open document: OpenDocument
 * closes the previous one first, and CloseDocument clears search and selection before freeing the
 * handle. A zoom change rebuilds every page canvas and then redraws the search highlights. Search
 * builds its match list once for each new query, and each further Enter steps to the next match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfEditorApp.Class;
using ZalsaRix;
using static PdfEditorApp.Class.AppLanguage;

namespace PdfEditorApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starting at 1.0, six zoom-ins give about 3.81 and the seventh, 4.77, is clamped to 4.0;
        /// zooming out goes 0.8, 0.64, and so on until it is clamped at 0.25.
        /// </summary>
        private const double ZoomStep = 1.25;
        private const double MinZoom = 0.25;
        private const double MaxZoom = 4.0;

        /// <summary>
        /// Holds the per-page canvases, sizes, glyphs and highlights, and must be given the current
        /// document handle and zoom.
        /// </summary>
        private readonly TextSelectionManager _selection = new();
        private IntPtr _docHandle;
        private double _zoom = 1.0;
        /// <summary>
        /// The page whose canvas last saw mouse movement, and the target of Ctrl+A; -1 when no page
        /// has been hovered or the document was closed.
        /// </summary>
        private int _hoverPage = -1;

        // Arama sonuçları: sayfa ve o sayfadaki glyph indeksleri
        private readonly List<(int Page, List<int> Glyphs)> _matches = new();
        private string _searchText = "";
        /// <summary>
        /// Index into _matches of the highlighted current match; -1 before the first Enter of a
        /// query, so that first Enter lands on index 0.
        /// </summary>
        private int _activeMatch = -1;

        public MainWindow()
        {
            InitializeComponent();
            ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            BtnOpen.Content = L("Aç...", "Open...");
            BtnZoomOut.ToolTip = L("Uzaklaştır", "Zoom out");
            BtnZoomIn.ToolTip = L("Yakınlaştır", "Zoom in");
            SearchLabel.Text = L("Ara:", "Search:");
            BtnAbout.Content = L("Hakkında", "About");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens the file the application was started with, if any.
            var path = ((App)Application.Current).StartupFilePath;
            if (path != null)
                OpenDocument(path);
        }

        private void Window_Closed(object sender, EventArgs e) => CloseDocument();

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = L("PDF Dosyası Aç", "Open PDF File"),
                Filter = L("PDF Dosyaları", "PDF Files") + " (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog(this) == true)
                OpenDocument(dlg.FileName);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialog { Owner = this }.ShowDialog();
            // Texts are set again after the dialog closes, picking up the current value of
            // AppLanguage.IsTurkish.
            ApplyLanguage();
        }

        #region Document

        private void OpenDocument(string path)
        {
            // Only one document is open at a time, so the previous handle and its canvases are
            // released first.
            CloseDocument();
            string error = "";
            try
            {
                var doc = NativePdf.Pdf_OpenDocument(path);
                if (doc != IntPtr.Zero)
                {
                    // Sertifika ile şifrelenmiş belge: önce sertifika penceresi
                    if (NativePdf.Pdf_GetCertRecipientCount(doc) > 0 &&
                        new CertificateDialog(doc) { Owner = this }.ShowDialog() != true)
                    {
                        // Cancelling the certificate dialog frees the new handle and returns
                        // without an error message.
                        NativePdf.Pdf_CloseDocument(doc);
                        return;
                    }

                    // The handle is stored only after any certificate step succeeds, so the rest
                    // of the window never sees an encrypted document it cannot read.
                    _docHandle = doc;
                    _selection.SetDocument(doc);
                    Title = $"{Path.GetFileName(path)} - ZalsaRix";
                    RenderPages();
                    return;
                }
            }
            catch (Exception ex)
            {
                error = "\n\n" + ex.Message;
            }

            // Reached when the engine returns a zero handle, with no detail added, or when an
            // exception was caught, in which case its message is appended.
            MessageBox.Show(
                L("PDF dosyası açılamadı:\n", "The PDF file could not be opened:\n") + path + error,
                "ZalsaRix", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void CloseDocument()
        {
            if (_docHandle == IntPtr.Zero)
                return;

            // Search highlights and the selection's handle are cleared before the native document
            // is closed, so nothing keeps using the freed handle.
            ClearSearch();
            _selection.SetDocument(IntPtr.Zero);
            PagePanel.Children.Clear();
            _hoverPage = -1;
            NativePdf.Pdf_CloseDocument(_docHandle);
            _docHandle = IntPtr.Zero;
            Title = "ZalsaRix";
        }

        /// <summary>Her sayfa kendi Canvas'ında, geçerli yakınlaştırmada çizilir.</summary>
        private void RenderPages()
        {
            PagePanel.Children.Clear();
            int count = NativePdf.Pdf_GetPageCount(_docHandle);
            for (int i = 0; i < count; i++)
            {
                var canvas = new Canvas { Tag = i, Margin = new Thickness(0, 8, 0, 8) };
                // The first call with no buffer returns the byte count needed; a stride of width ×
                // 4 matches the engine's BGRA output.
                int size = NativePdf.Pdf_RenderPage(_docHandle, i, _zoom, null, 0, out int width, out int height);
                if (size > 0)
                {
                    var pixels = new byte[size];
                    NativePdf.Pdf_RenderPage(_docHandle, i, _zoom, pixels, size, out width, out height);
                    canvas.Background = new ImageBrush(
                        BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4));
                }
                // The canvas takes the size from the out parameters even when no bitmap was drawn.
                canvas.Width = width;
                canvas.Height = height;
                // Canvases are rebuilt on each render and the old ones are dropped by
                // Children.Clear, so handlers are attached once per new canvas.
                canvas.MouseLeftButtonDown += Page_MouseLeftButtonDown;
                canvas.MouseMove += Page_MouseMove;
                canvas.MouseLeftButtonUp += Page_MouseLeftButtonUp;
                PagePanel.Children.Add(canvas);

                _selection.RegisterCanvas(i, canvas);
                NativePdf.Pdf_GetPageSize(_docHandle, i, out double widthPt, out double heightPt);
                // The selection manager gets the size in PDF points and the rotation, alongside
                // the pixel canvas, to map between the two spaces.
                _selection.SetPageSize(i, widthPt, heightPt, NativePdf.Pdf_GetPageRotate(_docHandle, i));
            }
            // The zoom is set once after all pages are registered, then highlights are redrawn
            // because the old canvases are gone.
            _selection.SetZoom(_zoom);
            ShowMatches();
        }

        private void ScrollToPage(int page, double y)
        {
            // TranslatePoint includes the 8-pixel margins and heights of earlier canvases, so y is
            // measured from the top of the given page.
            var top = PagePanel.Children[page].TranslatePoint(new Point(0, y), PagePanel).Y;
            PageScroller.ScrollToVerticalOffset(top);
        }

        #endregion

        #region Zoom

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom * ZoomStep);

        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom / ZoomStep);

        private void ChangeZoom(double zoom)
        {
            _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
            // The zoom is always stored clamped; at 4.0 a further zoom-in computes 5.0 and stays
            // at 4.0, shown as 400%.
            ZoomText.Text = $"{_zoom * 100:0}%";
            if (_docHandle != IntPtr.Zero)
                RenderPages();
        }

        #endregion

        #region Mouse and keyboard

        private void Page_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var canvas = (Canvas)sender;
            int page = (int)canvas.Tag;
            var pos = e.GetPosition(canvas);
            PageScroller.Focus();

            // A double click goes to the selection manager and skips the link test.
            if (e.ClickCount == 2)
            {
                _selection.OnDoubleClick(page, pos);
                return;
            }

            // A click on a link follows it instead of starting a selection.
            var link = _selection.HitTestLink(page, pos);
            if (link != null)
            {
                FollowLink(link);
                return;
            }

            _selection.OnMouseDown(page, pos);
        }

        private void Page_MouseMove(object sender, MouseEventArgs e)
        {
            var canvas = (Canvas)sender;
            _hoverPage = (int)canvas.Tag;
            var pos = e.GetPosition(canvas);
            canvas.Cursor = _selection.GetCursorForPosition(_hoverPage, pos);
            // Moving with the left button up only updates the cursor; a pressed button extends the
            // selection.
            if (e.LeftButton == MouseButtonState.Pressed)
                _selection.OnMouseMove(_hoverPage, pos);
        }

        private void Page_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var canvas = (Canvas)sender;
            _selection.OnMouseUp((int)canvas.Tag, e.GetPosition(canvas));
        }

        private void FollowLink(PdfLinkInfo link)
        {
            // An in-range destination page wins; otherwise only an absolute http, https or mailto
            // URI is opened, and a null or relative Uri does nothing.
            if (link.DestPage >= 0 && link.DestPage < PagePanel.Children.Count)
                ScrollToPage(link.DestPage, 0);
            // Yalnızca web ve e-posta adresleri açılır: belgenin adını verdiği dosya ya da program çalıştırılmaz
            else if (Uri.TryCreate(link.Uri, UriKind.Absolute, out var uri) &&
                     (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl on its own counts, so Ctrl+Shift+C or Ctrl+Alt+A fall through unhandled.
            if (Keyboard.Modifiers != ModifierKeys.Control || _docHandle == IntPtr.Zero)
                return;

            // The key stays unhandled when there is nothing to copy, because Handled takes the
            // result of the copy.
            if (e.Key == Key.C)
                e.Handled = _selection.CopySelectionToClipboard();
            else if (e.Key == Key.A && _hoverPage >= 0)
            {
                _selection.SelectAllOnPage(_hoverPage);
                e.Handled = true;
            }
        }

        #endregion

        #region Search

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _docHandle == IntPtr.Zero)
                return;

            // Changing the text starts a new search; pressing Enter again with the same text only
            // advances to the next match.
            if (SearchBox.Text != _searchText)
            {
                ClearSearch();
                _searchText = SearchBox.Text;
                FindMatches();
            }
            if (_matches.Count == 0)
            {
                // An empty query shows no status, while a non-empty one with no hits shows Not
                // found.
                SearchStatus.Text = _searchText.Length == 0 ? "" : L("Bulunamadı", "Not found");
                return;
            }

            // Sonraki Enter bir sonraki eşleşmeye geçer
            _activeMatch = (_activeMatch + 1) % _matches.Count;
            ShowMatches();
            var (page, glyphs) = _matches[_activeMatch];
            // The match's page had its glyphs extracted in FindMatches, which is why the glyph
            // list is read without a null check.
            var first = _selection.GetPageGlyphs(page)![glyphs[0]];
            // Puts the match's first glyph about a third of the way down the viewport; with Y 600,
            // zoom 1.5 and a 900-pixel viewport the offset is 900 − 300 = 600 pixels into the
            // page.
            ScrollToPage(page, first.Y * _zoom - PageScroller.ViewportHeight / 3);
            SearchStatus.Text = $"{_activeMatch + 1}/{_matches.Count}";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only an empty box clears results; edited text waits for Enter.
            if (SearchBox.Text.Length == 0)
                ClearSearch();
        }

        /// <summary>Büyük/küçük harf duyarsız arama, her sayfanın glyph'lerinde.</summary>
        private void FindMatches()
        {
            if (_searchText.Length == 0)
                return;

            int count = NativePdf.Pdf_GetPageCount(_docHandle);
            for (int page = 0; page < count; page++)
            {
                // Pages whose text cannot be extracted are skipped, not reported.
                if (!_selection.EnsurePageExtracted(page))
                    continue;
                var glyphs = _selection.GetPageGlyphs(page);
                if (glyphs == null)
                    continue;

                // One char per glyph keeps string index i equal to glyph index i, so a match's
                // glyphs are simply i to i + length − 1.
                var text = new string(glyphs.Select(g => g.ToChar()).ToArray());
                // Matching is ordinal and ignores case. Each new search starts after the previous
                // match, so matches never overlap: searching "aa" in "aaa" finds only the one at
                // index 0.
                for (int i = text.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase); i >= 0;
                     i = text.IndexOf(_searchText, i + _searchText.Length, StringComparison.OrdinalIgnoreCase))
                    _matches.Add((page, Enumerable.Range(i, _searchText.Length).ToList()));
            }
        }

        private void ShowMatches()
        {
            // All highlights are redrawn, with only the active match flagged, so moving to the
            // next match repaints every page's highlights.
            _selection.ClearSearchHighlights();
            for (int i = 0; i < _matches.Count; i++)
                _selection.DrawSearchHighlights(_matches[i].Page, _matches[i].Glyphs, i == _activeMatch);
        }

        private void ClearSearch()
        {
            _selection.ClearSearchHighlights();
            _matches.Clear();
            _searchText = "";
            _activeMatch = -1;
            SearchStatus.Text = "";
        }

        #endregion
    }
}
