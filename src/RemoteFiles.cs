using System.IO;
using System.Text.Json;
namespace PrivaFen;
// One-at-a-time local file manager for the existing support channel.
sealed class RemoteFiles(Func<object, Task> send, CancellationToken token) : IDisposable
{
	/// <summary>
	/// Next is the entry index where the following page starts, or null when this page reached the
	/// end of the folder.
	/// </summary>
	record Listing(string Path, string Parent, List<Entry> Entries, int? Next);
	record Entry(string name, string path, string kind, long? size);
	readonly SemaphoreSlim gate = new(1, 1);
	FileStream? stream;
	string id = "", temporary = "", destination = "";
	long size, position; bool upload;

	static string LocalPath(string value)
		// A remote client must never make this process access SMB/UNC shares or
		// device namespaces. Only normal local drive paths are accepted.
		{ if (value.Length < 3 || value.Length > 4096 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] != '\\' || value[2..].Contains(':') || value.IndexOfAny(['\0', '*', '?']) >= 0) throw new IOException("Choose a local drive path."); string path = Path.GetFullPath(value); string root = path[..3]; var drive = new DriveInfo(root); if (drive.DriveType is DriveType.NoRootDirectory or DriveType.Unknown or DriveType.Network) throw new IOException("Only local drives are available."); for (string current = path; current.Length > 3; current = Path.GetDirectoryName(current) ?? path[..3]) if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders and files cannot be opened by the file browser."); return path; }
	// Transfer requests are handled sequentially. Requests for a transfer id
	// other than the active one are ignored.
	public async Task Handle(JsonElement m)
	{
		string type = m.GetProperty("type").GetString()!;
		if (type is "fsList") { string request = m.GetProperty("requestId").GetString()!; try { string path = m.GetProperty("path").GetString()!; int offset = m.GetProperty("offset").GetInt32(); var listing = await Task.Run(() => List(path, offset, token), token); token.ThrowIfCancellationRequested(); await send(new { type = "fsListing", requestId = request, path = listing.Path, parent = listing.Parent, entries = listing.Entries, next = listing.Next }); } catch (OperationCanceledException) { return; } catch (Exception ex) { if (!token.IsCancellationRequested) await send(new { type = "fsListError", requestId = request, text = Friendly(ex) }); } return; }
		string incoming = m.GetProperty("transferId").GetString()!;
		// One gate serializes every transfer message, so the single stream, position and temporary
		// name are never touched by two requests at once.
		await gate.WaitAsync(token);
		try
		{
			switch (type)
			{
				case "fsUpload" or "fsDownload":
					// Starting a new transfer cancels the old controller-side state.
					Cleanup(); id = incoming; string path = LocalPath(m.GetProperty("path").GetString()!); upload = type == "fsUpload"; position = 0;
					if (upload)
					{
						// Upload into a hidden sibling so a cancelled/broken transfer
						// never leaves a partial payload under the requested name.
						size = m.GetProperty("size").GetInt64(); if (size < 0) throw new IOException("Invalid file size."); destination = path;
						// Uploads never overwrite: existing files and folders are rejected.
						if (File.Exists(path) || Directory.Exists(path)) throw new IOException("A file with that name already exists. Choose another upload name.");
						// The temporary name is random and created with CreateNew, so it cannot
						// collide with or replace an existing file in the target folder.
						temporary = Path.Combine(Path.GetDirectoryName(path)!, ".limitless-" + Guid.NewGuid().ToString("N") + ".part");
						stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
					}
					else { stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous); size = stream.Length; }
					await send(new { type = "fsReady", transferId = id, size, name = Path.GetFileName(path) });
					break;
				// Messages carrying a stale transfer id fall through silently here; only fsUpload
				// and fsDownload may replace the active id.
				case var _ when incoming != id: break;
				case "fsCancel": Cleanup(); break;
				// After a finish, cancel or error, Cleanup has cleared the stream, so further
				// chunks for that id are reported as a closed transfer.
				case var _ when stream is null: throw new IOException("Transfer is closed.");
				case "fsChunk" when upload:
					// Chunks must arrive strictly in order: each offset has to equal the byte
					// count already written.
					if (m.GetProperty("offset").GetInt64() != position) throw new IOException("Transfer position mismatch.");
					byte[] chunk = Convert.FromBase64String(m.GetProperty("data").GetString()!);
					// Empty chunks are rejected, and a chunk may not push the total past the
					// announced size, so at most size bytes are ever written.
					if (chunk.Length == 0 || chunk.Length > 65536 || position + chunk.Length > size) throw new IOException("Invalid transfer chunk.");
					await stream.WriteAsync(chunk, token); position += chunk.Length; await send(new { type = "fsAck", transferId = id, offset = position }); break;
				// Finish is accepted only once exactly the announced size has arrived; an earlier
				// finish reaches the default case and aborts the transfer.
				case "fsFinish" when upload && position == size:
					// Flush the bytes before moving them under the requested name.
					await stream.FlushAsync(token); stream.Dispose(); stream = null; token.ThrowIfCancellationRequested();
					// A same-name file created meanwhile aborts the move instead of
					// being overwritten.
					File.Move(temporary, destination, false); temporary = ""; string complete = id; Cleanup(); await send(new { type = "fsDone", transferId = complete }); break;
				case "fsPull" when !upload:
					// One chunk is read per request, so no read-ahead buffer accumulates.
					byte[] buffer = new byte[65536]; int read = await stream.ReadAsync(buffer, token);
					// A zero-byte read before the recorded length was sent means the file shrank
					// after it was opened.
					if (read == 0) { if (position != size) throw new IOException("File changed during transfer."); string finished = id; Cleanup(); await send(new { type = "fsDone", transferId = finished }); break; }
					// Growth is detected as soon as the running total exceeds the length recorded
					// at open; with a size of 100000, reads of 65536 and 34464 end exactly at
					// size.
					long chunkOffset = position; position += read; if (position > size) throw new IOException("File changed during transfer.");
					await send(new { type = "fsChunk", transferId = id, offset = chunkOffset, data = Convert.ToBase64String(buffer, 0, read) }); break;
				default: throw new IOException("Unexpected transfer request.");
			}
		}
		catch (OperationCanceledException) { Cleanup(); }
		catch (Exception ex) { Cleanup(); if (!token.IsCancellationRequested) await send(new { type = "fsError", transferId = incoming, text = Friendly(ex) }); }
		finally { gate.Release(); }
	}

	static Listing List(string path, int offset, CancellationToken token)
	{
		// Page instead of returning/sending a whole volume's tree. The filesystem
		// enumerator is also lazy, avoiding a large materialized entry list.
		if (offset < 0) throw new IOException("Invalid folder page.");
		List<Entry> entries = [];
		int? next = null; const int pageSize = 200;
		if (path.Length == 0)
			// The blank path lists the local drives, not the current working directory.
			{ foreach (var drive in DriveInfo.GetDrives()) if (drive.DriveType is not (DriveType.NoRootDirectory or DriveType.Unknown or DriveType.Network)) entries.Add(new(drive.Name, drive.Name, "drive", null)); return new("", "", entries, null); }
		path = LocalPath(path); var directory = new DirectoryInfo(path); int seen = 0;
		// Do not interpret the browser path as a filename wildcard, and skip no
		// entries because of their attributes.
		foreach (var item in directory.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = false }))
		{
			token.ThrowIfCancellationRequested();
			// Offsets count every enumerated entry, including ones that later fail to describe, so
			// page boundaries stay stable across requests.
			if (seen++ < offset) continue;
			// The 201st entry past the offset only proves more exist; with offset 0, next becomes
			// 200 and that entry is listed on the following page.
			if (entries.Count == pageSize) { next = seen - 1; break; }
			// Entries whose attributes or length cannot be read are skipped rather than failing
			// the whole page.
			try { bool isDirectory = (item.Attributes & FileAttributes.Directory) != 0; entries.Add(new(item.Name, item.FullName, isDirectory ? "folder" : "file", isDirectory ? null : ((FileInfo)item).Length)); }
			catch (UnauthorizedAccessException) { } catch (IOException) { }
		}
		// A drive root has no parent, so its parent is blank, which lists the drives.
		return new(path, Directory.GetParent(path)?.FullName ?? "", entries, next);
	}

	/// <summary>
	/// Only IOException messages are passed through; these include the messages thrown by this
	/// class.
	/// </summary>
	static string Friendly(Exception ex) => ex is UnauthorizedAccessException ? "Windows denied access to this location." : ex is DirectoryNotFoundException ? "This folder is unavailable." : ex is FileNotFoundException ? "This file is unavailable." : ex is IOException ? ex.Message : "The file operation could not finish.";

	void Cleanup()
	{
		stream?.Dispose(); stream = null;
		if (temporary.Length > 0)
			// Upload data lives in its sibling temporary until the finish request
			// moves it. A pre-move error must therefore remove this invisible payload.
			try { File.Delete(temporary); } catch { }
		temporary = "";
		destination = "";
		id = "";
	}
	public void Dispose() => Cleanup();
}
