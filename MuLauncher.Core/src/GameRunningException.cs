namespace MuLauncher.Core;

/// <summary>An update was refused because the game is running; the message is shown to the player.</summary>
public sealed class GameRunningException()
    : Exception("The game is running. Close it, then press Update again.");
