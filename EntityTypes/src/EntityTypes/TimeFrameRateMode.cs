namespace EntityTypes
{
	/// <summary>
	/// Numeric values follow this order, not frame rate, so entries must not be reordered.
	/// </summary>
	public enum TimeFrameRateMode
	{
		FRAMES60,
		FRAMES100,

		FRAMES120,
		FRAMES200,
		FRAMES30,
		PAL25,
		CINEMA24,
		FRAMES23_98,
		FRAMES29_97,
		FRAMES50,
		FRAMES59_94,
		MSEC,
		CUSTOM,

		// Other names of CUSTOM: the rate is the one given alongside the mode.
		Custom = CUSTOM,
		SCS = CUSTOM,
		MODE_FPS = CUSTOM,
		Predefined = CUSTOM,
	}
}
