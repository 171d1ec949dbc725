namespace LantaVex;

/// <summary>
/// Destinazione degli stati gamepad ricevuti dal telefono. Due implementazioni: KeyboardOutput
/// traduce lo stato in pressioni di tastiera e movimento del mouse (sempre disponibile);
/// XboxOutput pilota un controller Xbox 360 virtuale tramite ViGEmBus.
/// </summary>
public interface IGamepadOutput : IDisposable
{
    /// <summary>1 = controller Xbox 360 virtuale, altrimenti tastiera e mouse.</summary>
    byte Mode { get; }

    /// <summary>Nome mostrato nel log e nel titolo della finestra.</summary>
    string Name { get; }

    /// <summary>
    /// Receives a complete state each time. XboxOutput sends every button and axis from it in a
    /// single report.
    /// </summary>
    void Apply(GamepadState state);

    /// <summary>Riporta l'uscita allo stato di riposo.</summary>
    void Reset();

    /// <summary>Motore grande e piccolo dell'ultimo rumble richiesto dal telefono: 0 = fermo.</summary>
    (byte Large, byte Small) Rumble { get; }
}
