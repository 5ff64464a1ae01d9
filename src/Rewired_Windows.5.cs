/*
 * Steps through a sequence of state-and-value pairs, exposing the latest pair through State and
 * Value. Each call to Advance reads one StateEntry into the enumerator's fields.
 */
using System;
using System.Collections; using System.Collections.Generic;
using System.Text; using System.Reflection;

using Rewired; using System.IO;

using UnityEngine; using System.Runtime.InteropServices; using System.Runtime.CompilerServices;
using System.Runtime.Serialization; using System.Threading;

using System.Linq; using System.Collections.ObjectModel; using System.ComponentModel;

using Microsoft.Win32.SafeHandles;
using System.Security; using System.Security.Permissions;


internal struct StateSequenceEnumerator<T0>:IDisposable
{
private TaskState state;
private T0 value;
private IEnumerator<StateEntry<T0>>enumerator;
private bool disposed;

public TaskState
State{get{return state;}}
public T0 Value{get{return value;}}

public StateSequenceEnumerator(IEnumerable<StateEntry<T0>>entries)
{state=TaskState.Idle;
value=default(T0);
enumerator=entries.GetEnumerator();
disposed=false;}

public bool Advance()
{if(!enumerator.MoveNext()){return true;}
StateEntry<T0>entry=enumerator.Current;
state=entry.State;
value=entry.Value;
return false;}

public void Dispose()
{Dispose(true);
GC.SuppressFinalize(this);}

private void Dispose(bool disposing)
{if(disposed){return;}
disposed=true;}

}

internal struct StateEntry
<T0>
{public TaskState
State;

public T0 Value;

public StateEntry(T0 value,
TaskState state)
{Value=value;
State=state;
}
}
