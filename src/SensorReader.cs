using System.Diagnostics;
using System.Text.Json;
namespace PrivaFen;
// Reads hardware sensors through a fixed subprocess of this executable and
// returns its compact JSON report.
static class SensorReader
{
	// Stop after 20 s so the caller receives an ordinary failure report.
	public static async Task<string> Collect(CancellationToken token)
	{
		// Linking keeps caller cancellation distinct from the 20 s timeout, which the filters
		// below rely on.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
		timeout.CancelAfter(TimeSpan.FromSeconds(20));
		using var process = new Process{StartInfo=new(Program.Self,"--read-sensors"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}};
		try
		{
			process.Start();
			// Killing the whole tree also ends any helper the child started, so the pipes close
			// and the pending reads complete.
			using var kill = timeout.Token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
			// Drain both pipes while the timeout is racing. Sequential reads can
			// deadlock if the child produces enough stderr to fill that pipe.
			var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
			var error = process.StandardError.ReadToEndAsync(timeout.Token);
			await process.WaitForExitAsync(timeout.Token);
			string value = await output; await error;
			// An oversized report is treated as a failure so the caller never forwards more than
			// 24000 characters.
			if (process.ExitCode != 0 || value.Length > 24_000) throw new IOException("Sensor reader failed");
			return value;
		}
		catch (OperationCanceledException) when (!token.IsCancellationRequested)
		{
			// The Kill callback owns cleanup; return a bounded, local-only
			// diagnostic instead of a transport-level invocation timeout.
			return "{\"rows\":[],\"message\":\"Sensor reader timed out; hardware provider did not respond.\"}";
		}
		catch (Exception ex) when (!token.IsCancellationRequested) { return JsonSerializer.Serialize(new{rows=Array.Empty<object>(),message=ex.Message}); }
	}
}
