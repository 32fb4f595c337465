namespace SyneVia.Client.Services;

/// <summary>Off plays the queue once, All starts it again at the end, One repeats the current track.</summary>
public enum RepeatMode { Off, All, One }
