/*
 * A WPF user control that pairs a PDF panel with a bookmark tree beside it. OpenFile loads a
 * document into the panel, subscribes to the image provider's file-change event, expands outline
 * nodes up to ExpandedBookmarkLevel, binds the tree, and hides the bookmark column when there are
 * no outlines. On a file change, the same steps rerun with the current file name and password
 * while the panel wrapper is enabled. Close clears the tree and disables the wrapper, so later
 * change events are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MuPdf
{
    /// <summary>
    /// MuPdfViewer.xaml 的交互逻辑
    /// </summary>
    public partial class MuPdfViewer : UserControl
    {
        public float ZoomFactor
        {
            get { return this.pdfPanel.ZoomFactor; }
            set { this.pdfPanel.ZoomFactor = value; }
        }

        private bool _showbookmark;
        public bool ShowBookmark
        {
            get
            {
                return _showbookmark;
            }
            set
            {
                _showbookmark = value;
                // A width of 250 shows the bookmark column; 0 collapses it.
                this.leftGrid.Width = _showbookmark ? new GridLength(250.0) : new GridLength(0);
                this.splBookmark.Visibility = _showbookmark ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public int ExpandedBookmarkLevel
        {
            get;
            set;
        }

        public MuPdfViewer()
        {
            InitializeComponent();
        }

        public void OpenFile(string filepath, string password = null)
        {
            // Files under 10 bytes are rejected before the panel tries to open them.
            if (new FileInfo(filepath).Length < 10) throw new Exception("文档不符合PDF格式规范");
            this.pdfPanel.Wrapper.IsEnabled = true;
            this.pdfPanel.OpenFile(filepath, password);
            this.pdfPanel.innerPanel.imageProvider.FileChanged += ImageProvider_FileChanged;

            foreach (var outline in ReadAllOutline(this.pdfPanel.Outlines))
            {
                // Only nodes that have children and sit at or below ExpandedBookmarkLevel expand;
                // with the level set to 1, a parent at level 2 stays collapsed.
                outline.IsExpanded = (outline.Items.Count > 0 && outline.Level <= this.ExpandedBookmarkLevel);
            }

            this.treBookmark.ItemsSource = this.pdfPanel.Outlines;

            // This can only turn bookmarks off: if the column was shown and the document has no
            // outlines, it is hidden.
            if (ShowBookmark)
            {
                ShowBookmark = this.pdfPanel.Outlines.Count > 0;
            }
        }

        private void ImageProvider_FileChanged()
        {
            // Close sets this to false, so a change event after closing does not reopen the file.
            if (!this.pdfPanel.Wrapper.IsEnabled) return;
            this.pdfPanel.OpenFile((this.pdfPanel.CurrentSource as FileSource).Filename, this.pdfPanel.CurrentPassword);
            foreach (var outline in ReadAllOutline(this.pdfPanel.Outlines))
            {
                outline.IsExpanded = (outline.Items.Count > 0 && outline.Level <= this.ExpandedBookmarkLevel);
            }

            this.treBookmark.ItemsSource = this.pdfPanel.Outlines;

            if (ShowBookmark)
            {
                ShowBookmark = this.pdfPanel.Outlines.Count > 0;
            }
        }

        /// <summary>
        /// Flattens the outline tree depth-first, each parent before its children, so every node at
        /// any depth gets its expansion state set.
        /// </summary>
        List<Outline> ReadAllOutline(List<Outline> tree)
        {
            List<Outline> result = new List<Outline>();
            foreach (var t in tree)
            {
                result.Add(t);
                result.AddRange(ReadAllOutline(t.Items));
            }
            return result;
        }

        public void Goto(string bookmark)
        {
            this.pdfPanel.GotoPage(bookmark);
        }

        public void Close()
        {
            this.leftGrid.Width = new GridLength(0);
            this.splBookmark.Visibility = Visibility.Collapsed;
            this.treBookmark.ItemsSource = null;
            this.pdfPanel.Close();
            this.pdfPanel.Wrapper.IsEnabled = false;
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Outline tn = e.NewValue as Outline;
            // Nodes whose page is 0 or less do not navigate.
            if (tn != null && tn.page > 0)
            {
                this.pdfPanel.GotoPage(tn.page);
            }
        }

        private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled keeps the enclosing scroll viewer from scrolling when a
            // tree item asks to be brought into view.
            e.Handled = true;
        }
    }
}
