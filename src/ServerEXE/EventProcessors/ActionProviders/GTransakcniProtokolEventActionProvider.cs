/*
 * Runs an event action that has a generator build a Ppo012 protocol, swapping exception types on
 * failure: GException becomes a plain Exception and any other error becomes a GException.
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
    public class GTransakcniProtokolEventActionProvider : GEventActionProvider, IGObject
    {
        /// <summary>
        /// Created with the provider, so repeated Run calls on one instance share this generator.
        /// </summary>
        private GTppoZudGenerator m_TPPO = new GTppoZudGenerator();

        public GTransakcniProtokolEventActionProvider(int eventId, string eventTypeId, DateTime eventArised, Hashtable eventParameters, string actionTypeId, Hashtable actionParameters, IGProcessorOrder processorOrder) : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder, null)
        {
        }

        public override void Run()
        {
            try
            {
                List<GPpoItem> polePouze_01_06_012;
                m_TPPO.GenerujTppo(GPpoTpTypeEnum.Ppo012, out polePouze_01_06_012);
            }
            catch (GException ex)
            {
                // This catch must precede the Exception one, since GException derives from
                // Exception; the original is kept as the inner exception.
                throw new Exception("GException in method: GenerujTppo, class: GTppoZudGenerator", ex);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with two fixed numeric codes, keeping the cause as
                // the inner exception.
                throw new GException(29300001, 29350012, ex);
            }
        }
    }
}
