namespace PaceMateApp.Services;

/// <summary>
/// Steps of an update, in the order they are declared.
/// </summary>
public enum UpdateStep { Download, Checksum, Launch }
