/*
 * Binds the MuPDF calls it needs through P/Invoke and copies their results into managed data. One
 * native context, with document handlers registered, serves every instance; each instance owns at
 * most one document handle, which Open replaces and Close releases. Rendered pixels and outline
 * titles are copied out before the native pixmap or outline tree is dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MuPdf;

/// <summary>The MuPDF 1.21.1 document layer, through P/Invoke into libmupdf.</summary>
public class MuPdfWrapper
{
    const string Lib = "libmupdf";

    struct Matrix { public float a, b, c, d, e, f; }

    [DllImport(Lib)] static extern nint fz_new_context_imp(nint alloc, nint locks, nuint maxStore, string version);
    [DllImport(Lib)] static extern void fz_register_document_handlers(nint ctx);
    [DllImport(Lib)] static extern nint fz_open_document(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string filename);
    [DllImport(Lib)] static extern int fz_needs_password(nint ctx, nint doc);
    [DllImport(Lib)] static extern int fz_authenticate_password(nint ctx, nint doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
    [DllImport(Lib)] static extern int fz_count_pages(nint ctx, nint doc);
    [DllImport(Lib)] static extern void fz_drop_document(nint ctx, nint doc);
    [DllImport(Lib)] static extern nint fz_device_bgr(nint ctx);
    [DllImport(Lib)] static extern nint fz_new_pixmap_from_page_number(nint ctx, nint doc, int number, Matrix ctm, nint cs, int alpha);
    [DllImport(Lib)] static extern int fz_pixmap_width(nint ctx, nint pix);
    [DllImport(Lib)] static extern int fz_pixmap_height(nint ctx, nint pix);
    [DllImport(Lib)] static extern nint fz_pixmap_samples(nint ctx, nint pix);
    [DllImport(Lib)] static extern void fz_drop_pixmap(nint ctx, nint pix);
    [DllImport(Lib)] static extern nint fz_load_outline(nint ctx, nint doc);
    [DllImport(Lib)] static extern void fz_drop_outline(nint ctx, nint outline);

    static readonly nint ctx = NewContext();
    nint doc;

    public bool IsEnabled { get; set; }

    public int PageCount { get; private set; }

    static nint NewContext()
    {
        nint c = fz_new_context_imp(0, 0, 0, "1.21.1");
        fz_register_document_handlers(c);
        return c;
    }

    /// <summary>Opens a document, closing the one before; a wrong or missing password throws.</summary>
    public void Open(string filename, string password = null)
    {
        // If authentication then fails the new handle is dropped as well, so a failed Open leaves
        // doc 0 and PageCount 0.
        Close();
        nint d = fz_open_document(ctx, filename);
        // A document needing no password ignores the one given; null is sent as an empty string,
        // and 0 from authentication means rejection.
        if (fz_needs_password(ctx, d) != 0 && fz_authenticate_password(ctx, d, password ?? "") == 0)
        {
            fz_drop_document(ctx, d);
            throw new UnauthorizedAccessException("密码错误");
        }
        doc = d;
        PageCount = fz_count_pages(ctx, doc);
    }

    /// <summary>Draws a page (from 0) at a scale, 1 being 72 dpi, as BGR pixels, 3 bytes each.</summary>
    public byte[] RenderPage(int page, float zoom, out int width, out int height)
    {
        // A matrix with only a and d set is a pure scale; alpha 0 leaves three BGR bytes a pixel,
        // so a 50-point square page at zoom 2 gives 100 x 100 pixels and 30000 bytes.
        nint pix = fz_new_pixmap_from_page_number(ctx, doc, page, new Matrix { a = zoom, d = zoom }, fz_device_bgr(ctx), 0);
        width = fz_pixmap_width(ctx, pix);
        height = fz_pixmap_height(ctx, pix);
        byte[] samples = new byte[width * height * 3];
        Marshal.Copy(fz_pixmap_samples(ctx, pix), samples, 0, samples.Length);
        fz_drop_pixmap(ctx, pix);
        return samples;
    }

    public List<Outline> ReadOutline()
    {
        // The whole native tree is freed only after ReadOutline below has copied it; a root of 0
        // gives an empty list.
        nint root = fz_load_outline(ctx, doc);
        List<Outline> result = ReadOutline(root, 1);
        fz_drop_outline(ctx, root);
        return result;
    }

    // title, uri, page.page, next and down lie at 8, 16, 28, 40 and 48 in a 64-bit fz_outline.
    static List<Outline> ReadOutline(nint node, int level)
    {
        List<Outline> list = new List<Outline>();
        // Walks the next pointers along one level and recurses into down for the children, one
        // level deeper.
        for (; node != 0; node = Marshal.ReadIntPtr(node, 40))
        {
            Outline o = new Outline { Title = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(node, 8)), Level = level };
            // An entry without target (no uri) also has page 0 from MuPDF: it keeps page 0.
            if (Marshal.ReadIntPtr(node, 16) != 0) o.page = Marshal.ReadInt32(node, 28) + 1;
            o.Items.AddRange(ReadOutline(Marshal.ReadIntPtr(node, 48), level + 1));
            list.Add(o);
        }
        return list;
    }

    public void Close()
    {
        if (doc != 0) fz_drop_document(ctx, doc);
        // Resetting doc makes a repeated Close, or the Close at the start of Open, do nothing.
        doc = 0;
        PageCount = 0;
    }
}
