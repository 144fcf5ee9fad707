namespace Indispensable {

	using System;
	using System.IO;
	using System.Resources;

	/// <summary>
    /// Provides methods that aid when using <see cref="ResourceManager"/>.
	/// </summary>
	public static class ResourceAid {

		/// <summary>
		/// Attempts to retrieve the value of the specified <see cref="String"/> resource from the resource set.
		/// </summary>
		/// <param name="resourceManager">The <see cref="ResourceManager"/> being accessed.</param>
		/// <param name="name">The name of the resource to retrieve.</param>
		/// <param name="value">The value of the resource.</param>
		/// <returns><see langword="true"/> if the string was retrieved, otherwise <see langword="false"/>.</returns>
		public static bool TryGetString(ResourceManager resourceManager, string name, out string value) {
			// A null manager gives false, with an empty string rather than null.
			if (resourceManager == null) {
				value = string.Empty;
				return false;	
			}
			
			// A null name raises ArgumentNullException, a resource that is not a string raises
			// InvalidOperationException, and a missing resource set raises
			// MissingManifestResourceException. Each gives false and an empty string.
			try {
				value = resourceManager.GetString(name);
				// GetString returns null for a name that is not found, and that is reported as
				// false.
				return value != null;
			} catch (ArgumentNullException) {
				value = string.Empty;
			} catch (InvalidOperationException) {
				value = string.Empty;
			} catch (MissingManifestResourceException) {
				value = string.Empty;
			}
			
			return false;
		}

		/// <summary>
		/// Attempts to retrieve the value of the specified <see cref="UnmanagedMemoryStream"/> resource from the resource set.
		/// </summary>
		/// <param name="resourceManager">The <see cref="ResourceManager"/> being accessed.</param>
		/// <param name="name">The name of the resource to retrieve.</param>
		/// <param name="value">The <see cref="UnmanagedMemoryStream"/> of the resource.</param>
		/// <returns><see langword="true"/> if the stream was retrieved, otherwise <see langword="false"/>.</returns>
		public static bool TryGetStream(ResourceManager resourceManager, string name, out UnmanagedMemoryStream value) {
			if (resourceManager == null) {
				value = null;
				return false;	
			}
			
			try {
				value = resourceManager.GetStream(name);
				// True means only that no exception occurred. A name that is not found yields a
				// null stream with true, so callers test value for null.
				return true;
			} catch (ArgumentNullException) {
				value = null;
			} catch (InvalidOperationException) {
				value = null;
			} catch (MissingManifestResourceException) {
				value = null;
			}
			
			return false;
		}

		/// <summary>
		/// Attempts to retrieve the value of the specified <see cref="Object"/> resource from the resource set.
		/// </summary>
		/// <param name="resourceManager">The <see cref="ResourceManager"/> being accessed.</param>
		/// <param name="name">The name of the resource to retrieve.</param>
		/// <param name="value">The value of the resource.</param>
		/// <returns><see langword="true"/> if the object was retrieved, otherwise <see langword="false"/>.</returns>
		public static bool TryGetObject(ResourceManager resourceManager, string name, out object value) {
			if (resourceManager == null) {
				value = null;
				return false;	
			}

			try {
				value = resourceManager.GetObject(name);
				// As in TryGetStream, a missing name returns null with true.
				return true;
			} catch (ArgumentNullException) {
				value = null;
			} catch (InvalidOperationException) {
				value = null;
			} catch (MissingManifestResourceException) {
				value = null;
			}
			
			return false;
		}


		/// <summary>
		/// Attempts to retrieve the value of the specified <see cref="String"/> resource from the resource set.
		/// </summary>
		/// <param name="resourceManager">The <see cref="ResourceManager"/> being accessed.</param>
		/// <param name="name">The name of the resource to retrieve.</param>
		/// <param name="defaultValue">The default value of the string.</param>
		/// <returns>The value of the string resource if it exists, otherwise the default value.</returns>
		public static string GetString(ResourceManager resourceManager, string name, string defaultValue) {
			// The default is returned on any false result, including a null manager or a name that
			// is not found.
			string value;
			return TryGetString(resourceManager, name, out value)
				? value
				: defaultValue;
		}
	}
}
