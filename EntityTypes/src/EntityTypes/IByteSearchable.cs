/*
 * Exposes one byte value per object through GetSearchableValue.
 */
namespace EntityTypes
{
	public interface IByteSearchable
	{
		byte GetSearchableValue();
	}
}
