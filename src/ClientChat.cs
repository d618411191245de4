/*
 * Keeps up to the last 100 chat messages received as JSON and opens a chat window when a message
 * from "tech" arrives while no window is open. The whole transcript is redrawn after every
 * incoming message. Typed replies and the user closing the window are reported to the owner
 * through the send callback as anonymous objects with an action field. After Dispose, incoming
 * messages are ignored and nothing more is sent.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static PrivaFen.Theme;

namespace PrivaFen;

/// <summary>A chat with the technician in its own window; replies go out
/// through the send callback supplied by the owner.</summary>
internal sealed class ClientChat : IDisposable {
    private record Message(string From, string Author, string Text, long Time);
    private readonly Form owner;
    private readonly Func<object, Task> send;
    private readonly List<Message> messages = [];
    private Form? window;
    private RichTextBox? transcript;
    private bool disposed;
    public ClientChat(Form owner, Func<object, Task> send) { this.owner = owner; this.send = send; }
    /// <summary>
    /// Exceptions from the callback are swallowed so a failed send never escapes the async event
    /// handlers that await this.
    /// </summary>
    private async Task Send(object value) { try { if (!disposed) await send(value); } catch { } }

    /// <summary>
    /// Each element must carry from, author, text and time properties, or GetProperty throws; null
    /// strings become empty.
    /// </summary>
    public void Receive(System.Text.Json.JsonElement m) {
        if (disposed) return;
        string from = m.GetProperty("from").GetString() ?? "";
        messages.Add(new(from, m.GetProperty("author").GetString() ?? "",
            m.GetProperty("text").GetString() ?? "", m.GetProperty("time").GetInt64()));
        // The 101st message pushes out the oldest, so the list never holds more than 100.
        if (messages.Count > 100) messages.RemoveAt(0);
        // Messages from other senders arriving first are only stored, and they show up once the
        // window opens. After the user closes it, the next tech message reopens it with the kept
        // history.
        if (window is null && from == "tech") Open();   // a tech's first reply opens the window
        Render();
    }

    /// <summary>
    /// Rebuilds the text from scratch each time, and does nothing while no window is open.
    /// </summary>
    private void Render() {
        if (transcript is null) return;
        transcript.Clear();
        var nameFont = Font(12, FontStyle.Bold);
        var textFont = Font(12);
        var timeFont = Font(9);
        Message? previous = null;
        foreach (var m in messages) {
            // A new name and time header starts when the sender or author changes or more than
            // 300,000 ms separate two messages. For example, messages 4 minutes apart share one
            // header, while 6 minutes apart get a blank line and a fresh header.
            if (previous is null || previous.From != m.From || previous.Author != m.Author || m.Time - previous.Time > 5 * 60_000) {
                if (previous is not null) transcript.AppendText("\n");
                transcript.SelectionFont = nameFont; transcript.SelectionColor = Ink;
                transcript.AppendText(m.Author + "  ");
                transcript.SelectionFont = timeFont; transcript.SelectionColor = Muted;
                // Invariant culture keeps the AM/PM designators the same on every locale.
                transcript.AppendText(DateTimeOffset.FromUnixTimeMilliseconds(m.Time).LocalDateTime.ToString("M/d/yy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) + "\n");
            }
            transcript.SelectionFont = textFont; transcript.SelectionColor = Ink;
            transcript.AppendText(m.Text + "\n");
            previous = m;
        }
        transcript.SelectionStart = transcript.TextLength;
        transcript.ScrollToCaret();
    }

    private void Open() {
        var f = new Form {
            Text = "FentaTra · Technician chat", ClientSize = new(600, 560), MinimumSize = new(440, 400),
            StartPosition = FormStartPosition.CenterScreen, Font = Font(12), BackColor = Paper,
        };
        window = f;
        try { f.Icon = owner.Icon; } catch { }
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        // Rows are the heading, the transcript filling the rest, an 86-pixel input and a 50-pixel
        // button row.
        layout.RowStyles.Add(new(SizeType.Absolute, 86));
        layout.RowStyles.Add(new(SizeType.Absolute, 50));
        layout.Controls.Add(Label("Message from your technician", 16, true, max: 440), 0, 0);
        transcript = new() { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = Font(12) };
        layout.Controls.Add(transcript, 0, 1);
        var input = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 2000, Font = Font(12), Margin = new(0, 10, 0, 8) };
        layout.Controls.Add(input, 0, 2);
        var reply = Button("Send reply");
        reply.Dock = DockStyle.Right;
        reply.Click += async (_, _) => {
            string text = input.Text.Trim();
            // Blank or whitespace-only input is ignored. The box is cleared before awaiting, and
            // the reply is not added to the transcript here.
            if (text.Length == 0) return;
            input.Clear();
            await Send(new { action = "chatSend", text });
        };
        layout.Controls.Add(reply, 0, 3);
        f.Controls.Add(layout);
        f.FormClosed += async (_, _) => {
            // Clearing the fields makes Render a no-op and lets a later tech message open a new
            // window.
            window = null; transcript = null; f.Dispose();
            // During Dispose the flag is already set, so chatClosed goes out only when the user
            // closes the window.
            if (!disposed) await Send(new { action = "chatClosed" });
        };
        f.Show(); f.Activate();
    }

    /// <summary>
    /// The flag is set before Close so the FormClosed handler does not send chatClosed.
    /// </summary>
    public void Dispose() { disposed = true; window?.Close(); messages.Clear(); }
}
