/*
 * The frame rules that forwarding rests on, and the listener surviving a bad frame.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using Ixvidor.Ipc.Internal;

namespace Ixvidor.Ipc.Tests;

public sealed class IpcProtocolTests
{
    /// <summary>
    /// The argument can vary, so one test can push the envelope past the payload limit.
    /// </summary>
    private static ActivationEnvelope Envelope(string argument = "a")
        => new(IpcProtocol.Version, ActivationKind.File, [argument], ["/f"], "myapp://x");

    /// <summary>
    /// Writes a four-byte little-endian length and then UTF-8 JSON, and the length may disagree
    /// with the body so that each read rejection can be provoked.
    /// </summary>
    private static MemoryStream Frame(int length, string json)
    {
        var stream = new MemoryStream();
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        stream.Write(header);
        stream.Write(Encoding.UTF8.GetBytes(json));
        // The stream is rewound so that ReadAsync starts at the header.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task WriteThenRead_KeepsTheEnvelopeInALittleEndianCamelCaseFrame()
    {
        var stream = new MemoryStream();
        await IpcProtocol.WriteAsync(stream, Envelope(), default);

        var bytes = stream.ToArray();
        // The header counts only the payload: a 100-byte JSON body gives a header of 100 and a
        // 104-byte stream.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        Assert.Contains("\"filePaths\":[\"/f\"]", Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
        stream.Position = 0;
        var read = await IpcProtocol.ReadAsync(stream, default);
        // The round trip keeps every field, and the version written is 1.
        Assert.Equal((1, ActivationKind.File, "a", "/f", "myapp://x"),
            (read!.Version, read.Kind, Assert.Single(read.Arguments), Assert.Single(read.FilePaths), read.Uri));
    }

    [Fact]
    public async Task Write_OversizedEnvelopeWritesNothing()
    {
        var stream = new MemoryStream();

        // An argument of MaxPayloadBytes characters exceeds the limit once serialized, and the
        // check fails before any byte is written, so the stream stays empty.
        await Assert.ThrowsAsync<InvalidDataException>(
            () => IpcProtocol.WriteAsync(stream, Envelope(new string('x', IpcProtocol.MaxPayloadBytes)), default).AsTask());
        Assert.Equal(0, stream.Length);
    }

    /// <summary>
    /// The rows are a zero length, a negative one, one past the maximum, a 4-byte JSON null and a
    /// 13-byte object claiming version 2, and each must raise InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(-1, "")]
    [InlineData(IpcProtocol.MaxPayloadBytes + 1, "")]
    [InlineData(4, "null")]
    [InlineData(13, "{\"version\":2}")]
    public async Task Read_RejectsBadLengthsNullJsonAndOtherVersions(int length, string json)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => IpcProtocol.ReadAsync(Frame(length, json), default).AsTask());
    }

    [Fact]
    public async Task Read_CleanCloseIsNullAndCloseMidHeaderThrows()
    {
        // An empty stream is a clean close between frames and reads as null, which ends
        // ListenAsync's read loop; two bytes of a four-byte header throw instead.
        Assert.Null(await IpcProtocol.ReadAsync(new MemoryStream(), default));
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => IpcProtocol.ReadAsync(new MemoryStream([1, 0]), default).AsTask());
    }

    [Fact]
    public async Task Listener_SurvivesABadFrameAndCarriesFilesUriAndArguments()
    {
        var identity = new IpcIdentity(TestHost.NewId());
        var transport = new IpcTransport(identity);
        var received = new TaskCompletionSource<ActivationRequest>();
        var ready = new TaskCompletionSource();
        using var stop = new CancellationTokenSource();
        // Only the first request completes the source; TrySetResult ignores any later ones.
        var listening = transport.ListenAsync((request, _) => { received.TrySetResult(request); return ValueTask.CompletedTask; }, ready, stop.Token);
        // ready completes once the server stream exists, so the raw client below has an endpoint
        // to connect to.
        await ready.Task;

        await using (var client = new NamedPipeClientStream(".", identity.PipeName, PipeDirection.Out))
        {
            await client.ConnectAsync(5000);
            // A zero-length frame is rejected, so the listener drops this connection and
            // disconnects, which frees its single server instance for the next client.
            await Frame(0, "").CopyToAsync(client);
        }

        var file = Path.GetTempFileName();
        // A valid request after the bad frame shows the listener went back to accepting.
        await transport.SendAsync(ActivationRequest.FromArguments([file, "myapp://open?x=1"]), default);
        var request = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ActivationKind.File, request.Kind);
        Assert.Equal([file], request.FilePaths);
        Assert.Equal(new Uri("myapp://open?x=1"), request.Uri);
        Assert.Equal([file, "myapp://open?x=1"], request.Arguments);
        stop.Cancel();
        // Cancelling is the loop's only exit, and it surfaces as an OperationCanceledException
        // because the catch filter stops catching once the token is cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listening);
    }
}
