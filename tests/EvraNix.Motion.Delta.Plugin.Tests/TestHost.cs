/*
 * Sets up the plugin the way ExampleHost does and queues every formatted log message for tests to
 * match as text. The registry is added as IDeviceQuery before Build, ConfigureServices runs on the
 * builder, and Configure runs only after Build, because it needs the built Host.Services.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Motion.Delta;

namespace EvraNix.Motion.Delta.Plugin.Tests;

/// <summary>Joins the plugin as the example host does, keeping every log line.</summary>
internal sealed class TestHost : IDisposable
{
    public TestHost()
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        // Debug level lets debug-level plugin lines reach the sink.
        builder.Logging.SetMinimumLevel(LogLevel.Debug).AddProvider(new LogSink(Logs));
        builder.Services.AddSingleton<IDeviceQuery>(Registry);
        var plugin = new DeltaPositionerPlugin();
        plugin.ConfigureServices(builder.Services);
        Host = builder.Build();
        plugin.Configure(new PluginContext(Host.Services, Registry));
    }

    /// <summary>
    /// Auto-property initializers run before the constructor body, so Registry and Logs exist when
    /// the constructor uses them.
    /// </summary>
    public DeviceRegistry Registry { get; } = new();

    public ConcurrentQueue<string> Logs { get; } = new();

    public IHost Host { get; }

    public MotionDeviceTypeInfo Type => Registry.Types[DeltaPositionerPlugin.DeviceType];

    /// <summary>
    /// Lines under a registered prefix handler go through it; any other name must match a loaded
    /// IConfigProperty type, or deserializing throws JsonException.
    /// </summary>
    public static ConfigSet Config(string json) => JsonSerializer.Deserialize<ConfigSet>(json)!;

    public DeltaPositioner Create(string id, string json) =>
        (DeltaPositioner)Registry.Create(DeltaPositionerPlugin.DeviceType, Config(json), new DeviceId(id));

    /// <summary>A device config with both axes on 127.0.0.1 and a 100 ms heartbeat.</summary>
    public static string Json(int tiltPort, int turntablePort, string lines = "") => $$"""
        {
          {{lines}}
          "axis.tilt.Host": "127.0.0.1", "axis.tilt.Port": {{tiltPort}}, "axis.tilt.HeartbeatIntervalMs": 100,
          "axis.turntable.Host": "127.0.0.1", "axis.turntable.Port": {{turntablePort}}, "axis.turntable.HeartbeatIntervalMs": 100
        }
        """;

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 s, then asserts once more, so a condition that
    /// never holds fails here.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    public void Dispose() => Host.Dispose();

    /// <summary>
    /// One instance serves every category as both provider and logger, and it records every level.
    /// </summary>
    private sealed class LogSink(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Only the formatter's text is queued, which is why tests compare the rendered messages
        /// exactly.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => logs.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}
