/*
 * Declares the two outcomes a wizard can end with: finished or cancelled.
 */
using System.Windows;
using norsaRen.settingsWizard.Steps;

namespace norsaRen.settingsWizard
{
	public enum WizardResult
	{
		Finished,
		Cancelled
	}
}
