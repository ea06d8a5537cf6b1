/*
 * An empty class; it declares no members, so its instances carry no data.
 */
namespace ZenviVio.DataModel
{
	public class CaCertificate
	{
	}
}
