
internal delegate void CompletionCallback(bool success);
