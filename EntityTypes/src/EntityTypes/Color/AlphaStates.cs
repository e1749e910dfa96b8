/*
 * Named alpha values: fully opaque 1, half-transparent 0.5, fully transparent 0.
 */
namespace EntityTypes.Color
{
		public static class AlphaStates
	{
				public const float SHOWN = 1.0f;

				public const float GHOST = 0.5f;

				public const float HIDDEN = 0.0f;
	}
}
