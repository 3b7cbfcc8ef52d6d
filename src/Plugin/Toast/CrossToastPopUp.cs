/*
 * Gives access to the platform toast implementation through a static Current property, which asks
 * Xamarin.Forms DependencyService for it.
 */
using System;
using Plugin.Toast.Abstractions;
using Xamarin.Forms;

namespace Plugin.Toast
{
	/// <summary>
	/// Cross platform popup implementations
	/// </summary>
	public class CrossToastPopUp
	{

		/// <summary>
		/// Gets the platform-specific toast popup implementation.
		/// </summary>
		public static IToastPopUp Current
		{
			// This class keeps no cached value, so each read asks DependencyService again.
			get
			{
				return CreateShowToast();
			}
		}

		static IToastPopUp CreateShowToast()
		{
			return DependencyService.Get<IToastPopUp>();
		}

		/// <summary>
		/// The exception is returned, not thrown, so the caller must throw it.
		/// </summary>
		internal static Exception NotImplementedInReferenceAssembly()
		{
			return
				new NotImplementedException(
					"This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
		}
	}
}
