namespace norsaRen.settingsWizard.Steps
{
    /// <summary>
    /// A step of the settings wizard, as IWizardStep names it; nothing in the program shows the
    /// wizard yet.
    /// </summary>
    public abstract class WizardStep
    {
    }
}
