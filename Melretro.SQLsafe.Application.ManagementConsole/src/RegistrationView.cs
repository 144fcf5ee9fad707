using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A view of the registration model that rebuilds itself when the model changes.
	/// </summary>
	internal abstract class RegistrationView : BaseControl
	{
		private readonly Timer rebuildTimer;
		protected RegistrationModel registrationModel;

		protected RegistrationView()
		{
			rebuildTimer = new Timer { Interval = 250 };
			rebuildTimer.Tick += delegate { rebuildTimer.Stop(); Rebuild(); };
			Load += RegistrationView_Load;
		}

		/// <summary>Shows the registration model's current content.</summary>
		internal abstract void Rebuild();

		private void RegistrationView_Load(object sender, EventArgs e)
		{
			if (model == null)
			{
				return;
			}
			registrationModel = model.RegistrationModel;
			registrationModel.DescendantAdded += RegistrationModel_Changed;
			registrationModel.DescendantRemoved += RegistrationModel_Changed;
			registrationModel.DescendantChanged += RegistrationModel_Changed;
			Rebuild();
		}

		/// <summary>
		/// Model events come from worker threads; the rebuild is coalesced on the UI thread.
		/// </summary>
		private void RegistrationModel_Changed(object sender, EventArgs e)
		{
			if (IsDisposed || !IsHandleCreated)
			{
				return;
			}
			try
			{
				BeginInvoke(new MethodInvoker(rebuildTimer.Start));
			}
			catch (InvalidOperationException)
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (registrationModel != null)
				{
					registrationModel.DescendantAdded -= RegistrationModel_Changed;
					registrationModel.DescendantRemoved -= RegistrationModel_Changed;
					registrationModel.DescendantChanged -= RegistrationModel_Changed;
				}
				rebuildTimer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
