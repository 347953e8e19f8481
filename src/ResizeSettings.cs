namespace MassResize;

/// <summary>
/// One export's choices, read from the settings panel. Format is "original", "jpeg" or "png";
/// MoireStrength 0 turns the moiré filter off.
/// </summary>
public record ResizeSettings(bool ByWidth, int Size, bool NoUpscale, string Format, int Quality,
    bool BesideOriginal, string OutputFolder, bool AntiAlias, int MoireStrength);
