/*
 * Launch arguments become an ActivationRequest.
 */
namespace Ixvidor.Ipc.Tests;

public sealed class ActivationRequestTests
{
    [Fact]
    public void FromArguments_FileBecomesFullPathAndArgumentsStayAsGiven()
    {
        // GetTempFileName creates an empty file, so the path exists and its relative form, taken
        // from the current directory, resolves back to the same full path that FilePaths must
        // hold.
        var file = Path.GetTempFileName();
        var relative = Path.GetRelativePath(Environment.CurrentDirectory, file);

        var request = ActivationRequest.FromArguments([relative, "--flag"]);

        Assert.Equal(ActivationKind.File, request.Kind);
        Assert.Equal([file], request.FilePaths);
        Assert.Equal([relative, "--flag"], request.Arguments);
        Assert.Null(request.Uri);
    }

    [Theory]
    [InlineData(ActivationKind.File, "<file>", "myapp://first")]
    [InlineData(ActivationKind.Uri, "/no/such/file", "myapp://first", "other://second")]
    public void FromArguments_FileBeatsUriAndTheFirstUriThatIsNoPathIsKept(ActivationKind kind, params string[] arguments)
    {
        var file = Path.GetTempFileName();

        var request = ActivationRequest.FromArguments(arguments.Select(a => a == "<file>" ? file : a).ToArray());

        Assert.Equal(kind, request.Kind);
        Assert.Equal(new Uri("myapp://first"), request.Uri);
    }
}
