/*
 * Shows an opened document as a scrollable vertical stack of page images. OpenFile hands the file
 * to MuPdfWrapper, keeps its outline, source and password, starts watching the file and renders
 * every page through ImageProvider; ZoomFactor re-renders them all. Navigation by page number or
 * bookmark title scrolls the matching image into view, and ImageProvider turns bursts of file
 * writes into one FileChanged on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MuPdf;

/// <summary>The page panel of MuPdfViewer: the pages of the open document one under another.</summary>
public class MuControl : ScrollViewer
{
    public readonly MuPdfWrapper Wrapper = new MuPdfWrapper();
    public readonly PagePanel innerPanel = new PagePanel();
    public List<Outline> Outlines = new List<Outline>();
    public object CurrentSource;
    public string CurrentPassword;

    private float _zoomfactor = 1;
    /// <summary>
    /// Every set, even to the same value, clears and re-renders all pages.
    /// </summary>
    public float ZoomFactor
    {
        get { return _zoomfactor; }
        set { _zoomfactor = value; DrawPages(); }
    }

    public MuControl()
    {
        innerPanel.imageProvider = new ImageProvider(Wrapper);
        Content = innerPanel;
    }

    public void OpenFile(string filepath, string password = null)
    {
        Wrapper.Open(filepath, password);
        Outlines = Wrapper.ReadOutline();
        CurrentSource = new FileSource { Filename = filepath };
        CurrentPassword = password;
        innerPanel.imageProvider.Watch(filepath);
        DrawPages();
    }

    void DrawPages()
    {
        innerPanel.Children.Clear();
        // Child index i is page i counting from 0; with no document PageCount is 0 and the panel
        // stays empty.
        for (int i = 0; i < Wrapper.PageCount; i++)
        {
            innerPanel.Children.Add(new Image { Source = innerPanel.imageProvider.GetPage(i, ZoomFactor), Stretch = Stretch.None });
        }
    }

    /// <summary>
    /// page counts from 1, as Outline.page does, and must lie within 1..PageCount.
    /// </summary>
    public void GotoPage(int page)
    {
        ((Image)innerPanel.Children[page - 1]).BringIntoView();
    }

    public void GotoPage(string bookmark)
    {
        Outline target = Find(Outlines, bookmark);
        if (target != null && target.page > 0) GotoPage(target.page);
    }

    /// <summary>
    /// Depth-first, parents before children, so among duplicate titles the first in tree order
    /// wins.
    /// </summary>
    static Outline Find(List<Outline> tree, string title)
    {
        foreach (var t in tree)
        {
            Outline found = t.Title == title ? t : Find(t.Items, title);
            if (found != null) return found;
        }
        return null;
    }

    public void Close()
    {
        innerPanel.imageProvider.Watch(null);
        Wrapper.Close();
        Outlines = new List<Outline>();
        innerPanel.Children.Clear();
    }
}

public class PagePanel : StackPanel
{
    public ImageProvider imageProvider;
}

/// <summary>Draws the pages, and raises FileChanged on the UI thread when the open file is written.</summary>
public class ImageProvider : DispatcherObject
{
    readonly MuPdfWrapper wrapper;
    FileSystemWatcher watcher;
    // One write raises several Changed events: the reload waits until they stop.
    readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };

    public event Action FileChanged;

    public ImageProvider(MuPdfWrapper wrapper)
    {
        this.wrapper = wrapper;
        // Stopping in the tick makes one burst of writes raise FileChanged once.
        timer.Tick += (s, e) => { timer.Stop(); FileChanged?.Invoke(); };
    }

    public BitmapSource GetPage(int page, float zoom)
    {
        byte[] pixels = wrapper.RenderPage(page, zoom, out int width, out int height);
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, pixels, width * 3);
    }

    /// <summary>Watches the file; null stops watching.</summary>
    public void Watch(string filepath)
    {
        timer.Stop();
        watcher?.Dispose();
        if (filepath == null) return;
        // A bare file name gets a directory this way, since the watcher needs one.
        string path = Path.GetFullPath(filepath);
        watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
        // Changed comes on a worker thread, so the restart is posted to the dispatcher; each event
        // pushes the reload back by the full interval.
        watcher.Changed += (s, e) => Dispatcher.BeginInvoke(new Action(() => { timer.Stop(); timer.Start(); }));
        watcher.EnableRaisingEvents = true;
    }
}
