namespace AlriVio.Agent.Platform;

/// <summary>Modifier tasteri za sintetisani unos.</summary>
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// The values are single bits, so modifiers combine with bitwise OR; Shift | Control is 3. A
    /// new modifier needs the next free power of two, which is 16.
    /// </summary>
    None = 0,
    Shift = 1,
    Control = 2,
    /// <summary>Alt na Windows-u, Option na macOS-u.</summary>
    Alt = 4,
    /// <summary>Win na Windows-u, Cmd na macOS-u.</summary>
    Meta = 8,
}

/// <summary>Dugme mouse-a, ukljucujuci front/back dugmad.</summary>
public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
    /// <summary>
    /// X1 and X2 are the extra side buttons. The numbers follow declaration order and must stay
    /// stable if values are stored or sent as integers.
    /// </summary>
    X1 = 3,
    X2 = 4,
}

/// <summary>Salje sintetisane dogadjaje tastature i mouse-a.</summary>
public interface IInputInjector
{
    /// <summary>Pomera kursor na normalizovanu poziciju na zadatom ekranu.</summary>
    Task MoveMouseAsync(double xNormalized, double yNormalized, string displayId, CancellationToken ct);

    /// <summary>
    /// A pressed value of true sends a press and false sends a release, so a full click needs two
    /// calls.
    /// </summary>
    Task MouseButtonAsync(MouseButton button, bool pressed, CancellationToken ct);

    Task MouseWheelAsync(int deltaX, int deltaY, CancellationToken ct);

    Task KeyAsync(int virtualKey, bool pressed, KeyModifiers modifiers, CancellationToken ct);

    /// <summary>Kuca zadati tekst kao Unicode unos.</summary>
    Task TypeUnicodeAsync(string text, CancellationToken ct);
}
