using AlriVio.Agent.Common;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

public class RecordingRetryTrackerTests
{
    [Fact]
    public async Task A_failed_recording_upload_is_retried_from_the_state_file_until_the_server_takes_it()
    {
        using var state = new PreservedFile(Constants.RecordingRetryStatePath);
        Directory.CreateDirectory(Constants.StateDir); // a clean machine has no state folder until the service starts
        // Removed so that the state file holds only the entry recorded below.
        File.Delete(Constants.RecordingRetryStatePath);
        // Captured by the answer lambda; changing it between runs turns the server from refusing
        // into accepting.
        var status = 503;
        using var cp = new TestControlPlane { Answer = _ => (status, "{}") };
        var recording = Path.Combine(Path.GetTempPath(), $"rec-{Guid.NewGuid():N}.mp4");
        // The byte 250 is above 127, so the body must travel as raw bytes for the comparison to
        // hold.
        var bytes = new byte[] { 0, 1, 2, 3, 250 };
        File.WriteAllBytes(recording, bytes);
        const string path = "/api/v2/remote/agents/a1/sessions/s1/recording";
        try
        {
            RecordingRetryTracker.Record("s1", recording, "HTTP 500");
            var tracker = new RecordingRetryTracker();

            await tracker.RunAsync("a1", "tok"); // refused: kept
            status = 200;
            await tracker.RunAsync("a1", "tok"); // taken: done
            await tracker.RunAsync("a1", "tok"); // nothing left to send

            var uploads = cp.Requests.Where(r => r.Path == path).ToList();
            // Two uploads: the refused one and the accepted one. The third run sends nothing
            // because the entry went after the 200.
            Assert.Equal(2, uploads.Count);
            Assert.All(uploads, u => Assert.Equal("Bearer tok", u.Authorization));
            Assert.Equal(bytes, uploads[1].Body);
        }
        finally { File.Delete(recording); }
    }
}
