/*
 * Contract for one wizard step: it reports whether the user has chosen, whether it is final, and
 * its next step, and exchanges data through string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace norsaRen.settingsWizard.Steps
{
	public delegate void UserChoiceChangedEvent();

	public interface IWizardStep
	{
		event UserChoiceChangedEvent UserChoiceChanged;

		bool UserChosen { get; }
		bool IsFinalStep { get; }
		WizardStep NextStep { get; }

		void AppendData(IDictionary<string, object> aData);
		WizardStep CreateFromData(IDictionary<string, object> aData);
	}
}
