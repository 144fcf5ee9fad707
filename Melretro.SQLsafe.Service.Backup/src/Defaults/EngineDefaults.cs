/*
 * Holds a public, writable static default stripe count of 16.
 */
namespace Defaults {
	public static class EngineDefaults {
		public static int DefaultStripeCount = 16;
	}
}
