/*
 * Describes one positioner axis, checks it, and supplies the two stock axes. Validate runs its
 * rules in a fixed order and throws at the first one broken, so a config with several faults
 * reports only the earliest. The speed and pulse fits are nested records carried by each axis. The
 * Turntable template is built from Tilt with `with`, so every setting it does not override follows
 * Tilt.
 */
using EvraNix.Drawing;

namespace RocketWelder.SDK.Devices.Motion.Delta;

/// <summary>One positioner axis: its Delta drive, travel, mechanics, speeds, calibration, I/O and watchdog.</summary>
public sealed record DeltaAxisConfig(
    string Name,
    string DisplayName,
    string Host,
    int Port,
    Degree<double> Min,
    Degree<double> Max,
    bool Continuous,
    bool RequiresHoming,
    int CountsPerRevolution,
    double GearRatio,
    bool InvertAngle,
    bool InvertDirection,
    Frequency<double> SeekHz,
    Frequency<double> MoveHz,
    Frequency<double> MaxMoveHz,
    Frequency<double> MinJogHz,
    Frequency<double> NudgeHz,
    Frequency<double> MaxJogHz,
    SpeedCalibration SpeedCalibration,
    PulseCalibration Pulse,
    Degree<double> Tolerance,
    int HomeSensorInput,
    (int Low, int High)? LimitInputs,
    bool SmoothApproach,
    double SmoothDecelerationFraction,
    Degree<double> SmoothHandover,
    TimeSpan HeartbeatInterval,
    TimeSpan WatchdogStallWindow)
{
    /// <summary>Throws when this config would drive the axis to a wrong pose.</summary>
    /// <exception cref="ArgumentException">A value breaks its rule; the message names the axis and the key.</exception>
    public void Validate()
    {
        Require(!string.IsNullOrWhiteSpace(Host), nameof(Host), "must name the drive");
        Require(Port is >= 1 and <= 65535, nameof(Port), "must be in 1–65535");
        // Both bounds are cast to double for the comparison, and equal bounds fail, so an axis
        // needs a non-empty range.
        Require((double)Min < (double)Max, nameof(Min), "must be below Max");
        Require(CountsPerRevolution > 0, nameof(CountsPerRevolution), "must be positive");
        Require(GearRatio > 0, nameof(GearRatio), "must be positive");
        // Each tuple pairs a speed with its property name, so a failure names the exact key, for
        // example "MinJogHz must be positive".
        foreach (var (key, speed) in new[]
                 {
                     (nameof(SeekHz), SeekHz), (nameof(MoveHz), MoveHz), (nameof(MaxMoveHz), MaxMoveHz),
                     (nameof(MinJogHz), MinJogHz), (nameof(NudgeHz), NudgeHz), (nameof(MaxJogHz), MaxJogHz),
                 })
            Require(speed.Hertz > 0, key, "must be positive");
        Require((double)Tolerance > 0, nameof(Tolerance), "must be positive");
        // This rule and the next form a chain, MoveHz ≤ MaxMoveHz ≤ MaxJogHz; the defaults 20 ≤ 40
        // ≤ 50 pass.
        Require(MoveHz.Hertz <= MaxMoveHz.Hertz, nameof(MoveHz), "must not exceed MaxMoveHz");
        Require(MaxMoveHz.Hertz <= MaxJogHz.Hertz, nameof(MaxMoveHz), "must not exceed MaxJogHz");
        // The key is written as a literal because the pulse bounds are nested in Pulse, and nameof
        // would give only "MinSeconds".
        Require(Pulse.MinSeconds <= Pulse.MaxSeconds, "PulseMinSeconds", "must not exceed PulseMaxSeconds");
        // The range is open at zero and closed at one, so 0 fails and 1 passes; the default is
        // 0.5.
        Require(SmoothDecelerationFraction is > 0 and <= 1, nameof(SmoothDecelerationFraction), "must be in (0, 1]");
        // The heartbeat must be shorter than the stall window, and equal values fail; the defaults
        // are 250 ms against 1000 ms.
        Require(HeartbeatInterval < WatchdogStallWindow, nameof(HeartbeatInterval), "must be below WatchdogStallWindow");
    }

    /// <summary>
    /// Builds messages such as "Axis 'tilt': Port must be in 1–65535." so the axis and the key can
    /// be found from the exception alone.
    /// </summary>
    private void Require(bool valid, string key, string rule)
    {
        if (!valid)
            throw new ArgumentException($"Axis '{Name}': {key} {rule}.");
    }
}

/// <summary>The speed fit: axis speed (°/s) = Slope × drive Hz + Intercept.</summary>
public sealed record SpeedCalibration(double Slope, double Intercept);

/// <summary>The micro-pulse fit: travel = Slope × (seconds − DeadTime), for pulses of MinSeconds to MaxSeconds.</summary>
public sealed record PulseCalibration(double Slope, double DeadTime, double MinSeconds, double MaxSeconds);

/// <summary>The positioner's two axis templates. Host is blank: it is the one line every site sets.</summary>
public static class DeltaPositionerDefaults
{
    /// <summary>
    /// Host is blank here, so Validate rejects this template until a host is set.
    /// </summary>
    public static DeltaAxisConfig Tilt { get; } = new(
        Name: "tilt",
        DisplayName: "Tilt",
        Host: "",
        Port: 502,
        Min: Degree<double>.Create(-90),
        Max: Degree<double>.Create(90),
        Continuous: false,
        RequiresHoming: true,
        CountsPerRevolution: 1_280_000,
        GearRatio: 100,
        InvertAngle: false,
        InvertDirection: false,
        SeekHz: Frequency<double>.FromHertz(5),
        MoveHz: Frequency<double>.FromHertz(20),
        MaxMoveHz: Frequency<double>.FromHertz(40),
        MinJogHz: Frequency<double>.FromHertz(1),
        NudgeHz: Frequency<double>.FromHertz(2),
        MaxJogHz: Frequency<double>.FromHertz(50),
        SpeedCalibration: new(Slope: 0.36, Intercept: 0),
        Pulse: new(Slope: 0.36, DeadTime: 0.05, MinSeconds: 0.02, MaxSeconds: 0.5),
        Tolerance: Degree<double>.Create(0.05),
        HomeSensorInput: 3,
        LimitInputs: (5, 6),
        SmoothApproach: true,
        SmoothDecelerationFraction: 0.5,
        SmoothHandover: Degree<double>.Create(0.5),
        HeartbeatInterval: TimeSpan.FromMilliseconds(250),
        WatchdogStallWindow: TimeSpan.FromMilliseconds(1000));

    /// <summary>
    /// Changes only the name, the range to 0–360, continuous travel, home sensor input 4 and no
    /// limit inputs; the blank Host, port, mechanics, speeds, calibration and watchdog all come
    /// from Tilt.
    /// </summary>
    public static DeltaAxisConfig Turntable { get; } = Tilt with
    {
        Name = "turntable",
        DisplayName = "Turntable",
        Min = Degree<double>.Create(0),
        Max = Degree<double>.Create(360),
        Continuous = true,
        HomeSensorInput = 4,
        LimitInputs = null,
    };
}
