namespace Indispensable {
	using System.Drawing;

	/// <summary>
	/// Provides methods that aid when using colors.
	/// </summary>
	public static class ColorAid {

		/// <summary>
		/// Changes the color's hue.
		/// </summary>
		/// <param name="color">The color to change.</param>
		/// <param name="hue">The new hue of the color.</param>
		/// <returns>The changed color.</returns>
		public static Color ChangeHue(Color color, float hue) {
			// Color.GetSaturation and GetBrightness give HSL saturation and lightness in 0..1,
			// which is the form FromAhsb expects.
			ArgumentAid.AssertNotOutOfRange(hue, 0, 360, "hue");
			return FromAhsb(color.A, hue, color.GetSaturation(), color.GetBrightness());
		}

		/// <summary>
		/// Changes the color's saturation.
		/// </summary>
		/// <param name="color">The color to change.</param>
		/// <param name="saturation">The new saturation of the color.</param>
		/// <returns>The changed color.</returns>
		public static Color ChangeSaturation(Color color, float saturation) {
			ArgumentAid.AssertNotOutOfRange(saturation, 0f, 1f, "saturation");
			return FromAhsb(color.A, color.GetHue(), saturation, color.GetBrightness());
		}

		/// <summary>
		/// Changes the color's brightness.
		/// </summary>
		/// <param name="color">The color to change.</param>
		/// <param name="brightness">The new brightness of the color.</param>
		/// <returns>The changed color.</returns>
		public static Color ChangeBrightness(Color color, float brightness) {
			ArgumentAid.AssertNotOutOfRange(brightness, 0, 1, "brightness");
			return FromAhsb(color.A, color.GetHue(), color.GetSaturation(), brightness);
		}

		/// <summary>
		/// Returns the complement color to a given color.
		/// </summary>
		/// <param name="color">The color complement.</param>
		/// <returns>The complement color.</returns>
		public static Color GetComplement(Color color) {
			float h = color.GetHue();
			float s = color.GetSaturation();
			float v = color.GetBrightness();

			// Rotates the hue by half a turn: 200 becomes 20, and 30 becomes 210.
			float h2 = h < 180 ? h + 180 : h - 180;
			// Example: s = 0.5 and v = 0.5 give v2 = 0.75 and s2 = 0.25 / 0.75 ≈ 0.33. A grey (s =
			// 0) keeps s2 = 0 and maps v to 1 - v, so 0.2 becomes 0.8.
			float v2 = v*(s - 1) + 1;
			float s2 = 0 == v2 ? 0f : v*s/v2;

			return FromAhsb(color.A, h2, s2, v2);
		}

		/// <summary>
		/// Creates a color from the alpha, hue, saturation, and brightness values specified for a <see cref="Color"/>.
		/// </summary>
		/// <param name="alpha">Alpha channel value.</param>
		/// <param name="hue">Hue value.</param>
		/// <param name="saturation">Saturation value.</param>
		/// <param name="brightness">Brightness value.</param>
		/// <returns>A <see cref="Color"/> structure.</returns>
		public static Color FromAhsb(int alpha, float hue, float saturation, float brightness) {
			ArgumentAid.AssertNotOutOfRange(alpha, 0, 255, "alpha");
			ArgumentAid.AssertNotOutOfRange(hue, 0f, 360f, "hue");
			ArgumentAid.AssertNotOutOfRange(saturation, 0f, 1f, "saturation");
			ArgumentAid.AssertNotOutOfRange(brightness, 0f, 1f, "brightness");

			// Zero saturation is a grey, with one channel value of 255 * brightness, truncated.
			// Brightness 0.5 gives 127.
			if (0 == saturation) {
				int colorRgb = (int) (255d*brightness);
				return Color.FromArgb(alpha, colorRgb, colorRgb, colorRgb);
			}

			double var2;
			// var1 is the highest channel level and var2 the lowest. For brightness 0.5 and
			// saturation 1 they are 1 and 0.
			double var1 = brightness <= 0.5 ? brightness*(1d + saturation) : brightness + saturation - brightness*saturation;
			var2 = 2*brightness - var1;

			// R, G and B sample the hue a third of a turn apart. For hue 0 the positions are 1/3,
			// 0 and -1/3 (wrapped to 2/3), which gives (var1, var2, var2): red.
			double[] huex = {hue/360d + 1d/3d, hue/360d, hue/360d - 1d/3d};
			double[] colorComponent = new double[3];

			for (int i = 0; i < 3; i++) {
				if (huex[i] < 0) {
					huex[i]++;
				}

				if (1 < huex[i]) {
					huex[i]--;
				}

				if (6*huex[i] < 1) {
					colorComponent[i] = var2 + (var1 - var2)*huex[i]*6;
				}
				else if (2*huex[i] < 1) {
					colorComponent[i] = var1;
				}
				else if (3*huex[i] < 2.0) {
					colorComponent[i] = var2 + (var1 - var2)*(2d/3d - huex[i])*6;
				}
				else {
					colorComponent[i] = var2;
				}
			}

			// The cast truncates rather than rounds; a component of 1.0 gives 255.
			int colorR = (int) (255*colorComponent[0]);
			int colorG = (int) (255*colorComponent[1]);
			int colorB = (int) (255*colorComponent[2]);
			return Color.FromArgb(alpha, colorR, colorG, colorB);
		}
	}
}
