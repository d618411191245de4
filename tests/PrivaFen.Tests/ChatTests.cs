using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivaFen.Tests;

public class ChatTests {
    static JsonElement Message(string from, string author, string text, long time) =>
        JsonSerializer.SerializeToElement(new { type = "chat", from, author, text, time });
    static T Find<T>(Control c) where T : Control => c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x is not null)!;

    [Fact]
    public void TechMessageOpensTheWindowAndRepliesAndClosingGoOut() {
        List<string> sent = [];
        using var owner = new Form();
        using var chat = new ClientChat(owner, v => { sent.Add(JsonSerializer.Serialize(v)); return Task.CompletedTask; });
        Form? Window() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Technician chat"));
        chat.Receive(Message("client", "You", "Hello?", 0));
        Assert.Null(Window());
        chat.Receive(Message("tech", "Ann", "Hi", 60_000));
        chat.Receive(Message("tech", "Ann", "One moment", 360_000));
        chat.Receive(Message("tech", "Ann", "Back", 360_001 + 5 * 60_000));
        Form window = Window()!;
        var box = Find<RichTextBox>(window);
        string transcript = box.Text;
        // Within five minutes Ann's messages share a header; the one after that starts a new one.
        Assert.Equal(3, transcript.Split(["Ann  "], StringSplitOptions.None).Length);
        Assert.StartsWith("You  ", transcript);
        var input = Find<TextBox>(window);
        var reply = Find<Button>(window);
        // The title shows above the transcript, and the transcript, not the input, takes the spare height.
        Assert.True(Find<Label>(window).Bottom <= box.Top && box.Height > input.Height);
        input.Text = "   ";
        reply.PerformClick();
        Assert.Empty(sent);
        input.Text = " Yes, I see it ";
        reply.PerformClick();
        window.Close();
        Assert.Equal(["{\"action\":\"chatSend\",\"text\":\"Yes, I see it\"}", "{\"action\":\"chatClosed\"}"], sent);
    }
}
