internal delegate void ChangeEventHandler<T0, T1>(T0 sender, T1 args);
