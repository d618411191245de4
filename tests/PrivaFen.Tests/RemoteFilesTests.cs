namespace PrivaFen.Tests;

/// <summary>Runs with MONO_IOMAP=all in a folder whose C: folder stands in for drive C:.</summary>
public class RemoteFilesTests {
    readonly List<JsonElement> sent = [];
    readonly RemoteFiles files;
    public RemoteFilesTests() => files = new(v => { sent.Add(JsonSerializer.SerializeToElement(v)); return Task.CompletedTask; }, default);

    JsonElement Handle(string json) { files.Handle(JsonDocument.Parse(json.Replace('\'', '"')).RootElement).Wait(); return sent[^1]; }
    static string Folder() { string name = "C:/box-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(name); return name; }

    [Fact]
    public void BlankPathListsDrivesAndOtherPathsMustBeLocalDrivePaths() {
        JsonElement drives = Handle("{'type':'fsList','requestId':'a','path':'','offset':0}");
        Assert.Equal("fsListing", drives.GetProperty("type").GetString());
        Assert.All(drives.GetProperty("entries").EnumerateArray(), e => Assert.Equal("drive", e.GetProperty("kind").GetString()));
        foreach (string path in new[] { "box", "\\\\\\\\server\\\\share" }) {
            JsonElement error = Handle("{'type':'fsList','requestId':'b','path':'" + path + "','offset':0}");
            Assert.Equal("fsListError", error.GetProperty("type").GetString());
            Assert.Equal("Choose a local drive path.", error.GetProperty("text").GetString());
        }
    }

    [Fact]
    public void FoldersListInPagesOf200() {
        string folder = Folder();
        for (int i = 0; i < 201; i++) File.WriteAllText(folder + "/" + i, "");
        string path = folder.Replace("/", "\\\\");
        JsonElement first = Handle("{'type':'fsList','requestId':'a','path':'" + path + "','offset':0}");
        Assert.Equal(200, first.GetProperty("entries").GetArrayLength());
        Assert.Equal(200, first.GetProperty("next").GetInt32());
        JsonElement second = Handle("{'type':'fsList','requestId':'a','path':'" + path + "','offset':200}");
        Assert.Equal(1, second.GetProperty("entries").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, second.GetProperty("next").ValueKind);
    }

    [Fact]
    public void UploadsRejectExistingNamesDisorderAndEarlyFinishLeavingNoPartialFile() {
        string folder = Folder(), path = folder.Replace("/", "\\\\");
        File.WriteAllText(folder + "/taken", "");
        Assert.Equal("A file with that name already exists. Choose another upload name.",
            Handle("{'type':'fsUpload','transferId':'u','path':'" + path + "\\\\taken','size':4}").GetProperty("text").GetString());
        Handle("{'type':'fsUpload','transferId':'u','path':'" + path + "\\\\new','size':4}");
        Assert.Equal("Transfer position mismatch.", Handle("{'type':'fsChunk','transferId':'u','offset':2,'data':'YWI='}").GetProperty("text").GetString());
        // The failed transfer is over: its later chunks are ignored like any other stale id.
        int count = sent.Count;
        Handle("{'type':'fsChunk','transferId':'u','offset':0,'data':'YWI='}");
        Assert.Equal(count, sent.Count);
        Handle("{'type':'fsUpload','transferId':'v','path':'" + path + "\\\\new','size':4}");
        Handle("{'type':'fsChunk','transferId':'v','offset':0,'data':'YWI='}");
        Assert.Equal("Unexpected transfer request.", Handle("{'type':'fsFinish','transferId':'v'}").GetProperty("text").GetString());
        Assert.Equal(["taken"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
