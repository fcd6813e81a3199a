/*
 * Declares one bool callback that receives an Actor, one of its Events and untyped client data.
 */
using System;

namespace MultiTerrain.Log
{
	public interface IObserver
	{
		bool BeNotified( Actor subject, Actor.Events e, object clientData );
	}
}
