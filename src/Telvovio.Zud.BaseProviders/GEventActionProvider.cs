using System;
using System.Collections;
using Telvovio.Services.EventProcessorInterface;

namespace Telvovio.Zud.BaseProviders
{
	/// <summary>
	/// Predek akci procesoru udalosti: udalost, ktera akci vyvolala, a parametry akce
	/// </summary>
	public abstract class GEventActionProvider
	{
		protected GEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters, string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder, object context)
		{
			// akce transakcnich protokolu parametry udalosti nepouzivaji
		}

		public abstract void Run();
	}
}
