namespace EvidenceStamper.Core.Services;

/// <summary>
/// Structurally repairs a PDF that could not be opened.
/// </summary>
public interface IPdfStructureRepairer
{
    /// <returns>true when <paramref name="outputPath"/> can be opened in its place.</returns>
    bool TryRepair(string sourcePath, string outputPath);
}
