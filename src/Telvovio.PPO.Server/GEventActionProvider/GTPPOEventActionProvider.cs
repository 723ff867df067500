/*
 * Event action that, when run, has its GTppoZudGenerator generate with type GCEL, following the
 * same pattern as the KTP and TPZ providers with its own type, message and error codes.
 */
using Telvovio.General;
using Telvovio.Services.EventProcessorInterface;
using Telvovio.Wfl.Interface;
using Telvovio.Zud.BaseProviders;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Telvovio.Ppo.Server
{
    public class GTPPOEventActionProvider : GEventActionProvider, IGObject
    {
        GTppoZudGenerator m_TPPO = new GTppoZudGenerator();

        /// <summary>
        /// Hands every argument to the base unchanged and passes null for the base's last
        /// parameter; nothing is stored here.
        /// </summary>
        public GTPPOEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters, string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder)
            : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder, null)
        {
        }

        public override void Run()
        {
            try
            {
                List<GPpoItem> vysledek;
                m_TPPO.GenerujTppo(GPpoTpTypeEnum.GCEL, out vysledek);
            }
            catch (GException ex)
            {
                // Run reports its outcome only by returning or throwing: a GException is wrapped
                // in a plain Exception, and anything else is wrapped in a GException.
                throw new Exception("GException in method Run: Generovani TPPO", ex);
            }
            catch (Exception ex) { throw new GException(29300014, 29350013, ex); }
        }
    }
}
