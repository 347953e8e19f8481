namespace MassResize;

/// <summary>
/// What one export run did. Errors holds one "path\nmessage" entry per failed photo.
/// </summary>
public record ExportResult(int Saved, int Failed, bool Cancelled, IReadOnlyList<string> Errors);
