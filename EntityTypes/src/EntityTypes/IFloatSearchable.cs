/*
 * Exposes one float value per object through GetSearchableValue.
 */
namespace EntityTypes
{
	public interface IFloatSearchable
	{
		float GetSearchableValue();
	}
}
