/*
 * Drives the generation pipeline against a local server that checks the key and holds a credit
 * balance. The server records the calls it gets, and the tests read those calls and the balance.
 * `TripoPipeline.Generate` does not throw on failure. It leaves the outcome on the `TripoJob`:
 * Error, Status, Steps, Credits and ResultFile. One test runs the full image-to-model chain and
 * imports the downloaded file. The other runs rejected requests, each ending with a readable
 * error.
 */
using WelreTo.Core.IO;
using WelreTo.Core.Tripo;
using TripoServer;

namespace WelreTo.Core.Tests;

public class TripoTests
{
    const string Key = "tsk_test_key";

    static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public async Task GenerationChainDownloadsAnImportableModel()
    {
        // The server starts with 100 credits, and the client sends its requests to the server's
        // URL.
        using var server = new TripoStandIn(Key, balance: 100);
        using var client = new TripoClient(Key, server.Url);
        string dir = Dir();
        string image = Path.Combine(dir, "chair.png");
        File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 });

        var job = new TripoJob { Title = "Red Chair" };
        await TripoPipeline.Generate(client, job, new TripoOptions { Input = TripoInput.Image, ImagePath = image, SmartUv = true }, dir);
        Assert.Null(job.Error);
        Assert.True(job.Done);
        Assert.Equal(new[] { "Upload", "Generate", "Smart UV", "Download" }, job.Steps);
        Assert.Equal(25m, job.Credits);                          // textured generation 20 + UV pass 5
        // The balance check reads 100 - 25 = 75 credits left after the job.
        Assert.Equal(75m, (await client.GetBalance()).Balance);
        // The file name begins with the title lowercased and joined by an underscore, followed by
        // more text.
        Assert.StartsWith("red_chair_", Path.GetFileName(job.ResultFile));
        Assert.Contains("POST /v3/mesh/uv", server.Calls);
        var model = ModelImporter.Import(job.ResultFile!);
        // The imported model has one mesh, whose face count halved is 6, which proves the download
        // is a real importable model.
        Assert.Equal(6, Assert.Single(model.Meshes).Mesh.Faces.Count / 2);
    }

    [Fact]
    public async Task FailuresEndTheJobWithAReason()
    {
        // Without a server URL, a key without the expected prefix fails in the constructor with
        // code 1000, before any request is made.
        Assert.Equal(1000, Assert.Throws<TripoException>(() => new TripoClient("sk_wrong")).Code);
        using var server = new TripoStandIn(Key, balance: 15);
        string dir = Dir();

        // This key has the right prefix but the server does not know it, so the job ends with a
        // message and status "failed" instead of an exception.
        using (var wrong = new TripoClient("tsk_other", server.Url))
        {
            var job = new TripoJob { Title = "x" };
            await TripoPipeline.Generate(wrong, job, new TripoOptions { Prompt = "a lamp" }, dir);
            Assert.Equal("Invalid Tripo API key (it starts with tsk_). Check it in the Tripo page.", job.Error);
            Assert.Equal("failed", job.Status);
        }
        using var client = new TripoClient(Key, server.Url);
        var empty = new TripoJob { Title = "x" };
        // A prompt that is only whitespace is rejected as empty.
        await TripoPipeline.Generate(client, empty, new TripoOptions { Prompt = " " }, dir);
        Assert.Equal("Write a prompt first.", empty.Error);

        // 15 credits pay an untextured model (10) but not a textured one (20).
        var poor = new TripoJob { Title = "x" };
        await TripoPipeline.Generate(client, poor, new TripoOptions { Prompt = "a lamp" }, dir);
        Assert.Equal("Not enough Tripo credits.", poor.Error);
        // A refused job leaves no result file.
        Assert.Null(poor.ResultFile);
        var plain = new TripoJob { Title = "lamp" };
        // Turning texture off lowers the cost to 10, within the 15 credits.
        await TripoPipeline.Generate(client, plain, new TripoOptions { Prompt = "a lamp", Texture = false }, dir);
        Assert.Null(plain.Error);
        Assert.True(File.Exists(plain.ResultFile));

        var multi = new TripoJob { Title = "x" };
        string front = Path.Combine(dir, "front.png"); File.WriteAllBytes(front, new byte[] { 1, 2, 3 });
        // Only the front view is set and the other three are null, so there are too few views.
        await TripoPipeline.Generate(client, multi, new TripoOptions { Input = TripoInput.Multiview, Views = new[] { front, null!, null!, null! } }, dir);
        Assert.Equal("Multiview needs at least 2 views.", multi.Error);
    }
}
