namespace Zenrenor.App.QuickAnnotate;

/// <summary>The marks the quick annotate window makes.</summary>
public enum QuickTool
{
    Arrow,
    Step,
    Box,
    Highlight,
    Blur,
    Text,
}
