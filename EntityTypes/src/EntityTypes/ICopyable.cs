/*
 * Declares CopyFrom, which takes any ICopyable; implementations decide what they accept.
 */
namespace EntityTypes
{
		public interface ICopyable
	{
				void CopyFrom(ICopyable copyable);
	}
}
