// Stand-in for the sttp library, which no registry serves and which would outgrow its callers: a plain transport
// of JSON lines over TCP, in reverse connection: the subscriber listens, the publisher connects and retries.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace sttp;

public enum ServerCommand { Subscribe, UserCommand00, UserCommand02 }

public enum ServerResponse { Succeeded, UserResponse02 }

public sealed class SubscriberConnection
{
    internal SubscriberConnection(string connectionID, FrameChannel channel)
    {
        ConnectionID = connectionID;
        Channel = channel;
    }

    public string ConnectionID { get; }
    internal FrameChannel Channel { get; }
}

public class UserCommandArgs(ServerResponse response, ServerCommand command, byte[] buffer, int startIndex, int length) : EventArgs
{
    public ServerResponse Response { get; } = response;
    public ServerCommand Command { get; } = command;
    public byte[] Buffer { get; } = buffer;
    public int StartIndex { get; } = startIndex;
    public int Length { get; } = length;
}

// One line: a command, a response (with the command it answers) or, with neither, a measurement.
internal sealed record Frame(ServerCommand? Command = null, ServerResponse? Response = null, byte[]? Data = null, Guid SignalID = default, long Timestamp = 0, double Value = 0);

internal sealed class FrameChannel(TcpClient client) : IDisposable
{
    private readonly StreamWriter m_writer = new(client.GetStream()) { AutoFlush = true };

    public string RemoteEndPoint { get; } = client.Client.RemoteEndPoint?.ToString() ?? string.Empty;

    internal bool Send(Frame frame)
    {
        try
        {
            lock (m_writer)
                m_writer.WriteLine(JsonSerializer.Serialize(frame));

            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    // Hands each received frame on until the connection closes.
    internal void Receive(Action<Frame> handler)
    {
        try
        {
            using StreamReader reader = new(client.GetStream());

            while (reader.ReadLine() is { } line)
                handler(JsonSerializer.Deserialize<Frame>(line)!);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose() => client.Dispose();
}

public class DataPublisher : AdapterBase
{
    private CancellationTokenSource? m_cancellation;
    private FrameChannel? m_channel;

    public event EventHandler<EventArgs<Guid, string, string>>? ClientConnected;

    public ConcurrentDictionary<Guid, SubscriberConnection> ClientConnections { get; } = new();

    public virtual string MetadataTables { get; set; } = string.Empty;

    public override void Start()
    {
        string[] server = ParseKeyValuePairs(Settings["commandChannel"])["server"].Split(':');
        CancellationTokenSource cancellation = m_cancellation = new();

        Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    using TcpClient client = new();
                    await client.ConnectAsync(server[0], int.Parse(server[1]), cancellation.Token);
                    Serve(client);
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                {
                }

                await Task.Delay(1000, CancellationToken.None);
            }
        });
    }

    public override void Stop()
    {
        m_cancellation?.Cancel();
        m_channel?.Dispose();
    }

    public bool SendUserCommandResponse(Guid clientID, ServerResponse response, ServerCommand command, byte[] data) =>
        ClientConnections.TryGetValue(clientID, out SubscriberConnection? connection) && connection.Channel.Send(new Frame(command, response, data));

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        foreach (IMeasurement measurement in measurements)
        {
            // Here every measurement goes to every subscribed client, while the sttp publisher
            // sends a client only the measurements its subscription selects.
            foreach (SubscriberConnection connection in ClientConnections.Values)
                connection.Channel.Send(new Frame(Data: (measurement as BufferBlockMeasurement)?.Buffer, SignalID: measurement.ID, Timestamp: measurement.Timestamp, Value: measurement.Value));
        }
    }

    protected virtual void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
    }

    private void Serve(TcpClient client)
    {
        using FrameChannel channel = m_channel = new(client);
        Guid clientID = Guid.NewGuid();
        SubscriberConnection connection = new(channel.RemoteEndPoint, channel);
        OnStatusMessage(MessageLevel.Info, $"Connected to subscriber at {channel.RemoteEndPoint}");

        channel.Receive(frame =>
        {
            byte[] data = frame.Data ?? [];

            try
            {
                if (frame.Command != ServerCommand.Subscribe)
                {
                    HandleUserCommand(connection, frame.Command!.Value, data, 0, data.Length);
                    return;
                }

                ClientConnections[clientID] = connection;
                ClientConnected?.Invoke(this, new(clientID, connection.ConnectionID, Encoding.UTF8.GetString(data)));
                channel.Send(new Frame(ServerCommand.Subscribe, ServerResponse.Succeeded));
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Error, ex);
            }
        });

        ClientConnections.TryRemove(clientID, out _);
        OnStatusMessage(MessageLevel.Info, $"Disconnected from subscriber at {channel.RemoteEndPoint}");
    }
}

public class DataSubscriber : AdapterBase
{
    private TcpListener? m_listener;
    private FrameChannel? m_channel;

    public event EventHandler? ConnectionEstablished;
    public event EventHandler<EventArgs<ServerResponse, ServerCommand>>? ReceivedServerResponse;
    public event EventHandler<UserCommandArgs>? ReceivedUserCommandResponse;

    /// <summary>
    /// This stub only parses DataLossInterval, while the sttp subscriber restarts its connection
    /// when no data arrives within that many seconds.
    /// </summary>
    [ConnectionStringParameter, DefaultValue(10.0D)]
    public double DataLossInterval { get; set; }

    public override string Status => $"{base.Status}{"Connected:",27} {m_channel is not null}\n";

    public override void Start()
    {
        TcpListener listener = m_listener = new(IPAddress.Parse(Settings.GetValueOrDefault("interface", "0.0.0.0")), int.Parse(Settings["port"]));
        listener.Start();

        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;

                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public override void Stop()
    {
        m_listener?.Stop();
        m_channel?.Dispose();
    }

    public bool SendServerCommand(ServerCommand command, byte[] data) => m_channel?.Send(new Frame(command, Data: data)) ?? false;

    public bool SendServerCommand(ServerCommand command, string message) => SendServerCommand(command, Encoding.UTF8.GetBytes(message));

    private void Serve(TcpClient client)
    {
        using FrameChannel channel = m_channel = new(client);
        OnStatusMessage(MessageLevel.Info, $"Connection established with publisher at {channel.RemoteEndPoint}");
        ConnectionEstablished?.Invoke(this, EventArgs.Empty);
        // The subscribe command here carries only the adapter name, while the sttp subscriber
        // sends its subscription settings, such as its filter expression.
        SendServerCommand(ServerCommand.Subscribe, Name);

        channel.Receive(frame =>
        {
            byte[] data = frame.Data ?? [];

            try
            {
                if (frame is { Response: { } response, Command: { } command })
                {
                    ReceivedServerResponse?.Invoke(this, new(response, command));

                    if (response != ServerResponse.Succeeded)
                        ReceivedUserCommandResponse?.Invoke(this, new(response, command, data, 0, data.Length));

                    return;
                }

                MeasurementKey key = MeasurementKey.LookUpBySignalID(frame.SignalID);

                if (key == MeasurementKey.Undefined)
                    key = new MeasurementKey(frame.SignalID, key.Source, 0, string.Empty);

                Measurement measurement = frame.Data is null ? new Measurement() : new BufferBlockMeasurement(data, 0, data.Length);
                measurement.Metadata = key.Metadata;
                measurement.Timestamp = frame.Timestamp;
                measurement.Value = frame.Value;
                OnNewMeasurements([measurement]);
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Error, ex);
            }
        });

        Interlocked.CompareExchange(ref m_channel, null, channel);
        OnStatusMessage(MessageLevel.Info, $"Connection to publisher at {channel.RemoteEndPoint} closed");
    }
}
