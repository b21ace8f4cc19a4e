/*
 * Checks the wrapper against the sample.pdf fixture, each test opening a fresh wrapper with the
 * right password unless given another.
 */
using System;
using System.Linq;
using MuPdf;
using Xunit;

// sample.pdf (password "pw"): two 50 x 50 pages, a black square on page 1; outline A > B, C (no target).
public class MuPdfWrapperTests
{
    static MuPdfWrapper Open(string password = "pw")
    {
        MuPdfWrapper wrapper = new MuPdfWrapper();
        wrapper.Open("sample.pdf", password);
        return wrapper;
    }

    [Fact]
    public void ReadsNestedOutline()
    {
        Outline a = Assert.Single(Open().ReadOutline());
        // Prepend puts A before its children, so the expected tuples run A, B, C; C keeps page 0.
        Assert.Equal(new[] { ("A", 1, 1), ("B", 2, 2), ("C", 2, 0) },
            a.Items.Prepend(a).Select(o => (o.Title, o.Level, o.page)));
    }

    [Fact]
    public void OpensOnlyWithItsPassword()
    {
        Assert.Equal(2, Open().PageCount);
        Assert.Throws<UnauthorizedAccessException>(() => Open("wrong"));
    }

    [Fact]
    public void DrawsAtScale()
    {
        byte[] pixels = Open().RenderPage(0, 2, out int width, out int height);
        // The 50-point pages at zoom 2 give 100 pixels a side.
        Assert.Equal((100, 100), (width, height));
        Assert.Contains(pixels, b => b < 128);
    }
}
