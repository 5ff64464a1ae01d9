/*
 * Abstract base class whose subclasses must handle a Command and implement Reset.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

internal abstract class CommandHandlerBase
{
	
	public abstract void HandleCommand(Command command);
	
	public abstract void Reset();
}
