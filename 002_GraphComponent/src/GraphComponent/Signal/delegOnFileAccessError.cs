/*
 * Declares a callback type whose handlers receive a single Exception object.
 */
using System;
namespace GraphComponent.Signal
{
	
	public delegate void delegOnFileAccessError(Exception ex);
}
