using System.Collections.Generic;

namespace MuPdf;

/// <summary>One outline entry as the bookmark tree shows it; the top level is 1.</summary>
public class Outline
{
    public string Title { get; set; }
    /// <summary>Counted from 1; 0 or less means the entry has no target.</summary>
    public int page;
    public int Level;
    public bool IsExpanded { get; set; }
    public List<Outline> Items { get; } = new List<Outline>();
}

public class FileSource
{
    public string Filename;
}
