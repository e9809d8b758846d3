namespace EVRARO;

using System.IO;
using System.IO.Pipes;
using System.Text;

/// <summary>파이프에 온 기별을 한 줄씩 읽어 넘긴다. 연결마다 한 기별이고, 읽지 못한 줄은 버린다.</summary>
public sealed class PipeListener : IDisposable {
  readonly string _name;
  readonly Action<ToolMessage> _onMessage;
  readonly CancellationTokenSource _stop = new();

  public PipeListener(string pipeName, Action<ToolMessage> onMessage) {
    _name = pipeName;
    _onMessage = onMessage;
    _ = Task.Run(ListenAsync);
  }

  async Task ListenAsync() {
    while (!_stop.IsCancellationRequested) {
      try {
        // The maximum instance count lets the next server be created while another instance of
        // this name still exists.
        using var server = new NamedPipeServerStream(_name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
        using var reader = new StreamReader(server, new UTF8Encoding(false));
        // One line is read per connection. The server is then disposed and the loop opens a new
        // one.
        if (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line && ToolMessage.TryParse(line, out var message))
          _onMessage(message);
      } catch (OperationCanceledException) {
        return;
      } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
        CrashGuard.Log("pipe " + _name, exception);
        try {
          // The 500 ms pause keeps a lasting pipe error from spinning the loop.
          await Task.Delay(500, _stop.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) {
          return;
        }
      }
    }
  }

  public void Dispose() {
    if (_stop.IsCancellationRequested)
      return;
    _stop.Cancel();
  }
}
