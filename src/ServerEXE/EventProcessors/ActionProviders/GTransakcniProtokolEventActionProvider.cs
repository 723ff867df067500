namespace Telvovio.Ppo.Server
{
    public class GTransakcniProtokolEventActionProvider : Telvovio.Zud.BaseProviders.GEventActionProvider, Telvovio.General.IGObject
    {
        private GTppoZudGenerator m_TPPO = new GTppoZudGenerator();

        public GTransakcniProtokolEventActionProvider(int eventId, string eventTypeId, System.DateTime eventArised, System.Collections.Hashtable eventParameters, string actionTypeId, System.Collections.Hashtable actionParameters, Telvovio.Services.EventProcessorInterface.IGProcessorOrder processorOrder) : base(eventId, eventTypeId, eventArised, eventParameters, actionTypeId, actionParameters, processorOrder, null)
        {
        }

        public override void Run()
        {
            try
            {
                System.Collections.Generic.List<Telvovio.Wfl.Interface.GPpoItem> polePouze_01_06_012;
                this.m_TPPO.GenerujTppo(Telvovio.Wfl.Interface.GPpoTpTypeEnum.Ppo012, out polePouze_01_06_012);
            }
            catch (Telvovio.General.GException gexception)
            {
                throw new System.Exception("GException in method: GenerujTppo, class: GTppoZudGenerator", gexception);
            }
            catch (System.Exception ex)
            {
                throw new Telvovio.General.GException(29300001, 29350012, ex, System.Array.Empty<object>());
            }
        }
    }
}
