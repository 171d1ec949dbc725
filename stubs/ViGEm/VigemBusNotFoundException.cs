// Stand-in for the ViGEm client library (see ViGEmClient.cs).
namespace Nefarius.ViGEm.Client.Exceptions;

/// <summary>Thrown by the client when the ViGEmBus driver is not installed.</summary>
public sealed class VigemBusNotFoundException() : Exception("ViGEmBus is not installed.");
