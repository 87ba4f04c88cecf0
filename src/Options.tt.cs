/*
 * Declares a parameterless change delegate, an options-panel contract and a single-instance mode
 * enumeration.
 */
namespace norsaRen
{
	public delegate void ModifiedEvent();
	
	interface OptionsPanel
	{
		void initialize();
		void apply();
		string getDescription();
		event ModifiedEvent PanelModified;
	}

	enum SingleInstanceMode 
	{
		NotInited,
		ForEveryUser,
	}
}
