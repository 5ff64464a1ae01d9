
internal delegate TResult ValueFactory<out TResult>();
