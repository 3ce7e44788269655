// Stand-in for the EvraNix.Drawing library, which can't be had here: the two unit types this plugin calls.
namespace EvraNix.Drawing;

/// <summary>An angle in degrees.</summary>
public readonly struct Degree<T>
{
    private readonly T _value;

    private Degree(T value) => _value = value;

    public static Degree<T> Create(T value) => new(value);

    public static explicit operator T(Degree<T> degree) => degree._value;
}

/// <summary>A frequency in hertz.</summary>
public readonly record struct Frequency<T>(T Hertz)
{
    public static Frequency<T> FromHertz(T hertz) => new(hertz);
}
