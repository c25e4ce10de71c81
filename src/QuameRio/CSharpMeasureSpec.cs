namespace QuameRio {
	// How a Mezz span constrains a measured size.
	public enum MeasureSpec {
		/// <summary>
		/// The first member is zero, so a default MeasureSpec is Unspecified.
		/// </summary>
		Unspecified,
		AtMost,
		Exactly,
	}
}
