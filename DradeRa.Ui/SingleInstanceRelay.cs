using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DradeRa.Ui;

/// <summary>
/// Keeps one copy of the app running. The first instance wins a named mutex; later launches
/// relay their argument lines to it over a named pipe.
/// </summary>
public sealed class SingleInstanceRelay : IDisposable
{
    private readonly string _pipeName;
    private readonly Mutex _mutex;
    private readonly bool _isFirst;
    private Thread? _listenerThread;
    private volatile bool _disposed;
    private volatile bool _stopListening;

    /// <summary>True when this process is the one that owns the single-instance mutex.</summary>
    public bool IsFirst => _isFirst;

    /// <summary>
    /// The relay name for a settings path — two different homes get two names, the same home
    /// always gets the same name. ASCII-only.
    /// </summary>
    public static string NameFor(string? isolatedSettingsPath)
    {
        var result = "DradeRa.r2";
        if (!string.IsNullOrEmpty(isolatedSettingsPath))
        {
            // The path is uppercased before hashing, so paths differing only in letter case share
            // one name. Only 6 digest bytes are kept, giving "DradeRa.r2-" plus 12 hex digits.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(isolatedSettingsPath.ToUpperInvariant()));
            result += "-" + Convert.ToHexString(hash, 0, 6);
        }
        return result;
    }

    /// <summary>
    /// Sends a startup plan to the first instance. Returns false when the plan carries no paths.
    /// </summary>
    public bool TrySendPlan(StartupPlan plan, int timeoutMilliseconds)
    {
        // Plans without paths are never relayed. TrySendToFirst also returns false when this
        // process is the first instance.
        if (plan is null || plan.Paths.Count == 0)
        {
            return false;
        }
        return TrySendToFirst(StartupArgs.ToRelayLines(plan), timeoutMilliseconds);
    }

    /// <summary>Parses a relayed argv and hands it over.</summary>
    public void StartListeningForPlans(Action<StartupPlan> onArrived)
    {
        if (onArrived is null)
        {
            return;
        }
        StartListening(lines =>
        {
            var plan = StartupArgs.FromRelayLines(lines);
            // A relayed plan without paths is dropped silently.
            if (plan is not null && plan.Paths.Count > 0)
            {
                onArrived(plan);
            }
        });
    }

    private readonly object _lock = new object();

    /// <summary>Take ownership of the mutex and the well-known pipe name.</summary>
    /// <param name="name">App identity (the executable's stem). The pipe suffix is appended for you.</param>
    public SingleInstanceRelay(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = "DradeRa";
        }
        // The pipe and mutex names both derive from this name. Sender and listener must use the
        // same name to meet.
        _pipeName = name + ".pipe";
        _isFirst = true;

        try
        {
            var mutexName = @"Local\" + name + ".instance";
#pragma warning disable CA1416
            // initiallyOwned is true, so when createdNew the constructing thread holds the mutex.
            // Dispose releases it and must run on that thread.
            _mutex = new Mutex(true, mutexName, out var createdNew);
#pragma warning restore CA1416
            _isFirst = createdNew;
        }
        catch
        {
            // OS denied creation — better to allow a duplicate than to self-lock.
            _mutex = new Mutex();
            _isFirst = true;
        }
    }

    /// <summary>
    /// Forward argv to the first instance. Returns true if the message was delivered.
    /// No-op (returns false) when this process is itself the first instance.
    /// </summary>
    public bool TrySendToFirst(IReadOnlyList<string> args, int timeoutMilliseconds)
    {
        if (_isFirst)
        {
            return false;
        }
        if (args is null || args.Count == 0)
        {
            return false;
        }

        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            // If no listener appears within the timeout, Connect throws, and the method returns
            // false below.
            client.Connect(timeoutMilliseconds);
            // AutoFlush is off, so the final Flush actually pushes the lines. A failure there also
            // returns false.
            using var writer = new StreamWriter(client, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = false
            };
            foreach (var arg in args)
            {
                if (arg is null)
                {
                    continue;
                }
                // One record per LINE: a line break inside an argument is dropped, never a split.
                var sanitized = arg.Replace("\r", "").Replace("\n", "");
                writer.WriteLine(sanitized);
            }
            writer.Flush();
            // True means the lines were written and flushed. It does not mean the receiving
            // handler ran.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start a background listener that invokes <paramref name="onArrived"/> for every argv line set
    /// a second instance sends. No-op when this process is not the first instance.
    /// </summary>
    public void StartListening(Action<IReadOnlyList<string>> onArrived)
    {
        if (!_isFirst)
        {
            return;
        }
        if (onArrived is null)
        {
            return;
        }

        // The lock keeps concurrent calls from starting two listener threads. Only the first
        // callback is ever used, and later calls do nothing.
        lock (_lock)
        {
            if (_listenerThread is not null || _disposed)
            {
                return;
            }
            _stopListening = false;
            // As a background thread, the listener never keeps the process alive on exit.
            _listenerThread = new Thread(() => ListenLoop(onArrived)) { IsBackground = true };
            _listenerThread.Start();
        }
    }

    private void ListenLoop(Action<IReadOnlyList<string>> onArrived)
    {
        while (!_stopListening && !_disposed)
        {
            try
            {
                // A fresh server instance serves each connection and is disposed afterwards. The
                // loop then builds the next one.
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                if (!_stopListening && !_disposed)
                {
                    server.WaitForConnection();
                }
                if (_stopListening || _disposed)
                {
                    break;
                }

                using var reader = new StreamReader(server, Encoding.UTF8);
                var received = new List<string>();
                string? line;
                // Lines are read until the sender closes its end. Empty lines are dropped, so an
                // argument emptied by removing its line breaks never arrives.
                while ((line = reader.ReadLine()) is not null)
                {
                    if (line.Length > 0)
                    {
                        received.Add(line);
                    }
                }

                // A connection that sends no lines, such as Dispose's wake-up, invokes nothing.
                if (received.Count > 0)
                {
                    try
                    {
                        onArrived(received);
                    }
                    catch
                    {
                        // Listener callback runs off the UI thread — a handler hiccup must not kill the pipe loop.
                    }
                }
            }
            catch
            {
                if (_stopListening || _disposed)
                {
                    break;
                }
                // Transient server failure — retry from the top so the next second-instance launch is not lost.
            }
        }
    }

    /// <summary>Release the mutex and stop the listener.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Both flags are set before the wake-up connection, so the listener breaks as soon as
        // WaitForConnection returns.
        _disposed = true;
        _stopListening = true;

        // Wake the blocked WaitForConnection so the listener falls out of its loop.
        try
        {
            using var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            wake.Connect(100);
        }
        catch
        {
            // No listener left to wake.
        }

        // The wait is capped at one second. A handler still running after that is left on its
        // background thread.
        _listenerThread?.Join(1000);

        try
        {
            _mutex.ReleaseMutex();
        }
        catch
        {
            // Mutex was never taken by this thread — that IS the duplicate-instance case, and fine.
        }
        _mutex.Dispose();
    }
}

/// <summary>Everything the app may be asked to do at startup, decided once from argv.</summary>
public class StartupPlan
{
    /// <summary>The command-line action, when one was given.</summary>
    public StartupAction Action { get; set; }

    /// <summary>The paths given on the command line, in order.</summary>
    public List<string> Paths { get; set; } = new();

    /// <summary>A requested archive format for a new archive.</summary>
    public string Format { get; set; } = string.Empty;

    /// <summary>True when a self-test was requested.</summary>
    public bool SelfTest { get; set; }

    /// <summary>Arguments that were not understood.</summary>
    public List<string> Unknown { get; set; } = new();
}
