namespace Telvovio.Services.EventProcessorInterface
{
	/// <summary>
	/// Poradi zpracovani akce v procesoru udalosti
	/// </summary>
	public interface IGProcessorOrder
	{
	}
}
